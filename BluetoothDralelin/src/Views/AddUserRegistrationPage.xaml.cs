/*
 * Lets the user type a 24-character hex registration code, which is 12 bytes split into a 4-byte
 * master module serial and an 8-byte registration code, and stores it in App.Database. Typing is
 * filtered to uppercase hex as it happens, and a label shows when the code is already stored.
 * Leaving by Back or Save runs ValidateAndSave, then stops the BLE scan and trims the navigation
 * stack before popping. Erase All clears every stored code but stays on the page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Dralelin.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bluetooth.Dralelin.CustomContols;

using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class AddUserRegistrationPage : ContentPage
    {

        readonly IUserDialogs mUserDialogs;
        /// <summary>
        /// Only uppercase digits are listed, so GetHexString uppercases the input before checking
        /// it against this set.
        /// </summary>
        private char[] mAllowedChars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        public AddUserRegistrationPage()
        {
            InitializeComponent();
            mUserDialogs = UserDialogs.Instance;
        }
        /// <summary>
        /// Fills the entry from a stored code, whose bytes are held in string form and turned back
        /// into bytes and then hex.
        /// </summary>
        public AddUserRegistrationPage(SiteRegistrationCode aSiteRegistrationCode) : this()
        {
            if (aSiteRegistrationCode != null)
            {
                App.Database.GetBytes(aSiteRegistrationCode.MasterModuleSN);
                var registrationBytes = App.Database.GetBytes(aSiteRegistrationCode.SiteAndRegistrationCodeBytes);
                mRegistrationCodeEntry.Text = StringHelper.BytesToHex(registrationBytes, "");
                IsRegistrationExists();
            }
        }

        /// <summary>
        /// Returns null for null or empty input. The input is cut to aMaxLength before non-hex
        /// characters are dropped, so with a limit of 3, "12G4" becomes "12G" and then "12".
        /// </summary>
        private string GetHexString(string aValue, int aMaxLength)
        {
            if (string.IsNullOrEmpty(aValue))
            {
                return null;
            }
            string result = aValue;
            if (aValue.Length > 0)
            {
                if (aValue.Length > aMaxLength)
                {
                    result = aValue.Substring(0, aMaxLength);
                }
            }

            string resultHex = string.Empty;
            foreach (var chr in result.ToUpper().ToArray())
            {
                if (mAllowedChars.Contains(chr))
                {
                    resultHex = resultHex + chr;
                }
            }
            return resultHex;
        }

        /// <summary>
        /// Matches on the string form made by App.Database.GetString, the same form that
        /// ValidateAndSave stores, so both sides must use it. Any length other than 24 counts as
        /// not found.
        /// </summary>
        private bool IsRegistrationExists()
        {
            if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text))
            {
                var tValue = mRegistrationCodeEntry.Text;
                if (tValue.Length == 24)
                {
                    byte[] siteAndRegistrationCode = StringHelper.HexToBytes(string.Format("0x{0}", tValue));
                    return App.Database.SiteRegistrationCodeList.FirstOrDefault(i => i.SiteAndRegistrationCodeBytes == App.Database.GetString(siteAndRegistrationCode)) != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the entry is empty, since there is nothing to save, and also after a
        /// save, even one that failed and showed an alert. It returns false only for a code of the
        /// wrong length.
        /// </summary>
        private async Task<bool> ValidateAndSave()
        {
            var result = true;
            mRegistrationCodeEntry.Unfocus();
            if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text))
            {
                var tValue = mRegistrationCodeEntry.Text;
                if (tValue.Length == 24)
                {

                    byte[] siteAndRegistrationCode = StringHelper.HexToBytes(string.Format("0x{0}", tValue));

                    byte[] masterModuleSN = new byte[4];
                    byte[] recvRegistrationCodeBytes = new byte[8];
                    // Bytes 0 to 3 become the master module serial and bytes 4 to 11 the
                    // registration code. The full 12 bytes are also stored as one value for
                    // lookups.
                    Array.Copy(siteAndRegistrationCode, 0, masterModuleSN, 0, 4);
                    Array.Copy(siteAndRegistrationCode, 4, recvRegistrationCodeBytes, 0, 8);
                    var rc = new SiteRegistrationCode();
                    rc.MasterModuleSN = App.Database.GetString(masterModuleSN);
                    rc.RegistrationCodeBytes = App.Database.GetString(recvRegistrationCodeBytes);
                    rc.SiteAndRegistrationCodeBytes = App.Database.GetString(siteAndRegistrationCode);
                    result = App.Database.SaveRegistrationCode(rc);
                    if (!result)
                    {
                        await mUserDialogs.AlertAsync(AppResources.FailedToSaveRegistrationCode, AppResources.RegistrationCode, AppResources.OK);
                        // A failed save still counts as done, so Save leaves the page instead of
                        // offering a retry.
                        result = true;
                    }
                }
                else
                {
                    result = false;
                }
            }
            else if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes every page on the stack that is neither a MainPage nor a CredentialPage, then
        /// pops. A copy of the stack is looped over because RemovePage changes the live stack.
        /// </summary>
        private async void NavigationBack()
        {

            foreach (var item in Navigation.NavigationStack.ToList())
            {
                if (!(item is MainPage) && !(item is CredentialPage))
                {
                    Navigation.RemovePage(item);
                }
            }
            await Navigation.PopAsync();
        }

        private async Task Save()
        {
            if (!await ValidateAndSave())
            {
                var result = true;
                // The retry prompt only appears for a non-empty code of the wrong length. An empty
                // entry, or one the user cancels, stops the scan and leaves the page.
                if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text) && mRegistrationCodeEntry.Text.Length != 24)
                {
                    // ConfirmAsync returns true for Retry, which stays on the page.
                    result = !await mUserDialogs.ConfirmAsync(AppResources.RegistrationCodeIsNotValid, AppResources.RegistrationCode, AppResources.Retry, AppResources.Cancel);
                }
                if (result)
                {
                    // The scan is stopped before navigating away, both here and when the save
                    // succeeds.
                    await DralelinBle.Instance.StopScan(true);
                    NavigationBack();
                }
            }
            else
            {
                await DralelinBle.Instance.StopScan(true);
                NavigationBack();
            }
        }

        private async void Back_Clicked(object sender, System.EventArgs e)
        {
            await Save();
        }

        void ContentPage_Appearing(object sender, EventArgs e)
        {

        }

        void ContentPage_Disappearing(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs on the main thread because it changes a label's visibility. Errors are logged with
        /// TimeStampDebug and never reach the caller.
        /// </summary>
        private void ShowRegistrationCodeAlreadyExists()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (IsRegistrationExists())
                    {
                        mRegistrationCodeInfoLabel.IsVisible = true;
                    }
                    else
                    {
                        mRegistrationCodeInfoLabel.IsVisible = false;
                    }
                }
                catch (Exception ex)
                {
                    DralelinBle.Instance.TimeStampDebug("ShowRegistrationCodeAlreadyExists exception: " + ex.Message);
                }

                return;
            });
        }

        /// <summary>
        /// Warns only for a non-empty code of the wrong length, then refreshes the already-exists
        /// label.
        /// </summary>
        private async void mRegistrationCodeEntry_Completed(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text) && mRegistrationCodeEntry.Text.Length != 24)
            {
                await mUserDialogs.AlertAsync(AppResources.RegistrationCodeMustBeHex, AppResources.RegistrationCode, AppResources.OK);
            }
            ShowRegistrationCodeAlreadyExists();

        }

        /// <summary>
        /// Writes the filtered text back, so "ab-cd" becomes "ABCD" and an empty entry becomes
        /// null. Filtering text that is already filtered gives the same string, so the extra change
        /// event this causes settles.
        /// </summary>
        private void mRegistrationCodeEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((CustomEntry)sender).Text = GetHexString(e.NewTextValue, 24);

            ShowRegistrationCodeAlreadyExists();
        }
        /// <summary>
        /// An empty entry does nothing here, while Back_Clicked always runs Save.
        /// </summary>
        private async void mSaveButton_Clicked(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(mRegistrationCodeEntry.Text))
            {
                await Save();
            }
        }
        /// <summary>
        /// Clears every stored code and stops scanning but does not navigate. The entry text and
        /// the already-exists label stay as they were.
        /// </summary>
        private async void mEraseAllButton_Clicked(object sender, EventArgs e)
        {
            App.Database.RemoveAllRegistrationCodes();
            await DralelinBle.Instance.StopScan(true);
        }
    }
}
