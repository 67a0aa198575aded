/*
 * Drives the main screen: it lists the sites and doors that the shared DralelinBle instance
 * collects, keeps them filtered and ordered by signal strength, and opens a door when a device row
 * is tapped or its button is pressed. Appearing subscribes to BLE events and timer handlers,
 * applies the Bluetooth and NFC state, and starts a 3-second loop that calls ReorderDoors;
 * Disappearing removes those subscriptions and ends the loop. ReorderDoors queues a visibility
 * pass and an ordering pass on the main thread, then rebuilds the site list when mNeedsToBeRebind
 * has been raised. Taps and clicks both go through OpenDoor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dralelin.Logging;
using Dralelin.BackgroundService;
using Acr.UserDialogs;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Fingerprint;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.SpeechRecognition.Abstractions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace Bluetooth.Dralelin.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// ReorderDoors adds 2 to this counter on each call. When it reaches
        /// mNotAdvertisingDeviceCheckTime, the counter is reset and that call asks for the
        /// not-advertising check.
        /// </summary>
        private int mTimerRecurringCount = 0;
        /// <summary>
        /// This flag is raised by the visibility pass, by device rows appearing or disappearing,
        /// and by BLE view updates. ReorderDoors consumes it by rebuilding the site list once and
        /// then clearing it.
        /// </summary>
        private bool mNeedsToBeRebind = false;
        /// <summary>
        /// This value is returned from each Device.StartTimer tick, so setting it to false ends the
        /// reorder loop at its next tick.
        /// </summary>
        private bool mKeepTimerRecurring = true;
        private readonly IUserDialogs mUserDialogs;
        private bool mPageInitialize = false;
        /// <summary>
        /// Holds the device that was last tapped or clicked; it is assigned just before OpenDoor is
        /// awaited.
        /// </summary>
        private BluetoothDeviceViewModel mSelectedBluetoothDeviceViewModel = null;
        private BluetoothDeviceViewModel mOpenDoorBluetoothDeviceViewModel = null;
        bool mBypassAutomaticUnlockingTrigger = false;
        System.Timers.Timer mAutomaticOpenDoorTimer;
        System.Timers.Timer mUserCodeOpenDoorTimer;
        System.Timers.Timer mCleanSpeechTextTimer;
        System.Timers.Timer mSpeechTextTimer;
        string mSpeechText;
        string mSpeechTextToClean;
        /// <summary>
        /// Serves both as the counter threshold in ReorderDoors and as the timeout in seconds
        /// passed to the visibility check.
        /// </summary>
        private const int mNotAdvertisingDeviceCheckTime = 60;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainPage"/> class.
        /// </summary>
        public MainPage()
        {
            InitializeDeviceItemTemplate();
            mUserDialogs = UserDialogs.Instance;
            // The page binds directly to the collection that DralelinBle fills, so every
            // visibility and ordering pass below edits that same instance.
            mSiteListView.ItemsSource = DralelinBle.Instance.SiteViewModelList;

            // Each timer is one-shot because AutoReset is false: Elapsed fires once per Start,
            // after 1, 1, 2 and 6 seconds respectively. Their handlers are attached in
            // ContentPage_Appearing and removed in ContentPage_Disappearing.
            mAutomaticOpenDoorTimer = new System.Timers.Timer() { Interval = 1000, AutoReset = false };
            mUserCodeOpenDoorTimer = new System.Timers.Timer() { Interval = 1000, AutoReset = false };
            mCleanSpeechTextTimer = new System.Timers.Timer() { Interval = 2000, AutoReset = false };
            mSpeechTextTimer = new System.Timers.Timer() { Interval = 6 * 1000, AutoReset = false}; // 6 seconds of display
        }

        /// <summary>
        /// Maps a Bluetooth adapter state onto the page flags. Every state other than On stops
        /// scanning, marks Bluetooth unavailable and empties the site list. On only clears the
        /// unavailable flag and sets DevicesDetected, which the next visibility pass recomputes
        /// from the devices that are actually visible. Because the method is async void, callers
        /// cannot await it, and in the off states the rebind is queued only after StopScan
        /// completes.
        /// </summary>
        private async void BluetoothStateUpdate(BluetoothState aBluetoothState)
        {
            switch (aBluetoothState)
            {
                case BluetoothState.Unknown:
                case BluetoothState.Unavailable:
                case BluetoothState.Unauthorized:
                case BluetoothState.TurningOn:
                case BluetoothState.TurningOff:
                case BluetoothState.Off:
                    await DralelinBle.Instance.StopScan(false);
                    (BindingContext as MainPageViewModel).DevicesDetected = false;
                    (BindingContext as MainPageViewModel).BluetoothUnavailable = true;
                    // Clearing the shared collection before the rebind drops every site card, so
                    // nothing stale stays listed while Bluetooth is off.
                    DralelinBle.Instance.SiteViewModelList.Clear();
                    RebindSiteList();
                    break;
                case BluetoothState.On:
                    (BindingContext as MainPageViewModel).DevicesDetected = true;
                    (BindingContext as MainPageViewModel).BluetoothUnavailable = false;
                    RebindSiteList();
                    break;
            }
        }

        /// <summary>
        /// Handles the DralelinBle state event and forwards the state without awaiting it.
        /// </summary>
        void Instance_OnBluetoothStateHandler(BluetoothState aBluetoothState)
        {
            BluetoothStateUpdate(aBluetoothState);
        }

        void Instance_OnLocationStateHandler(bool aIsLocationEnabled)
        {
            (BindingContext as MainPageViewModel).LocationDisabled = !aIsLocationEnabled;
        }

        /// <summary>
        /// Device.StartTimer keeps calling the callback every 3 seconds for as long as it returns
        /// true. The flag is set to true first so that an earlier stop does not end the new loop at
        /// once.
        /// </summary>
        private void StartReorderDoorsTimer()
        {
            mKeepTimerRecurring = true;
            Device.StartTimer(TimeSpan.FromSeconds(3), ReorderDoorsTimerElapsed);
        }

        /// <summary>
        /// Does not cancel the timer directly. The loop ends when its next tick returns the false
        /// flag, so one more ReorderDoors can still run after this call.
        /// </summary>
        private void StopReorderDoorsTimer()
        {
            mKeepTimerRecurring = false;
        }

        private bool ReorderDoorsTimerElapsed()
        {
            ReorderDoors();
            return mKeepTimerRecurring;
        }

        /// <summary>
        /// Assigning null first makes the ListView discard every site cell. Setting the same
        /// collection again without that step would be no change, so the cells and their bound
        /// heights would not be rebuilt. The work is queued on the main thread so this method can
        /// be called from any thread.
        /// </summary>
        private void RebindSiteList()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                mSiteListView.ItemsSource = null;
                mSiteListView.ItemsSource = DralelinBle.Instance.SiteViewModelList;
            });
        }

        /// <summary>
        /// Runs on the main thread. For each site, DralelinBle returns a reordered device list, or
        /// null when the order is unchanged. Afterwards, the site whose first device has the best
        /// RssiQuality is moved to the top of the site list.
        /// </summary>
        private void UpdateDeviceOrderFromRssi()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    SiteViewModel highestRssiSiteViewModel = null;

                    foreach (SiteViewModel lSiteViewModel in DralelinBle.Instance.SiteViewModelList)
                    {
                        BluetoothDeviceViewModelList lBluetoothDeviceViewModelToSwitch = DralelinBle.Instance.UpdateDeviceOrderFromRssi(lSiteViewModel);
                        if (lBluetoothDeviceViewModelToSwitch != null)
                        {
                            // Clear followed by Add reuses the collection that the site card's
                            // nested device list is bound to.
                            lSiteViewModel.DeviceViewModelList.Clear();
                            foreach (BluetoothDeviceViewModel lBluetoothDeviceViewModel in lBluetoothDeviceViewModelToSwitch)
                            {
                                lSiteViewModel.DeviceViewModelList.Add(lBluetoothDeviceViewModel);
                            }
                        }

                        // The first site becomes the candidate. A later site replaces it only when
                        // both sites have at least one device and the later site's first device
                        // has a strictly higher RssiQuality. For example, first devices at 2, 5
                        // and 3 select the second site, since 2 < 5 holds and 5 < 3 does not. Ties
                        // keep the earlier site.
                        if (highestRssiSiteViewModel == null)
                        {
                            highestRssiSiteViewModel = lSiteViewModel;
                        }
                        else if (lSiteViewModel.DeviceViewModelList.Count > 0 && highestRssiSiteViewModel.DeviceViewModelList.Count > 0)
                        {
                            if (highestRssiSiteViewModel.DeviceViewModelList[0].RssiQuality < lSiteViewModel.DeviceViewModelList[0].RssiQuality)
                            {
                                highestRssiSiteViewModel = lSiteViewModel;
                            }
                        }
                    }

                    if (highestRssiSiteViewModel != null)
                    {
                        // With a single site there is nothing to move. Otherwise the winner is
                        // looked up by Id and moved to index 0 with Remove and Insert, only when
                        // it is not already first, so an unchanged order causes no collection
                        // changes.
                        if (DralelinBle.Instance.SiteViewModelList.Count > 1)
                        {
                            SiteViewModel lSiteViewModel = DralelinBle.Instance.SiteViewModelList.FirstOrDefault(i => i.Id == highestRssiSiteViewModel.Id);
                            if (lSiteViewModel != null && DralelinBle.Instance.SiteViewModelList[0].Id != highestRssiSiteViewModel.Id)
                            {
                                DralelinBle.Instance.SiteViewModelList.Remove(lSiteViewModel);
                                DralelinBle.Instance.SiteViewModelList.Insert(0, lSiteViewModel);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions in the queued work are logged and not rethrown. A failed pass
                    // leaves the list as far as it got, and the next tick runs the pass again.
                    DralelinBle.Instance.TimeStampDebug("UpdateDeviceOrderFromRssi - EXCEPTION " + e.Message);
                }

            });
        }

        /// <summary>
        /// Runs on the main thread. For each site, DralelinBle returns the devices whose visibility
        /// should change, or null, using the two arguments passed straight through. Pinned devices
        /// are always kept visible. Afterwards DevicesDetected is true only if some device counted
        /// below was visible.
        /// </summary>
        private void UpdateDeviceVisibilityFromRssi(bool aDoNotShowDeviceNotAdvertising, int aTimeoutInSecond)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    bool foundNothingWithVisibleTrue = true;

                    foreach (SiteViewModel lSiteViewModel in DralelinBle.Instance.SiteViewModelList)
                    {
                        BluetoothDeviceViewModelList lBluetoothDeviceViewModelToChangeVisibility = DralelinBle.Instance.UpdateDeviceVisibilityFromRssi(lSiteViewModel, aDoNotShowDeviceNotAdvertising, aTimeoutInSecond);
                        if (lBluetoothDeviceViewModelToChangeVisibility != null)
                        {
                            foreach (BluetoothDeviceViewModel lBluetoothDeviceViewModel in lBluetoothDeviceViewModelToChangeVisibility)
                            {
                                BluetoothDeviceViewModel lBluetoothDeviceViewModelInModel = lSiteViewModel.DeviceViewModelList.FirstOrDefault(i => i.Id == lBluetoothDeviceViewModel.Id);
                                if (lBluetoothDeviceViewModelInModel != null)
                                {
                                    // A pinned door stays visible whatever the returned visibility
                                    // says. Devices are matched by Id, and returned entries with
                                    // no match in the site's list are skipped.
                                    lBluetoothDeviceViewModelInModel.IsVisible = lBluetoothDeviceViewModel.PinnedDoor || lBluetoothDeviceViewModel.IsVisible;
                                    if (lBluetoothDeviceViewModelInModel.IsVisible)
                                    {
                                        foundNothingWithVisibleTrue = false;
                                    }
                                }
                            }
                            // Any returned list, even one whose devices matched nothing, asks
                            // ReorderDoors to rebuild the site list.
                            mNeedsToBeRebind = true;
                        }
                        else
                        {
                            // When there is no change list, pinned devices are forced visible and
                            // every device that is already visible counts toward DevicesDetected.
                            foreach (BluetoothDeviceViewModel lBluetoothDeviceViewModel in lSiteViewModel.DeviceViewModelList)
                            {
                                if (lBluetoothDeviceViewModel.PinnedDoor)
                                {
                                    lBluetoothDeviceViewModel.IsVisible = true;
                                }
                                if (lBluetoothDeviceViewModel.IsVisible)
                                {
                                    foundNothingWithVisibleTrue = false;
                                }
                            }
                        }

                        // Refresh is called on every site, whether or not anything in it changed.
                        lSiteViewModel.Refresh();
                    }

                    (BindingContext as MainPageViewModel).DevicesDetected = !foundNothingWithVisibleTrue;

                }
                catch (Exception e)
                {
                    DralelinBle.Instance.TimeStampDebug("UpdateDeviceVisibilityFromRssi - EXCEPTION " + e.Message);
                }

            });
        }

        /// <summary>
        /// The pending-registration banner is shown only when the database list exists and holds at
        /// least one code.
        /// </summary>
        private void UpdatePendingSiteRegistrationCodeView()
        {
            (BindingContext as MainPageViewModel).PendingRegistrationCodeIsVisible = App.Database.SiteRegistrationCodeList != null && App.Database.SiteRegistrationCodeList.Count > 0 ? true : false;
        }

        /// <summary>
        /// Called on each timer tick, right after Appearing, and on each BLE view update; it does
        /// nothing while DralelinBle reports that unlocking is unavailable. It ends by copying
        /// AllSitesItemViewHeight into SiteListViewHeight and refreshing the view model.
        /// </summary>
        private void ReorderDoors()
        {
            if (DralelinBle.Instance.IsUnlockingDoorAvailable)
            {
                UpdatePendingSiteRegistrationCodeView();

                bool lDoNotShowDeviceNotAdvertisingExpectedTime = false;

                // Starting from 0, the 30th call brings the count to 60, so that call passes true
                // for the not-advertising check and restarts the count. With only the 3-second
                // timer running, that happens about every 90 seconds; extra calls from BLE updates
                // make it sooner.
                mTimerRecurringCount+= 2;
                if (mTimerRecurringCount >= mNotAdvertisingDeviceCheckTime)
                {
                    mTimerRecurringCount = 0;
                    lDoNotShowDeviceNotAdvertisingExpectedTime = true;
                }

                UpdateDeviceVisibilityFromRssi(lDoNotShowDeviceNotAdvertisingExpectedTime, mNotAdvertisingDeviceCheckTime);
                UpdateDeviceOrderFromRssi();

                // The flag may have been raised by row visibility events or BLE updates since the
                // last call. It is cleared right after the rebind is queued, so several requests
                // collapse into one rebuild.
                if (mNeedsToBeRebind)
                {
                    RebindSiteList();
                    mNeedsToBeRebind = false;
                }

                (BindingContext as MainPageViewModel).SiteListViewHeight = DralelinBle.Instance.SiteViewModelList.AllSitesItemViewHeight;
                (BindingContext as MainPageViewModel).RefreshView();
            }
        }

        /// <summary>
        /// Chooses which NFC section controls are visible. When NFC is ready, Android shows the
        /// scanning label and iOS shows the scan button instead. Otherwise the not-available label
        /// is shown, and when NFC is not supported at all, the NFC help is swapped for the no-NFC
        /// help.
        /// </summary>
        private void ShowNFCScan()
        {
            if (DralelinNFC.Instance.IsNFCReady)
            {
                (BindingContext as MainPageViewModel).ScanContentIsVisible = true;
                (BindingContext as MainPageViewModel).NFCNotAvailableLabelIsVisible = false;
                (BindingContext as MainPageViewModel).NFCShowHelpIsVisible = true;
                (BindingContext as MainPageViewModel).NoNFCShowHelpIsVisible = false;
                if (Device.RuntimePlatform == Device.Android)
                {
                    (BindingContext as MainPageViewModel).ScanningLabelIsVisible = true;
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    (BindingContext as MainPageViewModel).ScanButtonIsVisible = true;
                }
            }
            else
            {
                (BindingContext as MainPageViewModel).ScanContentIsVisible = true;
                (BindingContext as MainPageViewModel).ScanningLabelIsVisible = false;
                (BindingContext as MainPageViewModel).ScanButtonIsVisible = false;
                (BindingContext as MainPageViewModel).NFCNotAvailableLabelIsVisible = true;
                if (DralelinNFC.Instance.IsSupported)
                {
                    (BindingContext as MainPageViewModel).NFCShowHelpIsVisible = true;
                    (BindingContext as MainPageViewModel).NoNFCShowHelpIsVisible = false;
                    // The cases are checked in order: not available, then not enabled. The
                    // not-enabled case relies on the label made visible above. A supported,
                    // available and enabled reader that is still not ready gets no text and a
                    // hidden label.
                    if (!DralelinNFC.Instance.IsAvailable)
                    {
                        (BindingContext as MainPageViewModel).NFCNotAvailableText = Bluetooth.Dralelin.Resources.AppResources.NFCIsNotAvailable;
                        (BindingContext as MainPageViewModel).NFCNotAvailableLabelIsVisible = true;
                    }
                    else if (!DralelinNFC.Instance.IsEnabled)
                    {
                        (BindingContext as MainPageViewModel).NFCNotAvailableText = Bluetooth.Dralelin.Resources.AppResources.NFCIsNotEnabled;
                    }
                    else
                    {
                        (BindingContext as MainPageViewModel).NFCNotAvailableText = null;
                        (BindingContext as MainPageViewModel).NFCNotAvailableLabelIsVisible = false;
                    }
                }
                else
                {
                    (BindingContext as MainPageViewModel).NFCNotAvailableImageIsVisible = false;
                    (BindingContext as MainPageViewModel).NFCShowHelpIsVisible = false;
                    (BindingContext as MainPageViewModel).NoNFCShowHelpIsVisible = true;
                }
            }
        }

        /// <summary>
        /// Every handler added here is removed in ContentPage_Disappearing. The two methods must
        /// stay paired, or a page that appears again would receive each event twice.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            DralelinBle.Instance.OnBluetoothStateHandler += Instance_OnBluetoothStateHandler;
            DralelinBle.Instance.OnLocationStateHandler += Instance_OnLocationStateHandler;
            DralelinBle.Instance.OnCredentialErrorHandler += Instance_OnCredentialErrorHandler;
            DralelinBle.Instance.OnUpdateViewHandler += Instance_OnUpdateViewHandler;
            DralelinBle.Instance.OnSiteIDChangedHandler += Instance_OnSiteIDChangedHandler;
            mAutomaticOpenDoorTimer.Elapsed += OnAutomaticOpenDoorTimerElapsed;
            mUserCodeOpenDoorTimer.Elapsed += OnUserCodeOpenDoorTimerElapsed;
            mCleanSpeechTextTimer.Elapsed += OnCleanSpeechTextTimerElapsed;
            mSpeechTextTimer.Elapsed += OnSpeechTextVisibilityTimerElapsed;

            if (!mPageInitialize)
            {
                mPageInitialize = true;
            }

            mNoReaderInfoLabel.Text = Bluetooth.Dralelin.Resources.AppResources.NoReaderInformation;
            mNoReaderMoreInfoLabel.Text = Bluetooth.Dralelin.Resources.AppResources.NoReaderMoreInformation;
            mScanningLabel.Text = Bluetooth.Dralelin.Resources.AppResources.Scanning;
            mScanButtonLabel.Text = Bluetooth.Dralelin.Resources.AppResources.Scan;
            mRegistrationCodeLabel.Text = Bluetooth.Dralelin.Resources.AppResources.PendingRegistrationCode;
            mBluetoothUnavailableLabel.Text = Bluetooth.Dralelin.Resources.AppResources.BluetoothUnavailableLabel;
            mLocationDisabledLabel.Text = Bluetooth.Dralelin.Resources.AppResources.LocationDisabledLabel;
            mOpenLocationSettingButton.Text = Bluetooth.Dralelin.Resources.AppResources.Enable;

            // The current adapter state is applied before the loop starts, so the first
            // ReorderDoors below already sees the site list either cleared or kept.
            BluetoothStateUpdate(DralelinBle.Instance.Bluetooth.State);

            ShowNFCScan();
            StartReorderDoorsTimer();

            // Forcing a rebind and calling ReorderDoors at once fills the list now, instead of
            // after the first 3-second tick.
            mNeedsToBeRebind = true;
            ReorderDoors();

            DralelinBle.Instance.CheckLocation();
        }

        void Instance_OnUpdateViewHandler()
        {
            mNeedsToBeRebind = true;
            // Update that there is a new device in range
            ReorderDoors();
        }

        void Instance_OnSiteIDChangedHandler()
        {
            // Setting the counter to the threshold makes the next ReorderDoors reach 62, which is
            // at least 60. That call therefore runs the not-advertising check right away and
            // restarts the count.
            mTimerRecurringCount = mNotAdvertisingDeviceCheckTime;
        }

        /// <summary>
        /// Stops the automatic open-door timer, removes the handlers added in
        /// ContentPage_Appearing, and ends the reorder loop after its next tick.
        /// </summary>
        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            mAutomaticOpenDoorTimer.Stop();
            DralelinBle.Instance.OnBluetoothStateHandler -= Instance_OnBluetoothStateHandler;
            DralelinBle.Instance.OnLocationStateHandler -= Instance_OnLocationStateHandler;
            DralelinBle.Instance.OnCredentialErrorHandler -= Instance_OnCredentialErrorHandler;
            DralelinBle.Instance.OnUpdateViewHandler -= Instance_OnUpdateViewHandler;
            DralelinBle.Instance.OnSiteIDChangedHandler -= Instance_OnSiteIDChangedHandler;
            mAutomaticOpenDoorTimer.Elapsed -= OnAutomaticOpenDoorTimerElapsed;
            mUserCodeOpenDoorTimer.Elapsed -= OnUserCodeOpenDoorTimerElapsed;
            mCleanSpeechTextTimer.Elapsed -= OnCleanSpeechTextTimerElapsed;
            mSpeechTextTimer.Elapsed -= OnSpeechTextVisibilityTimerElapsed;

            StopReorderDoorsTimer();
        }

        async void SingleTapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            if (DralelinBle.Instance.IsUnlockingDoorAvailable)
            {
                // The sender is the row's StackLayout, whose BindingContext is the device item.
                // Taps are ignored while unlocking is unavailable.
                mSelectedBluetoothDeviceViewModel = (sender as StackLayout).BindingContext as BluetoothDeviceViewModel;
                await OpenDoor(mSelectedBluetoothDeviceViewModel);
            }
        }

        /// <summary>
        /// Raises the rebind flag, then finds the device's site by comparing master module serials
        /// element by element. It refreshes that site, the device and the page view model so the
        /// newly realized row shows current values.
        /// </summary>
        private void mBluetoothDeviceListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // This is used for a BUG in Xamarin Forms:
            // https://bugzilla.xamarin.com/show_bug.cgi?id=35710
            mNeedsToBeRebind = true;
            if (e.Item is BluetoothDeviceViewModel)
            {
                BluetoothDeviceViewModel VM = e.Item as BluetoothDeviceViewModel;
                SiteViewModel lSiteViewModel = DralelinBle.Instance.SiteViewModelList.FirstOrDefault(i => i.BaseItem.SiteItem.GetMasterModuleSN().SequenceEqual(VM.GetMasterModuleSN()));
                // When no site has the same serial, only the device and the page are refreshed.
                if (lSiteViewModel != null)
                {
                    lSiteViewModel.Refresh();
                }
                VM.Refresh();
                (BindingContext as MainPageViewModel).RefreshView();
            }
        }

        /// <summary>
        /// Only raises the rebind flag; the rebuild happens in the next ReorderDoors.
        /// </summary>
        private void mBluetoothDeviceListView_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            // This is used for a BUG in Xamarin Forms:
            // https://bugzilla.xamarin.com/show_bug.cgi?id=35710
            mNeedsToBeRebind = true;
        }

        /// <summary>
        /// A null device does nothing. An automatic trigger, or a device with a user code, opens
        /// directly and passes both flags on. Otherwise, a reader whose trigger is Biometric asks
        /// for a fingerprint when the hardware reports one available, and opens only on success.
        /// With no fingerprint available, or with any other trigger type, the door opens at once.
        /// </summary>
        private async Task OpenDoor(BluetoothDeviceViewModel aBluetoothDeviceViewModel, bool aAutomaticTrigger = false, bool aBypassTrigger = false)
        {
            if (aBluetoothDeviceViewModel != null)
            {
                if (aAutomaticTrigger || !string.IsNullOrEmpty(aBluetoothDeviceViewModel.UserCode))
                {
                    await DralelinBle.Instance.OpenDoor(aBluetoothDeviceViewModel, aAutomaticTrigger, aBypassTrigger);
                }
                else
                {
                    ReaderItem lReaderItem = DralelinBle.Instance.GetReader(aBluetoothDeviceViewModel.BaseItem.Device);
                    if (lReaderItem != null && lReaderItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Biometric)
                    {
                        bool lIsFingerPrintAvailable = await CrossFingerprint.Current.IsAvailableAsync();
                        if (lIsFingerPrintAvailable)
                        {
                            var lAuthenticationPopupPage = new Views.AuthenticationPopupPage();
                            await PopupNavigation.Instance.PushAsync(lAuthenticationPopupPage);
                            // Authenticate(false) is awaited while the popup is on screen. The
                            // popup is popped in both outcomes, before any open is attempted.
                            bool lIsLoginSuccess = await lAuthenticationPopupPage.Authenticate(false);
                            if (lIsLoginSuccess)
                            {
                                await PopupNavigation.Instance.PopAsync();
                                await DralelinBle.Instance.OpenDoor(aBluetoothDeviceViewModel);
                            }
                            else
                            {
                                await PopupNavigation.Instance.PopAsync();
                            }
                        }
                        else
                        {
                            await DralelinBle.Instance.OpenDoor(aBluetoothDeviceViewModel);
                        }
                    }
                    else
                    {
                        await DralelinBle.Instance.OpenDoor(aBluetoothDeviceViewModel);
                    }
                }
            }
        }

        async void mOpenDoorButton_Clicked(System.Object sender, System.EventArgs e)
        {
            if (DralelinBle.Instance.IsUnlockingDoorAvailable)
            {
                // The clicked ImageButton's CommandParameter is cast directly to
                // BluetoothDeviceViewModel, so whatever button is wired to this handler must carry
                // a device item.
                mSelectedBluetoothDeviceViewModel = (BluetoothDeviceViewModel)(sender as ImageButton).CommandParameter;
                await OpenDoor(mSelectedBluetoothDeviceViewModel);
            }
        }
    }
}
