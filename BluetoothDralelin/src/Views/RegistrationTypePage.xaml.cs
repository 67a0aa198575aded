/*
 * Lets the user choose how to register a mobile credential: enter a code manually, scan, or open a
 * help page. The scan option's controls (the "or" label, scan image, scan hint and scan button)
 * are shown only while DralelinNFC.Instance.IsNFCReady is true. Every label and button text is
 * reloaded from AppResources each time the page appears. The buttons push AddUserRegistrationPage
 * or AddCredentialPage, pop back, or open help in the external browser.
 */
using System;
using Bluetooth.Dralelin.Resources;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Views {

	public partial class RegistrationTypePage {
		
		public RegistrationTypePage() {
			
			// InitializeComponent must run first, because the controls used below are not assigned
			// until it has run.
			this.InitializeComponent();
			mOrLowercaseCenterLabel.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mNFCScanImage.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mClickOnTheScanLabel.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mScanButton.IsVisible = DralelinNFC.Instance.IsNFCReady;
		}

		private void ContentPage_Appearing(object sender, System.EventArgs e) {
			
			mRegistrationLabel.Text = AppResources.Registration;
			mAddRegistrationCodeButton.Text = AppResources.AddManually;
			mScanButton.Text = AppResources.ScanToRegister;
			mRegisterYourMobileCredentialLabel.Text = AppResources.RegisterYourMobileCredential;
			mClickOntheLinkFromEmailLabel.Text = AppResources.ClickOntheLinkFromEmail;
			mClickOnAddManuallyLabel.Text = AppResources.ClickOnAddManually;
			mOrLowercaseCenterLabel.Text = AppResources.OrLowercase;
			mClickOnTheScanLabel.Text = AppResources.ClickOnTheScan;
			// Visibility is recomputed on each appearance, not only at construction, so a change
			// in NFC readiness while the page was hidden shows up on return.
			mOrLowercaseCenterLabel.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mNFCScanImage.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mClickOnTheScanLabel.IsVisible = DralelinNFC.Instance.IsNFCReady;
			mScanButton.IsVisible = DralelinNFC.Instance.IsNFCReady;
		}
		
		private async void Back_Clicked(object sender, System.EventArgs e) {
			
			await Navigation.PopAsync();
		}
		
		private async void mAddRegistrationCodeButton_Clicked(object sender, System.EventArgs e) {
			
			await Navigation.PushAsync(new AddUserRegistrationPage());
		}
		
		private async void mScanButton_Clicked(object sender, System.EventArgs e) {
			
			await Navigation.PushAsync(new AddCredentialPage());
		}

		public async void OpenBrowser(Uri uri) {
			await Xamarin.Essentials.Browser.OpenAsync(uri, Xamarin.Essentials.BrowserLaunchMode.External);
		}
		private void mHelpButton_Clicked(object sender, System.EventArgs e) {
			// If the string does not parse as a Uri, the click does nothing.
			if (Uri.TryCreate("https://www.vendor.example/mobile-pass/", UriKind.RelativeOrAbsolute, out Uri uri))
				OpenBrowser(uri);
		}
	}
}
