/*
 * Door-app settings screen that refills its localized texts and restores the pinned-doors checkbox
 * from stored preferences on each appearance. Taps open the language, log or delete-site pages, a
 * change-password popup, or a help page in the external browser. Changing the pinned-doors option
 * saves the flag, stops the shared Bluetooth scan and then asks it to show pinned doors.
 */
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreferencePage : ContentPage
    {
        public PreferencePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Texts are set on every appearance rather than once in the constructor, so returning to
        /// this page shows whatever AppResources yields at that moment.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            mPreferencesLabel.Text              = AppResources.Preferences;
            mDefaultLanguageButton.Text         = AppResources.DefaultLanguage;
            mLogButton.Text                     = AppResources.Logs;
            mDeleteSiteButton.Text              = AppResources.DeleteSite;
            mChangePasswordButton.Text          = AppResources.ChangePassword;
            mHyperlinkLabel.Text                = AppResources.Help;
            mShowPinnedDoorsOnlyLabel.Text      = AppResources.ShowPinnedDoorsOnly;
            // A missing key reads as false, so the box starts unchecked until the option is first
            // saved.
            mShowPinnedDoorsOnlyEnabledCheckBox.IsChecked = Preferences.Get(DatabaseConstants.SHOW_PINNED_DOORS_ONLY, false);
        }

        private async void Back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        
        private async void mTapGestureRecognizer_DefaultLanguage_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new LanguagePage());
        }

        private async void mTapGestureRecognizer_Log_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new LogPage());
        }

        private async void mTapGestureRecognizer_DeleteSite_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DeleteSitePage());
        }

        private async void mTapGestureRecognizer_ChangePassword_Tapped(object sender, EventArgs e)
        {
            // The popup goes onto the popup plugin's own stack, animated, not onto Navigation.
            await PopupNavigation.Instance.PushAsync(new ChangePasswordPopupPage(false), true);
        }

        private void mTapGestureRecognizer_Hyperlink_Tapped(object sender, EventArgs e)
        {
            // The browser opens only if the address parses; otherwise the tap does nothing.
            if (Uri.TryCreate("https://www.vendor.example/help/", UriKind.RelativeOrAbsolute, out Uri uri))
            {
                OpenBrowser(uri);
            }
        }

        public async void OpenBrowser(Uri uri)
        {
            await Browser.OpenAsync(uri, BrowserLaunchMode.External);
        }

        private async void mShowPinnedDoorsOnlyEnabledCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // e.Value is the new checked state, stored under the key read when the page appears.
            Preferences.Set(DatabaseConstants.SHOW_PINNED_DOORS_ONLY, e.Value);
            await DralelinBle.Instance.StopScan(true);
            DralelinBle.Instance.ShowSitesPinnedDoors();
        }

        private async void mTapGestureRecognizer_ShowPinnedDoorsOnlyEnabled_Tapped(object sender, EventArgs e)
        {
            // Tapping the row flips the checkbox itself, then saves and refreshes in the same
            // order as the checkbox handler.
            mShowPinnedDoorsOnlyEnabledCheckBox.IsChecked = !mShowPinnedDoorsOnlyEnabledCheckBox.IsChecked;
            Preferences.Set(DatabaseConstants.SHOW_PINNED_DOORS_ONLY, mShowPinnedDoorsOnlyEnabledCheckBox.IsChecked);
            await DralelinBle.Instance.StopScan(true);
            DralelinBle.Instance.ShowSitesPinnedDoors();
        }
    }
}
