// Stands in for the phone's fingerprint / face sensor behind Plugin.Fingerprint: availability and
// type are set, and each prompt is answered, by the host's console or a test.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint
{
    /// <summary>
    /// The simulated biometrics (<c>CrossFingerprint.Current</c>). Hooks: <see cref="IsAvailable"/>
    /// (starts true), <see cref="AuthenticationType"/> (starts Fingerprint), <see cref="Pending"/>
    /// (the prompt waiting for the user), <see cref="Answer"/> (the user's finger: ok or fail) and
    /// <see cref="Changed"/> (raised, on the calling thread, when a prompt opens or closes).
    /// </summary>
    public class SimulatedFingerprint : IFingerprint
    {
        private readonly object mLock = new object();
        private AuthenticationRequestConfiguration mPending;
        private TaskCompletionSource<bool> mAnswer;

        public bool IsAvailable { get; set; } = true;

        public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.Fingerprint;

        /// <summary>The prompt waiting for an answer; null when none.</summary>
        public AuthenticationRequestConfiguration Pending
        {
            get
            {
                lock (mLock)
                {
                    return mPending;
                }
            }
        }

        /// <summary>Raised when a prompt opens or closes.</summary>
        public event EventHandler Changed;

        /// <summary>Answers the waiting prompt; false when none waits.</summary>
        public bool Answer(bool aOk)
        {
            TaskCompletionSource<bool> vAnswer;
            lock (mLock)
            {
                vAnswer = mAnswer;
                mAnswer = null;
                mPending = null;
            }
            if (vAnswer == null)
            {
                return false;
            }
            Changed?.Invoke(this, EventArgs.Empty);
            vAnswer.TrySetResult(aOk);
            return true;
        }

        public Task<bool> IsAvailableAsync(bool aAllowAlternativeAuthentication = false)
        {
            return Task.FromResult(IsAvailable);
        }

        public Task<AuthenticationType> GetAuthenticationTypeAsync()
        {
            return Task.FromResult(IsAvailable ? AuthenticationType : AuthenticationType.None);
        }

        /// <summary>
        /// Opens the prompt and waits for <see cref="Answer"/>; a cancelled token closes it
        /// unauthenticated. A new prompt replaces one still waiting, which ends unauthenticated.
        /// </summary>
        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration aAuthRequestConfig, CancellationToken aCancellationToken = default)
        {
            if (!IsAvailable || aCancellationToken.IsCancellationRequested)
            {
                return new FingerprintAuthenticationResult { Authenticated = false };
            }
            TaskCompletionSource<bool> vAnswer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<bool> vReplaced;
            lock (mLock)
            {
                vReplaced = mAnswer;
                mAnswer = vAnswer;
                mPending = aAuthRequestConfig;
            }
            vReplaced?.TrySetResult(false);
            Changed?.Invoke(this, EventArgs.Empty);
            bool vOk;
            using (aCancellationToken.Register(() => Cancel(vAnswer)))
            {
                vOk = await vAnswer.Task.ConfigureAwait(false);
            }
            return new FingerprintAuthenticationResult { Authenticated = vOk };
        }

        private void Cancel(TaskCompletionSource<bool> aAnswer)
        {
            lock (mLock)
            {
                if (mAnswer != aAnswer)
                {
                    return;
                }
                mAnswer = null;
                mPending = null;
            }
            Changed?.Invoke(this, EventArgs.Empty);
            aAnswer.TrySetResult(false);
        }
    }
}
