using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bluetooth.Dralelin.Resources;

namespace Bluetooth.Dralelin.Views
{
    /// <summary>
    /// Contains the logic behind the layout of the alert dialog for Authentication Errors.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthenticationErrorPage : ContentPage
    {

        /// <summary>
        /// Logic behind the default error for authentication error
        /// </summary>
        public AuthenticationErrorPage()
        {
            // Creates mErrorLabel, so the message constructor chains here before setting its text.
            InitializeComponent();
        }

        /// <summary>
        /// Logic behind the alert dialog based in the agrument
        /// </summary>
        /// <param name="aErrorMessage"></param>
        public AuthenticationErrorPage(string aErrorMessage)
            : this()
        {
            if(!string.IsNullOrEmpty(aErrorMessage))
            {
                // Substring match, not an exact code, and "400" is tested first when both appear.
                // Null, empty or other messages keep the default Error text from the XAML.
                if (aErrorMessage.Contains("400"))
                {
                    mErrorLabel.Text = AppResources.RegistrationCodeValidationError;
                }
                else if (aErrorMessage.Contains("402"))
                {
                    mErrorLabel.Text = AppResources.LicenseNotAvailable;
                
                }
            }
        }

        /// <summary>
        /// Tapping the OK button will exit the alert dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void mOKButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // The XAML hides the back button, so this and the page tap are the ways back this page
            // offers.
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Clicking anywhere on the alert dialog page is equivalent to clicking the OK button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void TapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
