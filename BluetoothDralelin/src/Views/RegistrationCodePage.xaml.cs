/*
 * Lists the registration codes stored in App.Database and lets the user delete them or go back.
 * Each time the page appears, it rebuilds a view-model list from the database. Rows refresh as
 * they scroll into view, and a menu item removes a code from both the database and the list.
 */
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using System;
using System.Collections.Generic;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationCodePage : ContentPage
    {
        /// <summary>
        /// Reused across appearances, then cleared and refilled each time.
        /// </summary>
        private RegistrationCodeViewModelList mRegistrationCodeViewModelList;

        public RegistrationCodePage()
        {
            this.InitializeComponent();

            mRegistrationCodeViewModelList = new RegistrationCodeViewModelList();
        }

        private async void Back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Reloads the registration codes from the database.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The list view is detached before clearing, so it stays empty when the database list
            // is null.
            mRegistrationCodeListView.ItemsSource = null;
            mRegistrationCodeViewModelList.Clear();

            if (App.Database.SiteRegistrationCodeList != null)
            {
                foreach (SiteRegistrationCode registrationCode in App.Database.SiteRegistrationCodeList)
                {
                    mRegistrationCodeViewModelList.Add(registrationCode);
                }

                mRegistrationCodeListView.ItemsSource = mRegistrationCodeViewModelList;
            }
        }

        private void mRegistrationCodeListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (e.Item is RegistrationCodeViewModel)
            {
                (e.Item as RegistrationCodeViewModel).Refresh();
            }
        }

        private void mDelete_Clicked(object sender, EventArgs e)
        {
            // The menu item's CommandParameter carries the row's view model; any other value is
            // ignored.
            RegistrationCodeViewModel viewModel = (sender as MenuItem).CommandParameter as RegistrationCodeViewModel;

            if (viewModel != null)
            {
                // The database removal is keyed by the bytes of the master module serial number;
                // afterwards the row is dropped from the display.
                App.Database.RemoveRegistrationCode(App.Database.GetBytes(viewModel.BaseItem.MasterModuleSN));
                mRegistrationCodeViewModelList.Remove(viewModel);
            }
        }
    }
}
