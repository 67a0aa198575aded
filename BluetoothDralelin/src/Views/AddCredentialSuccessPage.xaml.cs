/*
 * Shows a success page that returns to the credential list either when the user taps back or three
 * seconds after the page appears. A one-shot timer is armed on appearing and detached on
 * disappearing, and the button, the tap and the timer all run one shared return routine.
 */
using Plugin.BLE.Abstractions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddCredentialSuccessPage : ContentPage
	{
        private byte[] mMasterModuleSN;

        private Timer mCloseTimer;

		public AddCredentialSuccessPage ()
		{
			InitializeComponent ();

            Init();
        }

        public AddCredentialSuccessPage(byte[] aMasterModuleSN) : this()
        {
            mMasterModuleSN = aMasterModuleSN;

            Init();
        }

        private void Init()
        {
            // AutoReset false makes the timer fire once, 3000 ms after Start.
            this.mCloseTimer = new Timer { Interval = 3000, AutoReset = false };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribing here and unsubscribing on disappearing keeps repeated appearances from
            // stacking handlers.
            this.mCloseTimer.Elapsed += OnCloseTimerElapsed;
            this.mCloseTimer.Start();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            this.mCloseTimer.Elapsed -= OnCloseTimerElapsed;
        }
        private async void Back()
        {
            // Scanning is stopped before navigating away.
            await DralelinBle.Instance.StopScan(true);

            // ToList copies the stack, so removing pages doesn't change the collection being
            // iterated.
            foreach (Page page in this.Navigation.NavigationStack.ToList())
            {
                if (!(page is MainPage))
                {
                    this.Navigation.RemovePage(page);
                }
            }

            await Navigation.PushAsync(new CredentialPage());
        }

        void mImageButton_Clicked(System.Object sender, System.EventArgs e)
        {
            Back();
        }
        private void mTapGestureRecognizer_Back_Tapped(object sender, EventArgs e)
        {
            Back();
        }

        private void OnCloseTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs off the UI thread, so the stop and the navigation are marshalled to the
            // main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.mCloseTimer.Stop();

                Back();
            });
        }
    }
}
