/*
 * Turns taps, page lifecycle events, BLE advertisements, NFC state and speech events on the main
 * page into navigation, authentication prompts and door unlocks, through the DralelinBle and
 * DralelinNFC singletons. OnAppearing subscribes five handlers and OnDisappearing removes the same
 * five, so events reach the page only while it is shown. The advertisement handler stores a device
 * in mOpenDoorBluetoothDeviceViewModel and starts mAutomaticOpenDoorTimer, and the timer's handler
 * reads that field back to open the door. Speech fragments build up in mSpeechText and are matched
 * against the door command list. A cleanup timer later removes the snapshot kept in
 * mSpeechTextToClean.
 */
using Acr.UserDialogs;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Helpers;
using Bluetooth.Dralelin.Resources;
using Bluetooth.Dralelin.ViewModels;
using Plugin.Fingerprint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Bluetooth.Dralelin.Views
{
    public partial class MainPage : ContentPage
    {
        // The user has tapped scan section
        private async void mCredentialImageButton_Clicked(object sender, EventArgs e)
        {
            // In simulation the credential page opens with no prompt. Otherwise a stored
            // "Authentification" preference skips the prompt. Without it the user is asked for a
            // fingerprint when the device offers one, or else for a password. Every successful
            // prompt stores "true", so later taps go straight through. Every failed prompt removes
            // the key, so the next tap asks again.
            if (App.Simulation == true)
            {
                await Navigation.PushAsync(new CredentialPage());
            }
            else
            {
                string authenticated = Xamarin.Essentials.Preferences.Get("Authentification", "");
                // Only the exact value "true" counts as authenticated; the default "" and any
                // other stored value fall through to a prompt.
                if (authenticated != null && !string.IsNullOrEmpty(authenticated) && authenticated == "true")
                {
                    await Navigation.PushAsync(new CredentialPage());
                }
                else
                {
                    // Fingerprint availability decides between the biometric popup and the two
                    // password popups below.
                    var isAvailable = await CrossFingerprint.Current.IsAvailableAsync();

                    if (isAvailable)
                    {
                        var authenticationPage = new AuthenticationPopupPage(Bluetooth.Dralelin.Resources.AppResources.AuthenticateToConfigure);
                        // Show authentication popup
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(authenticationPage, true);

                        // The popup is pushed before Authenticate is awaited, so the user sees it
                        // while the result is pending. On success that popup is removed by
                        // reference before the credential page is pushed; on failure the topmost
                        // popup is popped instead.
                        if (await authenticationPage.Authenticate(false))
                        {
                            // Remember if previous authentification was correct or not
                            Xamarin.Essentials.Preferences.Set("Authentification", "true");
                            // Remove securit popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(authenticationPage, true);
                            await Navigation.PushAsync(new CredentialPage());
                        }
                        else
                        {
                            // Remember if previous authentification was correct or not
                            Xamarin.Essentials.Preferences.Remove("Authentification");
                            // Close security popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                        }
                    }
                    else
                    {
                        string password = null;
                        try
                        {
                            // The stored password is read synchronously through Result. Any
                            // exception is logged and treated as "no password", which leads to the
                            // ChangePasswordPopupPage branch.
                            password = SecureStorage.GetAsync("DralelinBlePassword").Result;
                        }
                        catch (Exception ex)
                        {
                            password = null;

                            DralelinBle.Instance.TimeStampDebug("mCredentialImageButton_Clicked: " + ex.Message);
                        }

                        // With no stored password, ChangePasswordPopupPage(true) is shown;
                        // otherwise PasswordPopupPage is shown. Both use the same success and
                        // failure handling as the fingerprint branch.
                        if (string.IsNullOrEmpty(password))
                        {
                            var passwordPage = new ChangePasswordPopupPage(true);
                            // Show authentication popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(passwordPage, true);

                            if (await passwordPage.Authenticate())
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Set("Authentification", "true");
                                // Remove securit popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(passwordPage, true);
                                await Navigation.PushAsync(new CredentialPage());
                            }
                            else
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Remove("Authentification");
                                // Close security popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            }
                        }
                        else
                        {
                            var passwordPage = new PasswordPopupPage();
                            // Show authentication popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(passwordPage, true);

                            if (await passwordPage.Authenticate())
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Set("Authentification", "true");
                                // Remove securit popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(passwordPage, true);
                                await Navigation.PushAsync(new CredentialPage());
                            }
                            else
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Remove("Authentification");
                                // Close security popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            }
                        }
                    }
                }
            }
        }

        private async void mEventImageButton_Clicked(object sender, EventArgs e)
        {
            // The button's CommandParameter must be a SiteViewModel; any other value makes this
            // cast throw. The event page gets the GetMasterModuleSN value of that site's item.
            var viewModel = (SiteViewModel)((ImageButton)sender).CommandParameter;

            await Navigation.PushAsync(new EventPage(viewModel.BaseItem.SiteItem.GetMasterModuleSN()));
        }

        private void MainPage_OnRefreshHandler(object sender, EventArgs e)
        {
            // Listening is stopped, and the reader ID and IsListening are cleared, only when NFC
            // is ready. Instance_OnDeviceAdvertisedHandler starts listening only while IsListening
            // is false, so this lets the next strong advertisement start it again.
            if(DralelinNFC.Instance.IsNFCReady)
            {
                DralelinNFC.Instance.StopListening();

                DralelinNFC.Instance.ListeningOnReaderID = null;
                DralelinNFC.Instance.IsListening = false;
            }
        }

        protected override async void OnAppearing()
        {
            // The reader list is reloaded before base.OnAppearing when the database is ready. This
            // means the advertisement handler subscribed below searches a current list.
            if (DralelinBle.Instance.IsDatabaseReady())
            {
                await App.Database.UpdateList(true);
            }

            base.OnAppearing();

            // Each time the page shows, WaitingForCredential is reset and the NFC dialog is given
            // the unlock message.
            DralelinNFC.Instance.WaitingForCredential = false;
            DralelinNFC.Instance.UpdateMessages(AppResources.NFCDialogAlertMessageToUnlockDoor);

            // BLE work resumes before the page subscribes to its events. Each += here has a
            // matching -= in OnDisappearing, so showing the page again does not add a second copy
            // of any handler.
            DralelinBle.Instance.Resume();

            DralelinBle.Instance.OnDeviceAdvertisedHandler                            += Instance_OnDeviceAdvertisedHandler;
            DralelinBle.Instance.OnSpeechIsListeningHandler                           += Instance_OnSpeechIsListeningHandler;
            DralelinBle.Instance.OnSpeechEnabledHandler                               += Instance_OnSpeechEnabledHandler;

            DralelinBle.Instance.OnSpeechTextHandler                                  += Instance_OnSpeechTextHandler;

            (this.BindingContext as MainPageViewModel).OnRefreshHandler             += MainPage_OnRefreshHandler;

            // Restart speech recognition timer to ensure the speech text is not over with "old" texts
            DralelinBle.Instance.RestartSpeechRecognitionTimer();

            // The registration check runs only outside simulation and is repeated on every
            // appearance.
            if (!App.Simulation)
            {
                CheckIfRegistered();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Removes exactly the handlers added in OnAppearing. If one were left, the singleton
            // would keep calling into this page after it is hidden.
            DralelinBle.Instance.OnDeviceAdvertisedHandler                        -= Instance_OnDeviceAdvertisedHandler;
            DralelinBle.Instance.OnSpeechIsListeningHandler                       -= Instance_OnSpeechIsListeningHandler;
            DralelinBle.Instance.OnSpeechEnabledHandler                           -= Instance_OnSpeechEnabledHandler;

            (this.BindingContext as MainPageViewModel).OnRefreshHandler         -= MainPage_OnRefreshHandler;

            DralelinBle.Instance.OnSpeechTextHandler                              -= Instance_OnSpeechTextHandler;
        }

        private async void OnAutomaticOpenDoorTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // 95 is the same fixed level used in Instance_OnDeviceAdvertisedHandler. A reading at
            // or above it passes even when the reader's own minimum is higher.
            int automaticTriggerMinimumRssi = 95;

            // The timer is stopped first, so each Start gives at most one unlock attempt.
            mAutomaticOpenDoorTimer.Stop();

            if (mOpenDoorBluetoothDeviceViewModel != null)
            {
                // The signal is checked again when the timer fires, using the stored view model.
                // Example with MinimumRssiQuality 80: RssiQuality 85 passes and 70 fails. With a
                // minimum of 100, a reading of 96 still passes through the fixed level.
                if(mOpenDoorBluetoothDeviceViewModel.RssiQuality >= mOpenDoorBluetoothDeviceViewModel.MinimumRssiQuality ||
                    mOpenDoorBluetoothDeviceViewModel.RssiQuality >= automaticTriggerMinimumRssi)
                {
                    // OpenDoor only runs while DralelinBle reports unlocking available, so a timer
                    // that fires during another unlock does nothing.
                    if (DralelinBle.Instance.IsUnlockingDoorAvailable)
                    {
                        // Passes true together with mBypassAutomaticUnlockingTrigger, which the
                        // advertisement handler set to false when it started the timer.
                        await DralelinBle.Instance.OpenDoor(mOpenDoorBluetoothDeviceViewModel, true, mBypassAutomaticUnlockingTrigger);
                    }
                }
            }
        }

        private async void OnUserCodeOpenDoorTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped so it fires once. The door is then opened through this page's
            // OpenDoor for the device in mOpenDoorBluetoothDeviceViewModel, and only while
            // unlocking is available.
            mUserCodeOpenDoorTimer.Stop();

            if (DralelinBle.Instance.IsUnlockingDoorAvailable)
            {
                await OpenDoor(mOpenDoorBluetoothDeviceViewModel, false, false);
            }
        }

        private async Task<string> GetUserCode()
        {
            // The code page is pushed, then UserCodeEntered is awaited, so the caller gets the
            // entered string only when that task completes.
            var userCodePage = new UserCodePage();
            await Navigation.PushAsync(userCodePage);

            return await userCodePage.UserCodeEntered();
        }

        // An advertising package have been received
        private async void Instance_OnDeviceAdvertisedHandler(BluetoothDeviceViewModel aVM)
        {
            // The whole body is guarded. Any exception is logged, the reader ID is cleared and NFC
            // listening is stopped, so a failed advertisement does not leave listening tied to a
            // reader.
            try
            {
                //If we are coming from the registration page
                if (App.Database.ReaderItemList == null)
                {
                    // If the list is still null because the database is not ready, the lookup
                    // below throws and the catch handles it.
                    if (DralelinBle.Instance.IsDatabaseReady())
                    {
                        await App.Database.UpdateList(true);
                    }
                }

                // The reader is first matched by comparing its DeviceID, as a string, to the
                // advertised DeviceId.
                ReaderItem readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.DeviceID.ToString() == aVM.DeviceId);

                // An unknown device that carries a reader SN triggers a reload. It is then matched
                // element by element on GetReaderSN, so a reader listed under a different device
                // ID is still found.
                if (readerItem == null && aVM.ReaderSN != null)
                {
                    if (DralelinBle.Instance.IsDatabaseReady())
                    {
                        await App.Database.UpdateList(true);
                    }

                    readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(aVM.GetReaderSN()));
                }

                if (readerItem != null)
                {
                    int automaticTriggerMinimumRssi = 95;

                    // NFC trigger with RSSI minimum
                    if (readerItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.NFC && DralelinNFC.Instance.IsNFCReady)
                    {
                        // Is the screen unlocked and does the user press the button manually to start listening
                        if (!DralelinNFC.Instance.UserStartListening)
                        {
                            // Listening starts above NFCMinimumRssiQuality but stops only below
                            // that value minus 10. Example with a minimum of 60: 61 starts
                            // listening, 55 changes nothing, and 49 stops it. None of this runs
                            // once the scan button has set UserStartListening.
                            if (aVM.RssiQuality > aVM.NFCMinimumRssiQuality)
                            {
                                if (!DralelinNFC.Instance.IsListening)
                                {
                                    // The reader ID is stored before StartListening, so the stop
                                    // check below has something to compare against.
                                    DralelinNFC.Instance.ListeningOnReaderID = aVM.GetReaderSN();

                                    await DralelinNFC.Instance.StartListening();
                                }
                            }
                            else if (aVM.RssiQuality < (aVM.NFCMinimumRssiQuality - 10) && DralelinNFC.Instance.IsListening)
                            {
                                // Only the reader that started the listening stops it
                                if (DralelinNFC.Instance.ListeningOnReaderID?.SequenceEqual(aVM.GetReaderSN()) == true)
                                {
                                    DralelinNFC.Instance.StopListening();
                                }
                            }
                        }
                    }
                    // UHF Automatic
                    else if (readerItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Automatic && readerItem.Pinned)
                    {
                        // Only pinned readers with the Automatic trigger get here. At 95 or above
                        // the timer starts at once, after the device and a cleared bypass flag are
                        // stored, because the timer handler reads both.
                        if (aVM.RssiQuality >= automaticTriggerMinimumRssi)
                        {
                            mOpenDoorBluetoothDeviceViewModel = aVM;
                            mBypassAutomaticUnlockingTrigger = false;
                            mAutomaticOpenDoorTimer.Start();
                        }
                        else if (aVM.RssiQuality >= aVM.MinimumRssiQuality)
                        {
                            BluetoothDeviceViewModel availableViewModel = DralelinBle.Instance.AvailableForOpeningDoor(DoorUnlockingTriggerType.Automatic);

                            // Below 95 the reader must be the one DralelinBle picks for automatic
                            // opening and must not share its door with another reader; otherwise
                            // two readers on one door could both arm the timer.
                            if (availableViewModel != null && availableViewModel.DeviceId == aVM.DeviceId &&
                                !DralelinBle.Instance.IsTwoReadersAssignedToSameDoor(aVM.BaseItem.Device))
                            {
                                mOpenDoorBluetoothDeviceViewModel = aVM;
                                mBypassAutomaticUnlockingTrigger = false;
                                mAutomaticOpenDoorTimer.Start();
                            }
                        }
                        else
                        {
                            // Below the reader's own minimum, IsOnceUnlockAutomatically is reset
                            // on the view model.
                            aVM.IsOnceUnlockAutomatically = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message is logged before NFC state is cleared.
                DralelinBle.Instance.TimeStampDebug("Instance_OnDeviceAdvertisedHandler - EXCEPTION " + ex.Message);

                DralelinNFC.Instance.ListeningOnReaderID = null;
                DralelinNFC.Instance.StopListening();
            }
        }

        private async void mNoReaderInfoImageButton_Clicked(object sender, EventArgs e)
        {
            // Opens the information page shown when no reader is found.
            await Navigation.PushAsync(new BluetoothInformationPage());
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            bool isLandscape = false;
            if(width > height)
            {
                isLandscape = true;
            }
            else
            {
                isLandscape = true;
            }

            // The base allocation runs first, and the doors are then reordered for the new width
            // and height.
            base.OnSizeAllocated(width, height);

            if (isLandscape)
            {
                ReorderDoors();
            }
        }

        private async void CheckIfRegistered()
        {
            // On Android a pending registration code takes priority. The flag is cleared before
            // the push, so the page appears only once even though this runs on every OnAppearing.
            if (Device.RuntimePlatform == Device.Android && App.DoShowAddUserRegistrationPage)
            {
                App.DoShowAddUserRegistrationPage = false;

                await Navigation.PushAsync(new AddUserRegistrationPage(App.SiteRegistrationCode));
            }
            else if(App.Database.IsAtLeastOneSiteRegisteredOrIsPendingRegistration() == false)
            {
                // This is reached only when no site is registered or pending. The bypass flag, a
                // pending registration or a stored "true" preference open registration directly;
                // otherwise the user must authenticate first.
                string authenticated = Xamarin.Essentials.Preferences.Get("Authentification", "");
                if(App.BypassAuthentication ||
                    App.DoShowAddUserRegistrationPage ||
                    (authenticated != null && !string.IsNullOrEmpty(authenticated) && authenticated == "true"))
                {
                    //Is there a special user registration site to add
                    if (App.DoShowAddUserRegistrationPage)
                    {
                        // Clearing the flag stops the same registration page from being pushed
                        // again the next time the main page appears.
                        App.DoShowAddUserRegistrationPage = false;

                        await Navigation.PushAsync(new AddUserRegistrationPage(App.SiteRegistrationCode));
                    }
                    else
                    {
                        await Navigation.PushAsync(new RegistrationTypePage());
                    }
                }
                else
                {
                    // Same fingerprint-or-password flow as mCredentialImageButton_Clicked, but
                    // success leads to RegistrationTypePage.
                    var isAvailable = await CrossFingerprint.Current.IsAvailableAsync();

                    if (isAvailable)
                    {
                        var authenticationPage = new AuthenticationPopupPage(Bluetooth.Dralelin.Resources.AppResources.AuthenticateToConfigure);
                                // Show authentication popup
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(authenticationPage, true);

                        if (await authenticationPage.Authenticate(false))
                        {
                            // Remember if previous authentification was correct or not
                            Xamarin.Essentials.Preferences.Set("Authentification", "true");
                            // Remove security popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(authenticationPage, true);
                            await Navigation.PushAsync(new RegistrationTypePage());
                        }
                        else
                        {
                            // Remember if previous authentification was correct or not
                            Xamarin.Essentials.Preferences.Remove("Authentification");
                            // Close security popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                        }
                    }
                    else
                    {
                        string password = null;
                        try
                        {
                            // Same synchronous password read. An exception is logged under this
                            // method's tag and leads to the ChangePasswordPopupPage branch.
                            password = SecureStorage.GetAsync("DralelinBlePassword").Result;
                        }
                        catch (Exception ex)
                        {
                            password = null;

                            DralelinBle.Instance.TimeStampDebug("CheckIfRegistrered: " + ex.Message);
                        }

                        // With no stored password, ChangePasswordPopupPage(true) is shown;
                        // otherwise PasswordPopupPage is shown. Both store or remove the
                        // preference as above.
                        if (string.IsNullOrEmpty(password))
                        {
                            var passwordPage = new ChangePasswordPopupPage(true);
                            // Show authentication popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(passwordPage, true);

                            if (await passwordPage.Authenticate())
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Set("Authentification", "true");
                                // Remove securit popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(passwordPage, true);
                                await Navigation.PushAsync(new RegistrationTypePage());
                            }
                            else
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Remove("Authentification");
                                // Close security popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            }
                        }
                        else
                        {
                            var passwordPage = new PasswordPopupPage();
                            // Show authentication popup
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(passwordPage, true);

                            if (await passwordPage.Authenticate())
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Set("Authentification", "true");
                                // Remove securit popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(passwordPage, true);
                                await Navigation.PushAsync(new RegistrationTypePage());
                            }
                            else
                            {
                                // Remember if previous authentification was correct or not
                                Xamarin.Essentials.Preferences.Remove("Authentification");
                                // Close security popup
                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            }
                        }
                    }
                }
            }
        }

        private async void mScanButtonTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (DralelinNFC.Instance.IsNFCReady)
            {
                // Setting UserStartListening makes Instance_OnDeviceAdvertisedHandler leave NFC
                // start and stop alone, so signal strength no longer ends a scan the user started.
                DralelinNFC.Instance.UserStartListening = true;
                DralelinNFC.Instance.IsListening = false;

                await DralelinNFC.Instance.StartListening();
            }
        }

        private async void DisplayError(string aErrorMessage)
        {
            try
            {
                // This method is async void, so an exception from pushing the error page is logged
                // here rather than escaping the handler.
                await Navigation.PushAsync(new AuthenticationErrorPage(aErrorMessage));
            }
            catch (Exception e)
            {
                DralelinBle.Instance.TimeStampDebug("DisplayError exception: " + e.Message);
            }
        }

        private void Instance_OnCredentialErrorHandler(string aErrorMessage)
        {
            //Pop up message
            DisplayError(aErrorMessage);
        }

        private async void mRegistrationCodeImageButton_Clicked(object sender, EventArgs e)
        {
            // Same target as TapGestureRecognizer_Tapped; one is for the button and one is for the
            // tap gesture.
            await Navigation.PushAsync(new RegistrationCodePage());
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RegistrationCodePage());
        }

        private void Instance_OnSpeechIsListeningHandler(bool aIsListening)
        {
            (this.BindingContext as MainPageViewModel).MicrophoneIsOnline = aIsListening;
        }

        private void Instance_OnSpeechEnabledHandler(bool aEnabled)
        {
            (this.BindingContext as MainPageViewModel).MicrophoneIsVisible = aEnabled;

            // Disabling speech also clears the displayed text, but mSpeechText keeps its content
            // until an empty text event arrives.
            if (!aEnabled)
            {
                (this.BindingContext as MainPageViewModel).SpeechText = null;
            }
        }

        private void OnCleanSpeechTextTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped first, so one Start gives one cleanup.
            mCleanSpeechTextTimer.Stop();

            if(!string.IsNullOrEmpty(mSpeechTextToClean))
            {
                // Removes the first occurrence of the snapshot and keeps anything appended after
                // it. Example: snapshot "open the" and current text "open the door" give " door".
                int index = mSpeechText.IndexOf(mSpeechTextToClean);
                if (index >= 0)
                {
                    mSpeechText = mSpeechText.Remove(index, mSpeechTextToClean.Length);

                    (this.BindingContext as MainPageViewModel).SpeechText = mSpeechText;
                }
            }
        }

        private void OnSpeechTextVisibilityTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            (this.BindingContext as MainPageViewModel).SpeechTextIsVisible = false;
        }

        private async void Instance_OnSpeechTextHandler(string aText)
        {
            // An empty or null event clears the shown text and the accumulated mSpeechText.
            if(string.IsNullOrEmpty(aText))
            {
                (this.BindingContext as MainPageViewModel).SpeechTextIsVisible = false;
                (this.BindingContext as MainPageViewModel).SpeechText = null;
                mSpeechText = null;
            }
            else
            {
                // Stop followed by Start restarts the countdown from this fragment.
                mSpeechTextTimer.Stop();
                mSpeechTextTimer.Start();

                // Fragments are appended, so a command split across events is still found.
                // Example: "open" followed by " door" gives "open door".
                mSpeechText += aText;

                (this.BindingContext as MainPageViewModel).SpeechTextIsVisible = true;
                (this.BindingContext as MainPageViewModel).SpeechText = mSpeechText;

                if (!string.IsNullOrEmpty(mSpeechText))
                {
                    // Commands are tested in list order. The first one contained in the text
                    // unlocks the door when unlocking is available, and the loop then stops, so at
                    // most one command is handled per event.
                    List<string>    doorCmdList = DralelinBle.Instance.DoorCommandList;

                    //Strip off no needed text.
                    foreach (var doorCmdText in doorCmdList)
                    {
                        if (mSpeechText.Contains(doorCmdText) && DralelinBle.Instance.IsUnlockingDoorAvailable)
                        {
                            await DralelinBle.Instance.OpenDoorOnVoiceCommand();

                            // Waits 500 ms after the voice unlock before the command text is
                            // removed.
                            await Task.Delay(500);

                            // Clean text after the door command and stop
                            int index = mSpeechText?.IndexOf(doorCmdText) ?? -1;
                            // The text may have changed during the awaits (the door's opening
                            // clears it), so the command is searched for again and the removal is
                            // skipped when it is gone.
                            if (index < 0)
                            {
                                break;
                            }

                            mSpeechText = mSpeechText.Remove(index, doorCmdText.Length);

                            (this.BindingContext as MainPageViewModel).SpeechText = mSpeechText;

                            break;
                        }
                    }
                }

                // remove speech text later with a timer
                mSpeechTextToClean = mSpeechText;

                // The snapshot is taken after any command text is removed. When the cleanup timer
                // fires, it removes only this snapshot, so text that arrives in between stays.
                mCleanSpeechTextTimer.Start();
            }
        }

        public async void OpenBrowser(Uri uri)
        {
            // External launch mode opens the page in the system browser rather than inside the
            // app.
            await Xamarin.Essentials.Browser.OpenAsync(uri, BrowserLaunchMode.External);
        }

        private void mScanButtonHelp_Clicked(object sender, EventArgs e)
        {
            // The help address is parsed with TryCreate; if parsing fails, nothing opens.
            if (Uri.TryCreate("https://www.vendor.example/mobile-pass/", UriKind.RelativeOrAbsolute, out Uri uri))
            {
                OpenBrowser(uri);
            }
        }

        private void mOpenLocationSettingButton_Clicked(object sender, EventArgs e)
        {
            // The IAppSettingsHelper implementation registered with DependencyService opens the
            // location settings for this platform.
            DependencyService.Get<IAppSettingsHelper>().OpenLocationSettings();
        }

        private async void mLocationDisabledImageButton_Clicked(object sender, EventArgs e)
        {
            // Explains the location service using resource strings; the await returns when the
            // user dismisses the alert.
            await mUserDialogs.AlertAsync(AppResources.LocationServiceInformation, AppResources.LocationService, AppResources.OK);
        }
    }
}
