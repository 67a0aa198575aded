// Stands in for Plugin.Fingerprint's Plugin.Fingerprint.Abstractions types: IFingerprint, the
// authentication type, request and result.
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Fingerprint.Abstractions
{
    /// <summary>Kind of biometrics the phone has; the number is stored by the app, keep the values.</summary>
    public enum AuthenticationType
    {
        None = 0,
        Fingerprint = 1,
        Face = 2
    }

    /// <summary>What the biometric prompt shows.</summary>
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string aTitle, string aReason)
        {
            Title = aTitle;
            Reason = aReason;
        }

        public string Title { get; }

        public string Reason { get; }
    }

    /// <summary>Outcome of an authentication.</summary>
    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; set; }
    }

    /// <summary>The phone's biometric authentication.</summary>
    public interface IFingerprint
    {
        /// <summary>Whether biometrics can be used (the alternative, e.g. a PIN, is not simulated).</summary>
        Task<bool> IsAvailableAsync(bool aAllowAlternativeAuthentication = false);

        Task<AuthenticationType> GetAuthenticationTypeAsync();

        /// <summary>Shows the prompt and waits for the user; not authenticated when cancelled or unavailable.</summary>
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration aAuthRequestConfig, CancellationToken aCancellationToken = default);
    }
}
