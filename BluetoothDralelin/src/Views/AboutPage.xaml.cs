using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Asynchronously navigates to the previous page if it exists.
        /// </summary>
        private async void Back_Clicked(object sender, EventArgs e)
        {
            // The XAML hides the default back button, so this image button stands in for it.
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Localize resource content and versioning text.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The XAML's x:Static text is read once at construction; assigning it on every
            // appearance picks up current resource values. With VersionString 2.1 and BuildString
            // 45, Android shows "Version 2.1.45" and iOS "Version 2.45", using only the major
            // number.
            mAboutLabel.Text = Bluetooth.Dralelin.Resources.AppResources.About;
            mMobileCredentialApplicationLabel.Text = Bluetooth.Dralelin.Resources.AppResources.MobileCredentialApplication;
            // On iOS the app version and build number are found in separate properties.
            if (Device.RuntimePlatform == Device.Android)
                mVersionText.Text = $"{Bluetooth.Dralelin.Resources.AppResources.Version} {AppInfo.VersionString}.{AppInfo.BuildString}";
            else
                mVersionText.Text = $"{Bluetooth.Dralelin.Resources.AppResources.Version} {AppInfo.Version.Major}.{AppInfo.BuildString}";
        }

        /// <summary>
        /// Navigates to a URL.
        /// </summary>
        private void mTapGestureRecognizer_Hyperlink_Tapped(object sender, EventArgs e)
        {
            // If the string fails to parse, the tap does nothing.
            if (Uri.TryCreate("https://www.vendor.example//", UriKind.RelativeOrAbsolute, out Uri uri))
            {
                OpenBrowser(uri);
            }

        }

        /// <summary>
        /// Asynchronously opens a URL.
        /// </summary>
        /// <param name="uri"> URL that will be opened.</param>
        public async void OpenBrowser(Uri uri)
        {
            await Browser.OpenAsync(uri, BrowserLaunchMode.External);
        }
    }
}
