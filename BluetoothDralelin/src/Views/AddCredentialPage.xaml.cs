/*
 * Shows a page that waits for an NFC credential read and animates a four-frame image every half
 * second while the page is visible. The constructor subscribes to the shared DralelinNFC
 * instance's success and failure events, and OnAppearing starts listening when NFC is ready. A
 * successful read whose master module serial matches a stored site stops listening and pushes the
 * success page. A failed read pushes the error page. The hardware back button and the Back button
 * both stop listening and unsubscribe; the Back button also trims the navigation stack before
 * popping.
 */
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Helpers;
using Bluetooth.Dralelin.Resources;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddCredentialPage : ContentPage
    {
        /// <summary>
        /// TimerElapsed returns this flag, and Device.StartTimer repeats only while the callback
        /// returns true.
        /// </summary>
        private bool mKeepTimerRecurring = true;
        private int mImageIndex = 0;
        private string[] mImages = new string[4]
        {
            "mobile_credential_0.png",
            "mobile_credential_1.png",
            "mobile_credential_2.png",
            "mobile_credential_3.png",
        };

        /// <summary>
        /// Subscribes to the shared DralelinNFC instance once per page, so events still reach this
        /// page while it is covered by a pushed page; it unsubscribes once taken off the stack.
        /// </summary>
        public AddCredentialPage()
        {
            InitializeComponent();

            DralelinNFC.Instance.OnCredentialSuccessHandler += MNFC_OnCredentialSuccessHandler;
            DralelinNFC.Instance.OnCredentialFailedHandler += MNFC_OnCredentialFailedHandler;
        }

        /// <summary>
        /// Shows the next frame at once rather than after the first half-second tick. The flag is
        /// reset to true here, because after an earlier StopTimer a new timer would otherwise end
        /// after its first tick.
        /// </summary>
        private void StartTimer()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                mImageIndex++;
                // Wraps the index so frames cycle 0, 1, 2, 3, 0; after frame 3 the index becomes 4
                // and is reset to 0.
                if (mImageIndex > 3)
                {
                    mImageIndex = 0;
                }

                mImage.Source = ImageSource.FromFile(mImages[mImageIndex]);
            });

            mKeepTimerRecurring = true;

            Device.StartTimer(TimeSpan.FromSeconds(0.5), TimerElapsed);
        }

        private void StopTimer()
        {
            mKeepTimerRecurring = false;
        }

        /// <summary>
        /// The image change is posted to the main thread. StopTimer therefore takes effect at the
        /// next tick, up to half a second later.
        /// </summary>
        private bool TimerElapsed()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                mImageIndex++;
                if (mImageIndex > 3)
                {
                    mImageIndex = 0;
                }

                mImage.Source = ImageSource.FromFile(mImages[mImageIndex]);
            });

            return mKeepTimerRecurring;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            DralelinNFC.Instance.UpdateMessages(AppResources.NFCDialogAlertMessage);
            // WaitingForCredential is set before StartListening so the reader is already marked as
            // waiting when listening begins.
            if (DralelinNFC.Instance.IsNFCReady)
            {
                DralelinNFC.Instance.WaitingForCredential = true;
                await DralelinNFC.Instance.StartListening();
            }

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Taken off the stack (back, or the error page's Retry or Cancel): no more NFC events.
            if (Parent == null)
            {
                DralelinNFC.Instance.OnCredentialSuccessHandler -= MNFC_OnCredentialSuccessHandler;
                DralelinNFC.Instance.OnCredentialFailedHandler -= MNFC_OnCredentialFailedHandler;
            }
        }

        private async void MNFC_OnCredentialFailedHandler()
        {
            await Navigation.PushAsync(new AddCredentialErrorPage());
        }

        private async void MNFC_OnCredentialSuccessHandler(byte[] aMasterModuleSN,
            byte[] aCoapMasterKey, string aCredentialToken)
        {
            // The site is found by comparing serial bytes with SequenceEqual. When no site
            // matches, nothing happens and listening continues.
            var foundItem = App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (foundItem != null)
            {
                // Listening is stopped before the push so no further reads arrive while the
                // success page is shown.
                DralelinNFC.Instance.WaitingForCredential = false;
                DralelinNFC.Instance.StopListening();
                await Navigation.PushAsync(new AddCredentialSuccessPage(foundItem.GetMasterModuleSN()));
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Stopping and unsubscribing happen only when NFC is ready; otherwise OnParentSet
            // still removes the handlers once the page leaves the stack.
            if(DralelinNFC.Instance.IsNFCReady)
            {
                DralelinNFC.Instance.WaitingForCredential = false;
                DralelinNFC.Instance.StopListening();

                DralelinNFC.Instance.OnCredentialSuccessHandler -= MNFC_OnCredentialSuccessHandler;
                DralelinNFC.Instance.OnCredentialFailedHandler -= MNFC_OnCredentialFailedHandler;
            }


            return base.OnBackButtonPressed();
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            StartTimer();
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            StopTimer();
        }

        private async void NavigationBack()
        {
            // ToList copies the stack so RemovePage does not change the collection being
            // enumerated. For example, from Main, Credential, X, AddCredential, page X is removed
            // and the pop leaves Main, Credential.
            foreach (var page in this.Navigation.NavigationStack.ToList())
            {
                if (page is MainPage || page is CredentialPage || page is AddCredentialPage) continue;
                Navigation.RemovePage(page);
            }

            if (DralelinNFC.Instance.IsNFCReady)
            {
                DralelinNFC.Instance.WaitingForCredential = false;
                DralelinNFC.Instance.StopListening();

                DralelinNFC.Instance.OnCredentialSuccessHandler -= MNFC_OnCredentialSuccessHandler;
                DralelinNFC.Instance.OnCredentialFailedHandler -= MNFC_OnCredentialFailedHandler;
            }

            await Navigation.PopAsync();
        }

        private void Back_Clicked(object sender, System.EventArgs e)
        {
            NavigationBack();
        }

    }
}
