/*
 * A popup page that either sets a first password with a hint or changes the existing one. Both
 * values are stored under fixed keys, in Preferences when App.Simulation is set and in
 * SecureStorage otherwise. The constructor picks the mode. In first-password mode,
 * OnChangePassword only records success in mAccepted, and a caller awaiting Authenticate polls
 * that flag and the entries until the stored password reads back equal. OnCancel sets mCancelled
 * to end that wait. In change mode the popup closes itself after a successful write or on cancel.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Acr.UserDialogs;
using Dralelin.Logging;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPopupPage : PopupPage
    {
        private readonly IUserDialogs mUserDialogs;

        /// <summary>
        /// Stored password loaded in change mode and compared with the current-password entry; it
        /// stays null if the read throws, so no entry can match it.
        /// </summary>
        private string mPassword;

        private string mHintPassword;

        /// <summary>
        /// True selects first-password mode; it is fixed at construction and decides the behaviour
        /// of every handler below.
        /// </summary>
        private bool mNoPassword;

        /// <summary>
        /// Set by OnChangePassword in first-password mode only after both values are stored;
        /// Authenticate polls it and makes no storage read until it is true.
        /// </summary>
        private bool mAccepted;

        /// <summary>
        /// Set by OnCancel and read by Authenticate's loop, which then returns false.
        /// </summary>
        private bool mCancelled;

        private ILoggingService mlogger;

        /// <summary>
        /// Constructor
        /// </summary>
        public ChangePasswordPopupPage(bool aNoPassword = false)
        {
            // Must run before the entries, title and button are touched below.
            InitializeComponent();
            mlogger = CrossLoggingService.Current;
            mUserDialogs = UserDialogs.Instance;
            mNoPassword = aNoPassword;
            if (mNoPassword)
            {
                mCurrentPasswordEntry.IsVisible = false;
                mChangePasswordTitle.Text = Bluetooth.Dralelin.Resources.AppResources.NewPasswordTitle;
                mApplyChangesButton.Text = Bluetooth.Dralelin.Resources.AppResources.Authenticate;
            }
            else
            {
                // Change mode needs the stored password so OnChangePassword can check the
                // current-password entry against it.
                GetPassword();
                GetHintPassword();
            }

        }

        private void GetPassword()
        {
            if (App.Simulation)
            {
                // A missing key yields an empty string, which no non-empty current-password entry
                // can equal.
                mPassword = Preferences.Get("DralelinBlePassword", string.Empty);
                return;
            }

            try
            {
                // Blocks until the read completes, so mPassword is set before the constructor
                // returns.
                mPassword = SecureStorage.GetAsync("DralelinBlePassword").Result;
            }
            catch (Exception ex)
            {
                // On failure mPassword keeps its earlier value, so the current-password check
                // fails and the user gets the confirmation-mismatch alert.
                DralelinBle.Instance.TimeStampDebug("GetPassword: " + ex.Message);
                mlogger.Warn("Secure Storage is not available");
                return;
            }
        }

        private void GetHintPassword()
        {
            if (App.Simulation)
            {
                mHintPassword = Preferences.Get("DralelinBlePasswordHint", string.Empty);
            }
            else
            {
                try
                {
                    mHintPassword = SecureStorage.GetAsync("DralelinBlePasswordHint").Result;
                }
                catch (Exception ex)
                {
                    DralelinBle.Instance.TimeStampDebug($"GetHintPassword: {ex}");
                }
            }
            // The entry is cleared whatever was loaded, so the stored hint is never shown in it.
            mHintPasswordEntry.Text = string.Empty;
        }

        private async void OnCancel(object sender, EventArgs e)
        {
            // In first-password mode the page waiting on Authenticate closes the popup.
            mCancelled = true;
            // Change mode has no waiter, so the page closes itself.
            if (!mNoPassword)
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            }
        }

        private async void OnChangePassword(object sender, EventArgs e)
        {
            // New passwords need at least 6 characters and an equal confirmation. "abc123"
            // confirmed as "abc123" passes, while "abc12" fails on length and still gets the
            // mismatch message.
            if (mNoPassword)
            {
                // First-password mode also requires a non-empty hint.
                if (!string.IsNullOrEmpty(mNewPasswordEntry.Text) && mNewPasswordEntry.Text.Length >= 6 && !string.IsNullOrEmpty(mConfirmNewPasswordEntry.Text) && mNewPasswordEntry.Text.Equals(mConfirmNewPasswordEntry.Text) && !string.IsNullOrEmpty(mHintPasswordEntry.Text))
                {
                    if (App.Simulation)
                    {
                        // Preferences writes are synchronous, so mAccepted can be set straight
                        // after.
                        Preferences.Set("DralelinBlePassword", mNewPasswordEntry.Text);
                        Preferences.Set("DralelinBlePasswordHint", mHintPasswordEntry.Text);
                        mAccepted = true;
                    }
                    else
                    {
                        try
                        {
                            SecureStorage.SetAsync("DralelinBlePassword", mNewPasswordEntry.Text).Wait();
                            SecureStorage.SetAsync("DralelinBlePasswordHint", mHintPasswordEntry.Text).Wait();
                            // Set only after both writes succeed. If either throws, mAccepted
                            // stays false, the user is told, and Authenticate keeps waiting.
                            mAccepted = true;
                        }
                        catch (Exception ex)
                        {
                            await mUserDialogs.AlertAsync(ex.GetBaseException().Message, Bluetooth.Dralelin.Resources.AppResources.ChangePassword, Bluetooth.Dralelin.Resources.AppResources.OK);
                        }
                    }

                }
                else if (!string.IsNullOrEmpty(mNewPasswordEntry.Text) && mNewPasswordEntry.Text.Length >= 6 && !string.IsNullOrEmpty(mConfirmNewPasswordEntry.Text) && mNewPasswordEntry.Text.Equals(mConfirmNewPasswordEntry.Text) && string.IsNullOrEmpty(mHintPasswordEntry.Text))
                {
                    // Reached only when the password rules hold and the hint alone is empty.
                    await mUserDialogs.AlertAsync(Bluetooth.Dralelin.Resources.AppResources.NoHintPassword, Bluetooth.Dralelin.Resources.AppResources.ChangePassword, Bluetooth.Dralelin.Resources.AppResources.OK);
                }
                else
                {
                    // Any other failure, whether too short, unequal or empty, gets the same
                    // confirmation message.
                    await mUserDialogs.AlertAsync(Bluetooth.Dralelin.Resources.AppResources.ThePasswordConfirmationDoesNotMatch, Bluetooth.Dralelin.Resources.AppResources.ChangePassword, Bluetooth.Dralelin.Resources.AppResources.OK);
                }
            }
            else if (!string.IsNullOrEmpty(mCurrentPasswordEntry.Text) && mCurrentPasswordEntry.Text.Equals(mPassword) && !string.IsNullOrEmpty(mNewPasswordEntry.Text) && mNewPasswordEntry.Text.Length >= 6 && !string.IsNullOrEmpty(mConfirmNewPasswordEntry.Text) && mNewPasswordEntry.Text.Equals(mConfirmNewPasswordEntry.Text))
            {
                // Change mode additionally requires the current-password entry to equal the loaded
                // mPassword.
                if (App.Simulation)
                {
                    Preferences.Set("DralelinBlePassword", mNewPasswordEntry.Text);
                    if (!string.IsNullOrEmpty(mHintPasswordEntry.Text))
                    {
                        Preferences.Set("DralelinBlePasswordHint", mHintPasswordEntry.Text);
                    }
                    else
                    {
                        // An empty hint is replaced by the NoHintPassword resource text, so a hint
                        // value is always written in change mode.
                        Preferences.Set("DralelinBlePasswordHint", Bluetooth.Dralelin.Resources.AppResources.NoHintPassword);
                    }
                }
                else
                {
                    try
                    {
                        // Each write is waited on before the next, so the hint is written only if
                        // the password write succeeded.
                        SecureStorage.SetAsync("DralelinBlePassword", mNewPasswordEntry.Text).Wait();
                        if (!string.IsNullOrEmpty(mHintPasswordEntry.Text))
                        {
                            SecureStorage.SetAsync("DralelinBlePasswordHint", mHintPasswordEntry.Text).Wait();
                        }
                        else
                        {
                            SecureStorage.SetAsync("DralelinBlePasswordHint", Bluetooth.Dralelin.Resources.AppResources.NoHintPassword).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The popup stays open, so the change is not shown as done.
                        await mUserDialogs.AlertAsync(ex.GetBaseException().Message, Bluetooth.Dralelin.Resources.AppResources.ChangePassword, Bluetooth.Dralelin.Resources.AppResources.OK);
                        return;
                    }
                }
                // Only the change path closes the popup here, once stored. The first-password path
                // leaves it open.
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            }
            else
            {
                // A wrong current password also lands here and is reported as a confirmation
                // mismatch.
                await mUserDialogs.AlertAsync(Bluetooth.Dralelin.Resources.AppResources.ThePasswordConfirmationDoesNotMatch, Bluetooth.Dralelin.Resources.AppResources.ChangePassword, Bluetooth.Dralelin.Resources.AppResources.OK);
            }
        }

        /// <summary>
        /// Polls every 100 ms until a first password has been stored and reads back equal to the
        /// new-password entry, or until Cancel, which returns false.
        /// </summary>
        public async Task<bool> Authenticate()
        {
            // Starts false, so cancelling before acceptance returns false.
            bool authenticated = false;
            while (!authenticated && !mCancelled)
            {
                // The entry rules are re-checked on every pass, so editing the fields after
                // acceptance keeps the result false until they are valid and match again.
                if (!string.IsNullOrEmpty(mNewPasswordEntry.Text) && mNewPasswordEntry.Text.Length >= 6 && !string.IsNullOrEmpty(mConfirmNewPasswordEntry.Text) && mNewPasswordEntry.Text.Equals(mConfirmNewPasswordEntry.Text) && !string.IsNullOrEmpty(mHintPasswordEntry.Text) && mAccepted)
                {
                    string pwd = null;
                    if (App.Simulation)
                    {
                        // Reads the value back so success means the stored password equals what is
                        // now in the entry.
                        pwd = Preferences.Get("DralelinBlePassword", string.Empty);
                        if (!string.IsNullOrEmpty(pwd) && pwd == mNewPasswordEntry.Text)
                        {
                            authenticated = true;
                        }
                    }
                    else
                    {
                        try
                        {
                            // A failed read leaves pwd null, which the check below treats as not
                            // yet authenticated.
                            pwd = SecureStorage.GetAsync("DralelinBlePassword").Result;
                        }
                        catch (Exception)
                        {
                            // checked below
                        }

                        if (!string.IsNullOrEmpty(pwd) && pwd == mNewPasswordEntry.Text)
                        {
                            authenticated = true;
                        }
                    }
                }
                // Runs on every pass including the last, so the result arrives up to about 100 ms
                // after the condition is met.
                await Task.Delay(100);
            }

            // True only when a stored password matched the entry; false when the loop ended
            // through cancellation.
            return authenticated;
        }
    }
}
