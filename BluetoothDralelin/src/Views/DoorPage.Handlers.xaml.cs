/*
 * Handles the door page's user actions for a reader. It copies RSSI thresholds and unlocking
 * triggers to related readers, reverts a trigger when the page is left, and styles the trigger and
 * pairing controls. Most handlers first replace mReaderItem with the entry in
 * App.Database.ReaderItemList that has the same reader serial, so edits land on the stored
 * instance. Each change is saved with SaveItemAsync and then passed to
 * DralelinBle.Instance.SiteViewModelList.Update. mDoorItem is shared state:
 * IsTwoReadersAssignedToSameDoor sets it, and mApplyAll_Clicked applies triggers only when it is
 * non-null.
 */
using Acr.UserDialogs;
using Dralelin.Logging;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    public partial class DoorPage : ContentPage
    {
        /// <summary>
        /// Applies the current reader's RSSI thresholds and unlocking trigger to related readers
        /// after the user confirms.
        /// </summary>
        private async void mApplyAll_Clicked(object sender, EventArgs e)
        {
            // Short-circuit evaluation means a null reader skips the confirmation dialog entirely.
            if (mReaderItem != null && await mUserDialogs.ConfirmAsync(AppResources.ConfirmApplyMessage, AppResources.Confirm, AppResources.Yes, AppResources.No))
            {
                // If no list entry has this serial, the field becomes null and nothing is applied.
                mReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(mReaderItem.GetReaderSN()));

                if (mReaderItem != null)
                {
                    // Apply min rssi quality values to all readers on the same site as the current reader
                    var minimumRssiQuality = mReaderItem.MinimumRssiQuality;
                    var nfcMinimumRssiQuality = mReaderItem.NFCMinimumRssiQuality;

                    // The group is every reader sharing the current reader's master module serial,
                    // including the current reader itself, which gets its own values back and
                    // fails the change check below.
                    var readerList = App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(mReaderItem.GetMasterModuleSN())).ToList();
                    foreach (var reader in readerList)
                    {
                        var oldMinimumRssiQuality = reader.MinimumRssiQuality;
                        var oldNFCMinimumRssiQuality = reader.NFCMinimumRssiQuality;
                        reader.MinimumRssiQuality = minimumRssiQuality;
                        reader.NFCMinimumRssiQuality =nfcMinimumRssiQuality;
                        // Only readers whose thresholds actually change are saved and refreshed; a
                        // reader already holding both values causes no write.
                        if (oldMinimumRssiQuality != reader.MinimumRssiQuality || oldNFCMinimumRssiQuality != reader.NFCMinimumRssiQuality)
                        {
                            // The save is started but not awaited, so the loop continues before it
                            // completes.
                            App.Database.SaveItemAsync(reader).SafeFireAndForget(false);

                            DralelinBle.Instance.SiteViewModelList.Update(reader);
                        }
                    }

                    // Apply Unlocking Triggers to the readers on the same master module as the door
                    if (mDoorItem != null)
                    {
                        // This group is chosen by the door's master module serial rather than the
                        // reader's, so it can differ from readerList above.
                        var masterModuleReaderList = App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(mDoorItem.GetMasterModuleSN())).ToList();
                        foreach (var reader in masterModuleReaderList)
                        {
                            var oldUnlockingTriggerType = reader.UnlockingTriggerType;
                            reader.UnlockingTriggerType = mReaderItem.UnlockingTriggerType;
                            // The biometric type is written only along with a trigger change; a
                            // reader whose trigger already matches keeps its old biometric
                            // setting.
                            if (oldUnlockingTriggerType != reader.UnlockingTriggerType)
                            {
                                reader.BiometricAuthenticationType = (int)BiometricAuthenticationType;
                                App.Database.SaveItemAsync(reader).SafeFireAndForget(false);

                                DralelinBle.Instance.SiteViewModelList.Update(reader);

                                CrossLoggingService.Current.Info("Door Unlocking Trigger changed::Door: {0}::From: {1}::To: {2}",
                                    reader.Name, StringHelper.GetUnlockingTriggerType(oldUnlockingTriggerType), StringHelper.GetUnlockingTriggerType(reader.UnlockingTriggerType));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the door whose module serial and ObjectID match the current reader and caches it
        /// in mDoorItem. Returns true only when both side A and side B hold a serial other than
        /// EmptySN. Leaves mDoorItem untouched and returns false when mReaderItem is null.
        /// </summary>
        private bool IsTwoReadersAssignedToSameDoor()
        {
            if (mReaderItem != null)
            {
                mDoorItem = App.Database.DoorItemList.FirstOrDefault(i => i.GetModuleSN().SequenceEqual(mReaderItem.GetModuleSN()) && i.ObjectID == mReaderItem.ObjectID);
                if (mDoorItem != null && !mDoorItem.GetReaderSNSideA().SequenceEqual(EmptySN) && !mDoorItem.GetReaderSNSideB().SequenceEqual(EmptySN))
                    return true;
            }
            return false;
        }

        private async void Back_Clicked(object sender, EventArgs e)
        {
            if (mReaderItem != null)
            {
                // Return any changes made to Unlocking Trigger Type (PerSite => PerSite/IN or PerSite/OUT)
                if (IsTwoReadersAssignedToSameDoor())
                {
                    // Automatic and Voice are reset to Touch when two readers share the door;
                    // every other trigger is kept.
                    if (mReaderItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Automatic || mReaderItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Voice)
                    {
                        mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Touch;

                        // This save is awaited, unlike the others here, so the reverted trigger is
                        // stored before the page is popped.
                        await App.Database.SaveItemAsync(mReaderItem);

                        DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
                    }
                }
            }
            // The page is popped in every case, including when no reader is set.
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Refreshes mReaderItem from the database list, sets its NFC threshold, then passes it to
        /// UpdateReaderMinimumRssiQuality before any save.
        /// </summary>
        private void UpdateReaderNFCMinimumRssiQuality(int aNFCMinimumRssiQuality)
        {
            if (mReaderItem != null)
            {
                mReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(mReaderItem.GetReaderSN()));

                if (mReaderItem != null)
                {
                    // Update mReaderItem
                    var oldNFCMinimumRssiQuality = mReaderItem.NFCMinimumRssiQuality;
                    mReaderItem.NFCMinimumRssiQuality = aNFCMinimumRssiQuality;

                    // Apply NFC min. rssi quality for all readers on the same site
                    UpdateReaderMinimumRssiQuality(mReaderItem);

                    // The save and view update run only when the NFC value differs from the old
                    // one; the propagation call above runs either way.
                    if (oldNFCMinimumRssiQuality != mReaderItem.NFCMinimumRssiQuality)
                    {
                        App.Database.SaveItemAsync(mReaderItem).SafeFireAndForget(false);

                        DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
                    }
                }
            }
        }

        #region Event Handlers
        /// <summary>
        /// Tapping a trigger row checks that row's radio button, so the whole row acts as the tap
        /// target.
        /// </summary>
        private void mTapGestureRecognizer_UnlockingTrigger_Touch_Tapped(object sender, EventArgs e)
        {
            mTouchRadioButton.IsChecked = true;
        }

        private void mTapGestureRecognizer_UnlockingTrigger_NFC_Tapped(object sender, EventArgs e)
        {
            mNFCRadioButton.IsChecked = true;
        }

        private void mTapGestureRecognizer_UnlockingTrigger_Automatic_Tapped(object sender, EventArgs e)
        {
            mAutomaticRadioButton.IsChecked = true;
        }

        private void mTapGestureRecognizer_UnlockingTrigger_Biometric_Tapped(object sender, EventArgs e)
        {
            mBiometricRadioButton.IsChecked = true;
        }
        private void mTapGestureRecognizer_UnlockingTrigger_Voice_Tapped(object sender, EventArgs e)
        {
            mVoiceRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Resets every trigger to its black-and-white image and black label. The biometric icon
        /// follows BiometricAuthenticationType: face when it is Face, otherwise fingerprint.
        /// </summary>
        private void UncheckUnlockTriggerImages()
        {
            if (BiometricAuthenticationType == AuthenticationType.Face)
                mBiometricImage.Source = "facialbw.png";
            else
                mBiometricImage.Source = "fingerprintbw.png";
            mTouchImage.Source = "touchbw.png";
            mNFCImage.Source = "nfcscanbw.png";
            mAutomaticImage.Source = "autobw.png";
            mVoiceImage.Source = "voicebw.png";
            mBiometricLabel.TextColor = Color.Black;
            mTouchLabel.TextColor = Color.Black;
            mNFCLabel.TextColor = Color.Black;
            mAutomaticLabel.TextColor = Color.Black;
            mVoiceLabel.TextColor = Color.Black;
            mOpenDoorVoiceLabel.TextColor = Color.Black;
        }

        /// <summary>
        /// Greys out each trigger whose enabled flag is false and leaves enabled ones unchanged.
        /// Voice is also greyed when it is enabled but not available. Called after
        /// UncheckUnlockTriggerImages, its light gray replaces the black set there.
        /// </summary>
        private void UpdateUnlockTriggerEnabledState()
        {
            if (!BiometricUnlockingTriggerIsEnabled)
            {
                if (BiometricAuthenticationType == AuthenticationType.Face)
                    mBiometricImage.Source = "facialbw.png";
                else
                    mBiometricImage.Source = "fingerprintbw.png";
                mBiometricLabel.TextColor = Color.LightGray;
            }
            if (!NFCUnlockingTriggerIsEnabled)
            {
                mNFCImage.Source = "nfcscanbw.png";
                mNFCLabel.TextColor = Color.LightGray;
            }
            if (!AutomaticUnlockingTriggerIsEnabled)
            {
                mAutomaticImage.Source = "autobw.png";
                mAutomaticLabel.TextColor = Color.LightGray;
            }
            if (!VoiceUnlockingTriggerIsEnabled || !VoiceUnlockingTriggerIsAvailable)
            {
                mVoiceImage.Source = "voicebw.png";
                mVoiceLabel.TextColor = Color.LightGray;
                mOpenDoorVoiceLabel.TextColor = Color.LightGray;
            }
        }

        private void mPairingEnabledCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (mReaderItem != null)
            {
                mReaderItem.PairingEnabled = e.Value;
                // Any pairing change resets the retry count to zero.
                mReaderItem.PairingRetries = 0;

                App.Database.SaveItemAsync(mReaderItem).SafeFireAndForget(false);

                DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
            }
        }

        private void mTapGestureRecognizer_PairingEnabled_Tapped(object sender, EventArgs e)
        {
            if (mReaderItem != null)
            {
                // Flips the checkbox from a row tap, then stores the new state the same way the
                // checkbox handler does.
                mPairingEnabledCheckBox.IsChecked = !mPairingEnabledCheckBox.IsChecked;

                mReaderItem.PairingEnabled = mPairingEnabledCheckBox.IsChecked;
                mReaderItem.PairingRetries = 0;

                App.Database.SaveItemAsync(mReaderItem).SafeFireAndForget(false);

                DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
            }
        }
        #endregion
    }
}
