/*
 * Popup page that checks a typed password against one stored on the device. The constructor loads
 * the password and its hint once: from Preferences when App.Simulation is set, otherwise from
 * SecureStorage. Authenticate then polls the entry until the text matches or OnCancel sets the
 * cancel flag. The hint button shows the loaded hint in an alert.
 */
using Acr.UserDialogs;
using Dralelin.Logging;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Pages;
using Bluetooth.Dralelin.Resources;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordPopupPage : PopupPage
    {
        private readonly IUserDialogs mUserDialogs;
        private string mPassword;
        private string mHintPassword;
        private ILoggingService mlogger;
        /// <summary>
        /// Set only by OnCancel and never reset, so once cancelled, any later Authenticate call
        /// skips its loop and returns false at once.
        /// </summary>
        private bool mCancelled;

        public PasswordPopupPage()
        {
            InitializeComponent();
            mlogger = CrossLoggingService.Current;
            mUserDialogs = UserDialogs.Instance;
            // Both values are read here, before any Authenticate call, so later changes to storage
            // are not seen by this page.
            GetPassword();
            GetHintPassword();
        }

        private void GetPassword()
        {
            if (App.Simulation)
            {
                mPassword = Preferences.Get("DralelinBlePassword", string.Empty);
                return;
            }

            try
            {
                // Result blocks the constructor until SecureStorage answers. If it throws,
                // mPassword stays null and Authenticate cannot succeed.
                mPassword = SecureStorage.GetAsync("DralelinBlePassword").Result;
            }
            catch (Exception ex)
            {
                DralelinBle.Instance.TimeStampDebug("GetPassword: " + ex.Message);
                mlogger.Warn("Secure Storage is not available");
            }
        }

        private void GetHintPassword()
        {
            if (App.Simulation)
            {
                mHintPassword = Preferences.Get("DralelinBlePasswordHint", string.Empty);
                return;
            }

            try
            {
                // If this read throws, mHintPassword stays null and the failure goes only to the
                // debug trace.
                mHintPassword = SecureStorage.GetAsync("DralelinBlePasswordHint").Result;
            }
            catch (Exception ex)
            {
                DralelinBle.Instance.TimeStampDebug("GetHintPassword: " + ex.Message);
            }
        }

        public async Task<bool> Authenticate()
        {
            // The password panel is shown before polling starts, so the entry is usable while the
            // loop runs.
            mPasswordPage.IsVisible = true;

            bool authenticated = false;

            while (!authenticated && !mCancelled)
            {
                // Polls every 100 ms until the entry matches the stored password or Cancel is
                // pressed. A null or empty stored password never matches.
                if (!String.IsNullOrEmpty(mPasswordEntry.Text) && !String.IsNullOrEmpty(mPassword) && mPassword.Equals(mPasswordEntry.Text))
                {
                    authenticated = true;
                }

                // The delay follows the check, so a match is returned up to 100 ms after it is
                // typed.
                await Task.Delay(100);
            }

            // False after Cancel; the page waiting on it closes the popup.
            return authenticated;
        }

        private void OnCancel(object sender, EventArgs e)
        {
            mCancelled = true;
        }

        private async void mHintImageButton_Clicked(object sender, EventArgs e)
        {
            // Shows the hint cached when the page was built.
            await mUserDialogs.AlertAsync(mHintPassword, AppResources.PasswordHint, AppResources.OK);
        }
    }
}
