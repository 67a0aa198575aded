/*
 * Settings page for one door reader, built on the XAML controls. A reader serial picks the reader
 * record in App.Database, and that record's module serial and object ID pick the matching door.
 * Radio buttons choose the unlocking trigger, and the slider sets the minimum signal quality; both
 * write the change into the shared reader record, save it without waiting and push it to
 * DralelinBle's site list. Live advertisements light the ten signal bars only while the page is
 * showing. Each trigger's enabled flag comes from device abilities, speech permission and whether
 * the door has readers on both sides.
 */
using Acr.UserDialogs;
using Bluetooth.Dralelin.CustomContols;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Bluetooth.Dralelin.ViewModels;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
    public partial class DoorPage : ContentPage
    {
        /// <summary>
        /// Door whose module serial and object ID match the reader's. It stays null when none
        /// matches, and then the title falls back to the generic door text and advertisements never
        /// update the bars.
        /// </summary>
        private DoorItem mDoorItem = null;
        /// <summary>
        /// Reader record taken from App.Database.ReaderItemList. Handlers change this object in
        /// place before saving it, so while it is null every handler and update on the page does
        /// nothing.
        /// </summary>
        private ReaderItem mReaderItem = null;
        private readonly IUserDialogs mUserDialogs = null;
        /// <summary>
        /// Flags start true. Init clears NFC and biometric ones from device state, and UpdateDoor
        /// clears automatic and voice ones for doors with readers on both sides.
        /// </summary>
        private bool NFCUnlockingTriggerIsEnabled { get; set; } = true;
        private bool AutomaticUnlockingTriggerIsEnabled { get; set; } = true;
        private bool BiometricUnlockingTriggerIsEnabled { get; set; } = true;
        private bool VoiceUnlockingTriggerIsEnabled { get; set; } = true;

        /// <summary>
        /// Speech permission result, refreshed on every appearance. Write it through the property
        /// below so the voice icon is repainted.
        /// </summary>
        private bool mVoiceUnlockingTriggerIsAvailable = true;
        /// <summary>
        /// Four-byte array compared with each door side's reader serial in UpdateDoor.
        /// </summary>
        private byte[] EmptySN = new byte[4];
        private AuthenticationType mBiometricAuthenticationType;

        /// <summary>
        /// Device biometric type read in Init. It picks face or fingerprint icons and is copied
        /// into the reader record whenever the trigger changes.
        /// </summary>
        private AuthenticationType BiometricAuthenticationType
        {
            get
            {
                return mBiometricAuthenticationType;
            }

            set
            {
                mBiometricAuthenticationType = value;
            }
        }
        /// <summary>
        /// InitializeComponent must run first because Init and every later step use the named XAML
        /// controls.
        /// </summary>
        public DoorPage() : base()
        {
            InitializeComponent();
            mUserDialogs = UserDialogs.Instance;
            Init();
        }
        /// <summary>
        /// Chaining to the parameterless constructor makes Init run before the reader is loaded. If
        /// no stored reader has this serial, the page keeps its defaults and stays inert.
        /// </summary>
        public DoorPage(byte[] aReaderSN) : this()
        {
            UpdateDoor(aReaderSN);
        }
        /// <summary>
        /// The setter repaints only the voice trigger, in one of three states: blue when voice is
        /// usable and is the reader's current trigger, black when usable but not selected, light
        /// gray when disabled or permission is missing.
        /// </summary>
        private bool VoiceUnlockingTriggerIsAvailable
        {
            get
            {
                return mVoiceUnlockingTriggerIsAvailable;
            }

            set
            {
                mVoiceUnlockingTriggerIsAvailable = value;
                if (VoiceUnlockingTriggerIsEnabled && VoiceUnlockingTriggerIsAvailable && mReaderItem != null && mReaderItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Voice)
                {
                    mVoiceImage.Source = ImageSource.FromFile("voice.png");
                    mVoiceLabel.TextColor = Color.FromHex("#2A80C7");
                    mOpenDoorVoiceLabel.TextColor = Color.FromHex("#2A80C7");
                }
                else if (VoiceUnlockingTriggerIsEnabled && VoiceUnlockingTriggerIsAvailable)
                {
                    mVoiceImage.Source = ImageSource.FromFile("voicebw.png");
                    mVoiceLabel.TextColor = Color.Black;
                    mOpenDoorVoiceLabel.TextColor = Color.Black;
                }
                else
                {
                    mVoiceImage.Source = ImageSource.FromFile("voicebw.png");
                    mVoiceLabel.TextColor = Color.LightGray;
                    mOpenDoorVoiceLabel.TextColor = Color.LightGray;
                }

            }
        }

        private void Init()
        {
            // NFC readiness and the biometric type are read once, when the page is built. A later
            // change on the device is not seen until a new page is made.
            NFCUnlockingTriggerIsEnabled = DralelinNFC.Instance.IsNFCReady;
            BiometricAuthenticationType = DralelinBle.Instance.BiometricAuthenticationType;
            if(BiometricAuthenticationType == AuthenticationType.None)
            {
                BiometricUnlockingTriggerIsEnabled = false;
            }

            UncheckUnlockTriggerImages();
            UpdateUnlockTriggerEnabledState();
        }

        /// <summary>
        /// Puts a red border on the bar whose range holds the reader's minimum quality and clears
        /// the border on the others. Ranges include the lower bound and exclude the upper one,
        /// except the top bar, which also takes 100. So a minimum of 50 borders the 50–60 bar, not
        /// the 40–50 one.
        /// </summary>
        private void UpdateRssiBorderColor(ReaderItem aReaderItem, Button aButton, int aMinQuality, int aMaxQuality)
        {
            if(aReaderItem != null)
            {
                const double BORDER_WIDTH = 3;

                if (aMaxQuality == 100)
                {
                    if (aReaderItem.MinimumRssiQuality >= aMinQuality && aReaderItem.MinimumRssiQuality <= aMaxQuality)
                    {
                        aButton.BorderWidth = BORDER_WIDTH;
                        aButton.BorderColor = Color.Red;
                    }
                    else
                    {
                        aButton.BorderWidth = 0;
                    }
                }
                else
                {
                    if (aReaderItem.MinimumRssiQuality >= aMinQuality && aReaderItem.MinimumRssiQuality < aMaxQuality)
                    {
                        aButton.BorderWidth = BORDER_WIDTH;
                        aButton.BorderColor = Color.Red;
                    }
                    else
                    {
                        aButton.BorderWidth = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Ten buckets of width 10 cover 0 to 100, so for any minimum in that range exactly one bar
        /// gets a border. A value outside it leaves every bar without one.
        /// </summary>
        private void UpdateReaderMinimumRssiQuality(ReaderItem aReaderItem)
        {
            if(aReaderItem != null)
            {
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_10,   0,  10);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_20,   10, 20);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_30,   20, 30);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_40,   30, 40);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_50,   40, 50);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_60,   50, 60);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_70,   60, 70);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_80,   70, 80);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_90,   80, 90);
                UpdateRssiBorderColor(aReaderItem, this.RSSIBarColor_100,  90, 100);
            }
        }

        private void UpdateDoor(byte[] aReaderSN)
        {
            // Serials are byte arrays, so matching uses SequenceEqual for element-by-element
            // comparison rather than reference equality.
            mReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(aReaderSN));
            
            if (mReaderItem != null)
            {
                mPairingEnabledCheckBox.IsChecked = mReaderItem.PairingEnabled;
                // The pairing option is made visible only on Android and stays as laid out in XAML
                // elsewhere.
                if (Device.RuntimePlatform == Device.Android)
                {
                    mPairingStackLayout.IsVisible = true;
                }

                UpdateReaderMinimumRssiQuality(mReaderItem);
                // Setting the slider raises RSSISlider_ValueChanged. That handler reloads the
                // reader and finds the same minimum, so nothing is saved.
                RSSISlider.Value = mReaderItem.MinimumRssiQuality;

                // A door matches only when both the module serial and the object ID match the
                // reader's.
                mDoorItem = App.Database.DoorItemList.FirstOrDefault(i => i.GetModuleSN().SequenceEqual(mReaderItem.GetModuleSN()) && i.ObjectID == mReaderItem.ObjectID);
                if (mDoorItem != null)
                {
                    mDoorTitleLabel.Text = mDoorItem.Name;
                    // When both side serials differ from EmptySN, this door has a reader on each
                    // side, and automatic and voice triggers are turned off for it.
                    if (!mDoorItem.GetReaderSNSideA().SequenceEqual(EmptySN) &&
                        !mDoorItem.GetReaderSNSideB().SequenceEqual(EmptySN))
                    {
                        AutomaticUnlockingTriggerIsEnabled = false;
                        VoiceUnlockingTriggerIsEnabled = false;
                    }
                }
                else
                {
                    mDoorTitleLabel.Text = AppResources.Door;
                }
                
                mPartitionTitleLabel.IsVisible = mReaderItem.PartitionNameIsVisible;
                mPartitionTitleLabel.Text = mReaderItem.PartitionName;  

                // Checking a radio button raises RadioButton_CheckedChanged. For a known stored
                // type, the type it writes back equals the old one, so nothing is saved. An
                // unrecognised stored value falls to Touch, and that handler then stores Touch as
                // a change.
                switch ((DoorUnlockingTriggerType)mReaderItem.UnlockingTriggerType)
                {
                    case DoorUnlockingTriggerType.Touch:
                        mTouchRadioButton.IsChecked = true;
                        break;
                    case DoorUnlockingTriggerType.NFC:
                        mNFCRadioButton.IsChecked = true;
                        break;
                    case DoorUnlockingTriggerType.Automatic:
                        mAutomaticRadioButton.IsChecked = true;
                        break;
                    case DoorUnlockingTriggerType.Biometric:
                        mBiometricRadioButton.IsChecked = true;
                        break;
                    case DoorUnlockingTriggerType.Voice:
                        mVoiceRadioButton.IsChecked = true;
                        break;
                    default:
                        mTouchRadioButton.IsChecked = true;
                        break;
                }
            }

            UpdateUnlockTriggerEnabledState();
        }
        /// <summary>
        /// Shared handler for all five trigger radio buttons. The sender decides the new trigger
        /// type, which is written into the reader record before the icon for that trigger is
        /// coloured: blue when its flag allows it, light gray when not.
        /// </summary>
        private void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (mReaderItem != null)
            {
                // Kept so that saving, list update and logging happen only when the type really
                // changes, not when UpdateDoor merely re-checks the stored choice.
                int oldUnlockingTriggerType = mReaderItem.UnlockingTriggerType;

                UncheckUnlockTriggerImages();

                if (sender == mTouchRadioButton)
                {
                    mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Touch;
                    mTouchImage.Source = ImageSource.FromFile("touch.png");
                    mTouchLabel.TextColor = Color.FromHex("#2A80C7");
                }
                else if (sender == mNFCRadioButton)
                {
                    mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.NFC;
                    if (NFCUnlockingTriggerIsEnabled)
                    {
                        mNFCImage.Source = ImageSource.FromFile("nfcscan.png");
                        mNFCLabel.TextColor = Color.FromHex("#2A80C7");
                    }
                    else
                    {
                        mNFCImage.Source = ImageSource.FromFile("nfcscanbw.png");
                        mNFCLabel.TextColor = Color.LightGray;
                    }
                }
                else if (sender == mAutomaticRadioButton)
                {
                    mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Automatic;
                    if (AutomaticUnlockingTriggerIsEnabled)
                    {
                        mAutomaticImage.Source = ImageSource.FromFile("auto.png");
                        mAutomaticLabel.TextColor = Color.FromHex("#2A80C7");
                    }
                    else
                    {
                        mAutomaticImage.Source = ImageSource.FromFile("autobw.png");
                        mAutomaticLabel.TextColor = Color.LightGray;
                    }
                }
                else if (sender == mBiometricRadioButton)
                {
                    mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Biometric;

                    if (BiometricUnlockingTriggerIsEnabled)
                    {
                        // Any type other than Face, including None, uses the fingerprint icon.
                        if (BiometricAuthenticationType == AuthenticationType.Face)
                        {
                            mBiometricImage.Source = ImageSource.FromFile("facial.png");
                        }
                        else
                        {
                            mBiometricImage.Source = ImageSource.FromFile("fingerprint.png");
                        }
                        mBiometricLabel.TextColor = Color.FromHex("#2A80C7");
                    }
                    else
                    {
                        if (BiometricAuthenticationType == AuthenticationType.Face)
                        {
                            mBiometricImage.Source = ImageSource.FromFile("facialbw.png");
                        }
                        else
                        {
                            mBiometricImage.Source = ImageSource.FromFile("fingerprintbw.png");
                        }
                        mBiometricLabel.TextColor = Color.LightGray;
                    }
                }
                else if (sender == mVoiceRadioButton)
                {
                    mReaderItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Voice;

                    // Voice needs both the door-level flag and speech permission. This mirrors the
                    // selected branch of the VoiceUnlockingTriggerIsAvailable setter.
                    if (VoiceUnlockingTriggerIsEnabled && VoiceUnlockingTriggerIsAvailable)
                    {
                        mVoiceImage.Source = ImageSource.FromFile("voice.png");
                        mVoiceLabel.TextColor = Color.FromHex("#2A80C7");
                        mOpenDoorVoiceLabel.TextColor = Color.FromHex("#2A80C7");
                    }
                    else
                    {
                        mVoiceImage.Source = ImageSource.FromFile("voicebw.png");
                        mVoiceLabel.TextColor = Color.LightGray;
                        mOpenDoorVoiceLabel.TextColor = Color.LightGray;
                    }
                }

                UpdateUnlockTriggerEnabledState();

                if(oldUnlockingTriggerType != mReaderItem.UnlockingTriggerType)
                {
                    //When changing to automatic, check there is another reader in the same door 
                    //if otherwise, pin the reader

                    if (mReaderItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Automatic)
                    {
                       if(!IsTwoReadersAssignedToSameDoor())
                        {
                            mReaderItem.Pinned = true;
                        }
                    }

                    // The device's biometric type is stored with every trigger change, not only
                    // when Biometric is chosen.
                    mReaderItem.BiometricAuthenticationType = (int)BiometricAuthenticationType;
                    // The save is not awaited, so the handler returns at once. The in-memory
                    // record and the site list are updated even before the write finishes.
                    App.Database.SaveItemAsync(mReaderItem).SafeFireAndForget(false);
                    DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
                    if (mDoorItem != null)
                    {
                        global::Dralelin.Logging.CrossLoggingService.Current.Info("Door Unlocking Trigger changed::Door: {0}::From: {1}::To: {2}", mDoorItem.Name, StringHelper.GetUnlockingTriggerType(oldUnlockingTriggerType), StringHelper.GetUnlockingTriggerType(mReaderItem.UnlockingTriggerType));
                    }
                }
            }
        }

        /// <summary>
        /// Bar N (10 to 100) turns blue when the quality is at least N − 10 and light gray
        /// otherwise. So 35 lights bars 10 to 40 and greys 50 to 100. Any value of 0 or more lights
        /// the first bar, and a negative value greys all ten.
        /// </summary>
        private void UpdateRssi(int aRssiQuality)
        {
            const int VALUE_10 = 10;
            const int VALUE_20 = 20;
            const int VALUE_30 = 30;
            const int VALUE_40 = 40;
            const int VALUE_50 = 50;
            const int VALUE_60 = 60;
            const int VALUE_70 = 70;
            const int VALUE_80 = 80;
            const int VALUE_90 = 90;

            if (aRssiQuality >= 0)
            {
                RSSIBarColor_10.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_10.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_10)
            {
                RSSIBarColor_20.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_20.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_20)
            {
                RSSIBarColor_30.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_30.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_30)
            {
                RSSIBarColor_40.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_40.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_40)
            {
                RSSIBarColor_50.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_50.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_50)
            {
                RSSIBarColor_60.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_60.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_60)
            {
                RSSIBarColor_70.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_70.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_70)
            {
                RSSIBarColor_80.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_80.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_80)
            {
                RSSIBarColor_90.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_90.BackgroundColor = Color.LightGray;
            }
            if (aRssiQuality >= VALUE_90)
            {
                RSSIBarColor_100.BackgroundColor = Color.FromHex("#2A80C7");
            }
            else
            {
                RSSIBarColor_100.BackgroundColor = Color.LightGray;
            }
        }

        /// <summary>
        /// Ignores advertisements from readers not in the database and from readers on another
        /// module. Any known reader sharing the door's module updates the bars, so either side of a
        /// two-reader door can drive them.
        /// </summary>
        private void Instance_OnDeviceAdvertisedHandler(BluetoothDeviceViewModel aBluetoothDeviceViewModel)
        {
            // This lookup repeats on every advertisement, a linear scan of the stored reader list.
            ReaderItem readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(aBluetoothDeviceViewModel.GetReaderSN()));

            if (readerItem != null && mDoorItem != null && readerItem.GetModuleSN().SequenceEqual(mDoorItem.GetModuleSN()))
            {
                UpdateRssi(aBluetoothDeviceViewModel.RssiQuality);   
            }
        }

        /// <summary>
        /// Runs on every appearance, so granting speech permission elsewhere and coming back
        /// changes the voice trigger's state. Being async void, code after the await runs later,
        /// after the page has appeared.
        /// </summary>
        private async void ContentPage_Appearing(object sender, EventArgs e)
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Speech>();
            VoiceUnlockingTriggerIsAvailable = (status == PermissionStatus.Granted);
            UpdateUnlockTriggerEnabledState();
            // Subscribed on appearing and removed on disappearing, so this page only receives
            // advertisements while it is visible and does not stay attached to the shared
            // DralelinBle instance.
            DralelinBle.Instance.OnDeviceAdvertisedHandler += Instance_OnDeviceAdvertisedHandler;
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            DralelinBle.Instance.OnDeviceAdvertisedHandler -= Instance_OnDeviceAdvertisedHandler;
        }

        /// <summary>
        /// Looks the reader up again by serial so the page edits the record now held in the
        /// database list. If that serial is no longer there, mReaderItem becomes null and later
        /// handlers stop acting.
        /// </summary>
        private void UpdateReaderMinimumRssiQuality(int aMinimumRssiQuality)
        {
            if (mReaderItem != null)
            {
                mReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(mReaderItem.GetReaderSN()));
                if (mReaderItem != null)
                {
                    int oldMinimumRssiQuality = mReaderItem.MinimumRssiQuality;
                    // The new value is stored before the bars are redrawn, so the red border
                    // follows the new minimum.
                    mReaderItem.MinimumRssiQuality = aMinimumRssiQuality;
                    UpdateReaderMinimumRssiQuality(mReaderItem);
                    // Writing back the whole-number value makes the slider raise ValueChanged once
                    // more when it held a fraction. That second pass finds the value unchanged, so
                    // the slider snaps to integers without looping.
                    RSSISlider.Value = mReaderItem.MinimumRssiQuality;

                    // Unchanged values skip the save and the site-list update, which is what stops
                    // the repeat ValueChanged passes from writing again.
                    if (oldMinimumRssiQuality != mReaderItem.MinimumRssiQuality)
                    {

                        App.Database.SaveItemAsync(mReaderItem).SafeFireAndForget(false);
                        DralelinBle.Instance.SiteViewModelList.Update(mReaderItem);
                    }
                }
            }
        }

        private void RSSISlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Convert.ToInt32 rounds to the nearest integer and sends halves to the even
            // neighbour, so 42.5 becomes 42 and 43.5 becomes 44.
            int minimumRssiQuality = Convert.ToInt32(e.NewValue);
            double displayedMinimumRssiQuality = RSSISlider.Value;
            // Only the label is held at 10 or more. A slider value of 4 shows "10%" while 4 is
            // still what gets stored as the minimum.
            if(displayedMinimumRssiQuality < 10)
            {
                displayedMinimumRssiQuality = 10;
            }
            mSliderLabel.Text = string.Format("{0}%", displayedMinimumRssiQuality.ToString());
            UpdateReaderMinimumRssiQuality(minimumRssiQuality);
        }
    }
}
