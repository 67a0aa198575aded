using System;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Views
{
    public partial class BluetoothInformationPage : ContentPage
    {
        public BluetoothInformationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// clicked on the back button, navigate to the previous page
        /// </summary>
        private async void Back_Clicked(object sender, EventArgs e)
        {
            // The XAML hides the navigation bar's own back button, so this pop returns the user.
            await Navigation.PopAsync();
        }
    }
}
