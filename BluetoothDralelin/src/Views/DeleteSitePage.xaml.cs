using Acr.UserDialogs;
using Bluetooth.Dralelin.Views;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Xamarin.Essentials;

namespace Bluetooth.Dralelin.Views
{	
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeleteSitePage : ContentPage
	{
        /// <summary>
        /// Stays null until a site is picked; it is cleared after each deletion, so a second delete
        /// needs a new pick.
        /// </summary>
        private SiteItem mSelectedSiteItem = null;
        private readonly IUserDialogs mUserDialogs = null;

		public DeleteSitePage ()
		{
			InitializeComponent ();
            mUserDialogs = UserDialogs.Instance;
            mSitePicker.ItemsSource = App.Database.SiteItemList;
            // Disable 'Select site' drop-down as well as the 'Delete' button if there is no registered dralelin-doors available (however, 
            // make sure that 'ItemList' is not null which is the case when a new device is shipped without any dralelin-doors registered).
            if (App.Database.SiteItemList != null && App.Database.SiteItemList.Count == 0)
            {
                mSitePicker.IsEnabled = false;
                mSitePicker.TitleColor = Color.LightGray;
                mDeleteButton.IsEnabled = false;
            }
            // Disable 'Erase all' button if no site has been registered.
            mEraseAllButton.IsEnabled = App.Database.IsAtLeastOneSiteRegisteredOrIsPendingRegistration();
        }

        private void mSitePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;
            int selectedIndex = picker.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, for example after ItemsSource is
            // reset; the previous selection is then kept, which is why it is cleared explicitly
            // after a deletion.
            if (selectedIndex != -1)
            {
                mSelectedSiteItem = (SiteItem)picker.ItemsSource[selectedIndex];
            }
        }

        private async void Back_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async Task DeleteSite()
        {
            if (mSelectedSiteItem != null)
            {
                // Scanning is stopped first, then codes, keys and finally the site are removed.
                await DralelinBle.Instance.StopScan(true);
                // The serial number is read before the site row is deleted, because the
                // registration code and credential keys are removed by it.
                byte[] masterModuleSN = mSelectedSiteItem.GetMasterModuleSN();
                // Remove associated registration code
                App.Database.RemoveRegistrationCode(masterModuleSN);
                // Remove credential keys
                App.Database.RemoveCredentialKeys(masterModuleSN);
                // Remove site
                await App.Database.DeleteItemAsync(mSelectedSiteItem);
                // Reset selected site
                mSelectedSiteItem = null;
                // Reset 'Select/Scan site' picker
                mSitePicker.ItemsSource = null;
                // Reassigning the same list would not refresh the picker, so the null assignment
                // just before forces it to rebuild its items from the current list.
                mSitePicker.ItemsSource = App.Database.SiteItemList;
                // Disable 'Select site' drop-down as well as the 'Delete' button if there is no registered dralelin-doors available
                if (App.Database.SiteItemList != null && App.Database.SiteItemList.Count == 0)
                {
                    mSitePicker.IsEnabled = false;
                    mSitePicker.TitleColor = Color.LightGray;
                    mDeleteButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Without a selected site the click does nothing and no message is shown.
        /// </summary>
        async void mDeleteButton_Clicked(object sender, System.EventArgs e)
        {
            // Validate the existence of a selected site
            if (mSelectedSiteItem != null)
            {
                // Verify action
                string question = string.Format("{0}?", AppResources.DeleteSite);
                bool confirm = await mUserDialogs.ConfirmAsync(question, AppResources.DeleteSite, AppResources.Yes, AppResources.No);
                if (confirm == true)
                {
                    await DeleteSite();
                }
            }
        }

        private async void mEraseAllButton_Clicked(object sender, EventArgs e)
        {
            // Verify action
            string question = string.Format("{0}?", AppResources.DeleteAllSites);
            bool confirm = await mUserDialogs.ConfirmAsync(question, AppResources.DeleteAllSites, AppResources.Yes, AppResources.No);
            if (confirm == true)
            {
                await DralelinBle.Instance.StopScan(true);
                App.Database.RemoveAllRegistrationCodes();
                App.Database.RemoveAllCredentialKeys();
                await App.Database.DeleteAllSites();
                // With every site gone, the pinned-doors-only filter is switched off.
                Preferences.Set(DatabaseConstants.SHOW_PINNED_DOORS_ONLY, false);
                // Reset selected site
                mSelectedSiteItem = null;
                // Reset 'Select/Scan site' picker
                mSitePicker.ItemsSource = null;
                mSitePicker.ItemsSource = App.Database.SiteItemList;
                // Disable 'Select site' drop-down as well as the 'Delete' button if there is no registered dralelin-doors available
                if (App.Database.SiteItemList != null && App.Database.SiteItemList.Count == 0)
                {
                    mSitePicker.IsEnabled = false;
                    mSitePicker.TitleColor = Color.LightGray;
                    mDeleteButton.IsEnabled = false;
                }
                // Disable 'Erase all' button if no site has been registered.
                mEraseAllButton.IsEnabled = false;
            }
        }
    }
}
