using Bluetooth.Dralelin.Resources;
using Plugin.Fingerprint;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class AuthenticationPopupPage : Rg.Plugins.Popup.Pages.PopupPage
  {
    private string mReason = AppResources.AuthenticateToOpenDoor;
    private CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
    public AuthenticationPopupPage()
    {
      InitializeComponent();
    }
    /// <summary>
    /// The reason becomes the reason text of the biometric prompt.
    /// </summary>
    public AuthenticationPopupPage(string aReason) : this()
    {
      mReason = aReason;
    }
    private void OnCancel(object sender, EventArgs e)
    {
      // This ends the biometric prompt, so Authenticate returns false and the page waiting on it
      // closes the popup.
      mCancellationTokenSource.Cancel();
    }
    /// <summary>
    /// A throwaway Image is built only to reuse its string-to-ImageSource conversion.
    /// </summary>
    private ImageSource GetImageSource(string aImageName) => new Image { Source = aImageName }.Source;
    public async Task<bool> Authenticate(bool aAllowAlternativeAuthentication)
    {
      // The page's own x:Name is mAuthenticationPage and the XAML declares it hidden, so it only
      // becomes visible once authentication starts.
      mAuthenticationPage.IsVisible = true;
      //Assume Authentication always fails
      bool authenticated = false;

      //Check availability of biometric authentication
      if (await CrossFingerprint.Current.IsAvailableAsync(aAllowAlternativeAuthentication))
      {
        //Get configured types in device
        var type = await CrossFingerprint.Current.GetAuthenticationTypeAsync();

        //Assign Image according to either Fingerprint or Face ID is configured in device
        mImage.Source = type == Plugin.Fingerprint.Abstractions.AuthenticationType.Face ?
                                    GetImageSource("face_detection.png") :
                                    type == Plugin.Fingerprint.Abstractions.AuthenticationType.Fingerprint ?
                                    GetImageSource("finger_print.png") : null;

        //Present biometric prompt and wait for user response
        var result = await CrossFingerprint.Current.AuthenticateAsync(
                          new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(
                              AppResources.Authenticate, mReason), mCancellationTokenSource.Token);
        //When user cancels Authentication the result is still valid.
        if (result != null && result.Authenticated)
        {
          //User Authentication succeeded
          authenticated = true;
        }
      }
      else
      {
        mImage.Source = GetImageSource("finger_print.png");
        await DisplayAlert(
          AppResources.Error,
          AppResources.BiometricAuthenticationIsNotAvailable,
          AppResources.OK);
      }
      // False covers a failed, cancelled or null result and unavailable biometrics; the popup is
      // not closed here.
      return authenticated;
    }
  }
}
