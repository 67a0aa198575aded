/*
 * Handles the two buttons of an error page shown while adding a credential. Each button strips
 * pages from the navigation stack, pushes the next page and only then removes this page. Cancel
 * also stops the BLE scan and opens a CredentialPage.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddCredentialErrorPage : ContentPage
    {
        public AddCredentialErrorPage()
        {
            InitializeComponent();
        }
        private async void mCancelButton_Clicked(object sender, EventArgs e)
        {
            await DralelinBle.Instance.StopScan(true);

            // ToList copies the stack so pages can be removed while looping; every page but
            // MainPage and this one goes.
            foreach (Page p in Navigation.NavigationStack.ToList())
                if (!(p is MainPage || p == this))
                    Navigation.RemovePage(p);

            // This page goes once covered: removing the shown page pops it and shows MainPage first.
            await Navigation.PushAsync(new CredentialPage());
            Navigation.RemovePage(this);
        }

        private async void mRetryButton_Clicked(object sender, EventArgs e)
        {
            // Unlike cancel, any CredentialPage stays, so the new AddCredentialPage lands on top
            // of it.
            foreach (Page p in Navigation.NavigationStack.ToList())
                if (!(p is MainPage || p is CredentialPage || p == this))
                    Navigation.RemovePage(p);

            await Navigation.PushAsync(new AddCredentialPage());
            Navigation.RemovePage(this);
        }
    }
}
