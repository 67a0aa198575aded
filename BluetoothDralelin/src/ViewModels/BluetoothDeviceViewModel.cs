/*
 * Turns one Bluetooth LE door reader into the values a list row binds to: name, id, RSSI text and
 * signal bars, estimated distance, connection state, door and partition names, images and colors.
 * Reader and door settings are found in App.Database lists by comparing 4-byte serial numbers. The
 * open-door flow runs through IsOpeningDoor, ReaderStatus and three button flags (activity,
 * unlock, fail). A true IsOpeningDoor shows the activity indicator and starts timers, incoming
 * reader statuses switch to the unlock or fail image, and the timers put everything back. The
 * button-flag setters call Refresh, which raises change notifications for the bound display
 * properties.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Bluetooth.Dralelin.Resources;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms;
using System.Timers;
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace Bluetooth.Dralelin.ViewModels {
    /// <summary>
    /// Every device-derived property checks BaseItem.Device for null and falls back to a
    /// placeholder text, zero or default color, so a row can be shown before a device is attached.
    /// </summary>
    public class BluetoothDeviceViewModel : BaseItemViewModel<BluetoothDevice> {

        #region Displayed Device Properties and Defaults for BLE

        #region Default Values

        /// <summary>
        /// Starts as unknown, which maps to no unlock or fail image.
        /// </summary>
        byte mReaderStatus = (byte)ReaderStatusEnum.READER_UNKNOWN_STATUS;

        /// <summary>
        /// The DoorName and PairingName getters also fall back to these resources when the field is
        /// later set to null or empty.
        /// </summary>
        string mDoorName = AppResources.Door;

        string mPairingName = AppResources.Pairing;

        /// <summary>
        /// Milliseconds that IsOpeningDoor keeps reporting true after an attempt starts: 3000 for a
        /// manual trigger, 5000 for an automatic one.
        /// </summary>
        double mWaitTime = 3000;

        bool mIsVisible = true;

        /// <summary>
        /// Init overwrites this default with the platform value from NFCQualityPerPlatform (95 on
        /// iOS, 70 elsewhere).
        /// </summary>
        public int NFCMinimumRssiQuality { get; set; } = 70;

        #endregion

        public string DisplayName {
            get {
                // The null-coalescing only replaces a null name, so a device name of "" with
                // ProductId "X" still gives "Unknown Device".
                if (string.IsNullOrEmpty(BaseItem.Device?.Name ?? ProductId)) {
                    return "Unknown Device";
                } else {
                    return (BaseItem.Device?.Name ?? ProductId).Trim();
                }
            }
        }

        public string DeviceId {
            get {
                if (BaseItem.Device != null) {
                    return BaseItem.Device.Id.ToString();
                } else {
                    // Without a device, the view model's own Id from the base item is used.
                    return Id.ToString();
                }
            }
        }

        public string RSSI {
            get {
                if (BaseItem.Device != null) {
                    // The raw RSSI number is shown unchanged, for example "-67 dbm".
                    return $"{BaseItem.Device.Rssi} dbm";
                } else {
                    return "? dbm";
                }
            }
        }

        public string State {
            get {
                if (BaseItem.Device != null) {
                    return GetDeviceState(BaseItem.Device.State);
                } else {
                    return "Unknow";
                }
            }
        }

        public string ProductId { get; set; }

        /// <summary>
        /// Only an array of exactly four bytes is passed through, as the same reference; null or
        /// any other length gives a new zeroed 4-byte array, so lookups and hex formatting always
        /// see four bytes.
        /// </summary>
        public byte[] GetMasterModuleSN() {
            if (MasterModuleSN != null && MasterModuleSN.Length == 4) {
                return MasterModuleSN;
            } else {
                return new byte[4];
            }
        }

        public byte[] GetModuleSN() {
            if (ModuleSN != null && ModuleSN.Length == 4) {
                return ModuleSN;
            } else {
                return new byte[4];
            }
        }

        public byte[] GetReaderSN() {
            if (ReaderSN != null && ReaderSN.Length == 4) {
                return ReaderSN;
            } else {
                return new byte[4];
            }
        }

        public string UserCode { get; set; }

        public bool WaitingForUserCode { get; set; }

        /// <summary>
        /// One-shot 1000 ms timer created in Init; both constructors call Init, so the
        /// WaitToShowStatus setter can rely on it existing.
        /// </summary>
        System.Timers.Timer mWaitToShowStatusTimer;

        bool mWaitToShowStatus;

        /// <summary>
        /// This property is set to true to suppress the change of the reader status in the next second.
        /// </summary>
        public bool WaitToShowStatus { 
            get => mWaitToShowStatus; 
            set {
                mWaitToShowStatus = value;
                // Stop then Start restarts the full second on every assignment, even an assignment
                // of false, so repeated sets keep extending the suppression.
                mWaitToShowStatusTimer.Stop();
                mWaitToShowStatusTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the flag is cleared off
        /// the UI thread.
        /// </summary>
        void OnWaitToShowStatusTimerElapsed(object sender, ElapsedEventArgs e) {
            mWaitToShowStatusTimer.Stop();
            mWaitToShowStatus = false;
        }

        /// <summary>
        /// Time of the last accepted status change; the setter uses it to throttle updates.
        /// </summary>
        DateTime? mReaderStatusStartTime;

        public byte ReaderStatus {
            get {
                return mReaderStatus;
            }
            set {
                // On the very first assignment the time is only recorded, and the check below then
                // sees about 0 ms elapsed, so that first value is dropped.
                if (!mReaderStatusStartTime.HasValue) {
                    mReaderStatusStartTime = DateTime.Now;
                }
                if (!WaitToShowStatus) {
                    // A value is kept only if more than 250 ms have passed since the last accepted
                    // one; dropped values leave the time unchanged. Example: accepted at 1000 ms,
                    // a set at 1100 ms is ignored, a set at 1300 ms is kept. The unknown status
                    // written by ResetOpeningDoorStatus and by the UnlockButtonIsVisible setter is
                    // throttled the same way.
                    if (mReaderStatusStartTime.HasValue && DateTime.Now.Subtract(mReaderStatusStartTime.Value).TotalMilliseconds > 250) {
                        mReaderStatusStartTime = DateTime.Now;
                        mReaderStatus = value;
                        switch (mReaderStatus) {
                            // UnlockButtonIsVisible = false may assign ReaderStatus again from its
                            // own setter, but that nested assignment comes within 250 ms of the
                            // time just stored and is ignored, so this denied status stays.
                            case (byte)ReaderStatusEnum.READER_ACCESS_DENIED: {
                                    UnlockButtonIsVisible = false;
                                    FailButtonIsVisible = true;
                                    break;
                                }
                            case (byte)ReaderStatusEnum.READER_ACCESS_GRANTED: {
                                    // The unlock image appears only while the 10 s accept window
                                    // opened by IsOpeningDoor is still running; a granted status
                                    // after it only hides the fail image.
                                    if (mAcceptStatusTime > 0) {
                                        UnlockButtonIsVisible = true;
                                    }
                                    FailButtonIsVisible = false;
                                    break;
                                }
                            case (byte)ReaderStatusEnum.READER_DOOR_LOCK: {
                                    UnlockButtonIsVisible = false;
                                    break;
                                }
                            // Door unlock and any unlisted byte hide both images, while unknown
                            // status and door lock hide only the unlock image and leave a shown
                            // fail image in place.
                            case (byte)ReaderStatusEnum.READER_DOOR_UNLOCK:
                            default: {
                                    UnlockButtonIsVisible = false;
                                    FailButtonIsVisible = false;
                                    break;
                                }
                            case (byte)ReaderStatusEnum.READER_UNKNOWN_STATUS: {
                                    UnlockButtonIsVisible = false;
                                    break;
                                }
                        }             
                    }
                }
            }
        }

        bool mAutomaticTrigger;

        /// <summary>
        /// Read by IsOpeningDoor to pick the 5000 ms wait; ResetOpeningDoorStatus and hiding the
        /// row clear it.
        /// </summary>
        public bool AutomaticTrigger {
            get {
                return mAutomaticTrigger;
            }
            set {
                mAutomaticTrigger = value;
            }
        }

        /// <summary>
        /// While true, IsOpeningDoor reports true regardless of timers; setting IsVisible to false
        /// clears it.
        /// </summary>
        public bool IsOnceUnlockAutomatically { get; set; }

        public string DoorName {
            get {
                if (string.IsNullOrEmpty(mDoorName)) return AppResources.Door;
                return mDoorName; 
            }
            set => mDoorName = value; 
        }

        public string PairingName {
            get {
                if (string.IsNullOrEmpty(mPairingName)) return AppResources.Pairing;
                return mPairingName; 
            }
            set => mPairingName = value; 
        }

        public string SiteInfo {
            get {
                // GetMasterModuleSN always yields four bytes, so the text always shows four
                // space-separated hex pairs.
                return $"Site Id: {StringHelper.BytesToHex(GetMasterModuleSN(), " ")}";
            }
        }

        public string ReaderInfo {
            get {
                return $"Reader Side A Id: {StringHelper.BytesToHex(GetReaderSN(), " ")}";
            }
        }

        public string ReaderStatusInfo {
            get {
                // X2 formats the byte as two uppercase hex digits, for example 10 becomes "0A".
                return $"Reader Status: {ReaderStatus:X2}";
            }
        }

        public string ReaderSerialNumber {
            get {
                return $"Reader {StringHelper.BytesToHex(GetReaderSN(), "-")}";
            }
        }

        #region Convert the received signal to a distance

        /// <summary>
        /// Convert the RSSI in a distance
        /// </summary>
        /// <returns>Distance to the BLE reader in meters</returns>
        /// <param name="aTxPower">A tx power.</param>
        /// <param name="aRssi">A rssi.</param>
        /// <param name="aN">A n.</param>
        public double GetDistance(int aTxPower, int aRssi, int aN) {
            // Log-distance path loss: distance = 10^((TxPower − RSSI) / (10·n)). Example: TxPower
            // -59, RSSI -79, n 2 gives 20 / 20 = 1 and 10^1 = 10 m. With aN of 0 the double
            // division gives infinity or NaN rather than throwing.
            double exp = ((double)(aTxPower - aRssi));
            double m = ((double)(aN * 10));
            return Math.Pow(10.0, exp / m); // this returns distance in meter.
        }

        public string TxPowerLevel {
            get {
                if (BaseItem.Device != null) {
                    // The first TxPowerLevel record with exactly one data byte wins; the cast to
                    // sbyte reads the byte as signed, so 197 becomes -59.
                    foreach (Plugin.BLE.Abstractions.AdvertisementRecord adr in BaseItem.Device.AdvertisementRecords) {
                        if (adr.Type == AdvertisementRecordType.TxPowerLevel && adr.Data.Length == 1) {
                            return Convert.ToString((sbyte)adr.Data[0]);
                        }
                    }
                }
                // Also returned when the device advertises no single-byte Tx power record.
                return "n/a";
            }
        }

        public string Distance {
            get {
                if (BaseItem.Device != null) {
                    foreach (Plugin.BLE.Abstractions.AdvertisementRecord adr in BaseItem.Device.AdvertisementRecords) {
                        // The Tx power byte is a signed dBm value, such as -59. The result is
                        // truncated to whole meters.
                        if (adr.Type == AdvertisementRecordType.TxPowerLevel && adr.Data.Length == 1) {
                            // n is fixed at 2 here, the value in the GetDistance example.
                            return Convert.ToString(Math.Truncate(GetDistance((sbyte)adr.Data[0], BaseItem.Device.Rssi, 2)));
                        }
                    }
                }
                return "n/a";
            }
        }

        #endregion

        public bool IsConnectable { get; set; }

        /// <summary>
        /// Any state not listed falls through to the same "Unknow" text the State property uses
        /// when there is no device.
        /// </summary>
        string GetDeviceState(DeviceState aState) {
            switch (aState) {
                case DeviceState.Disconnected:
                    return "Disconnected";
                case DeviceState.Connected:
                    return "Connected";
                case DeviceState.Connecting:
                    return "Connecting";
                case DeviceState.Limited:
                    return "Limited";
            }
            return "Unknow";
        }

        DateTime? mIsOpeningDoorStartTime;

        bool mIsOpeningDoor;

        /// <summary>
        /// A true assignment holds for mWaitTime whatever is written afterwards. Example: manual
        /// start at t = 0 with a 3000 ms window, set to false at t = 1000, the getter still returns
        /// true until t passes 3000; after that it returns the stored flag.
        /// </summary>
        public bool IsOpeningDoor {
            get {
                if (IsOnceUnlockAutomatically) {
                    return true;
                }
                // With no attempt started yet, or after the window has run out, the stored flag is
                // returned as it is.
                if (!mIsOpeningDoorStartTime.HasValue ||
                    mIsOpeningDoorStartTime.HasValue &&
                    DateTime.Now.Subtract(mIsOpeningDoorStartTime.Value).TotalMilliseconds > mWaitTime) {
                    return mIsOpeningDoor;
                }
                return true;
            }
            set {
                mIsOpeningDoor = value;
                // The order matters here. mAcceptStatusTime has to be 10 before a granted status
                // arrives, and the start time has to be set before Refresh so bindings read the
                // in-progress state. Each true assignment queues a new 5 s reset and a new 10 s
                // accept window; the timers of an earlier attempt then do nothing.
                if (mIsOpeningDoor) {
                    mAcceptStatusTime = 10;
                    // Automatic triggers keep the in-progress state up for 5000 ms, all others for
                    // 3000 ms.
                    if (AutomaticTrigger) {
                        mWaitTime = 5000;
                    } else {
                        mWaitTime = 3000;
                    }
                    mIsOpeningDoorStartTime = DateTime.Now;
                    ActivityButtonIsVisible = true;
                    Refresh();
                    StartTimer(5.0);
                    StartAcceptStatusTimer(mAcceptStatusTime);
                } else {
                    // A false assignment only clears WaitingForUserCode; timers, button flags and
                    // the start time are left alone.
                    WaitingForUserCode = false;
                }
            }
        }

        void StartTimer(double aSeconds) {
            // A timer of an earlier attempt leaves a newer attempt alone.
            DateTime? lStartTime = mIsOpeningDoorStartTime;
            // Returning false stops Device.StartTimer from repeating. Example: an attempt at t = 0
            // schedules a reset for t = 5; a new attempt at t = 2 moves the start time, so at t =
            // 5 the older callback sees a later start and does nothing, and the reset comes at t =
            // 7. A null captured start compares as false, so the reset runs.
            Device.StartTimer(TimeSpan.FromSeconds(aSeconds), () => mIsOpeningDoorStartTime > lStartTime ? false : TimerElapsed());
        }

        /// <summary>
        /// Returning false makes this a one-shot timer.
        /// </summary>
        bool TimerElapsed() {
            ResetOpeningDoorStatus();
            return false;
        }

        void StartAcceptStatusTimer(double aSeconds) {
            DateTime? lStartTime = mIsOpeningDoorStartTime;
            // Same start-time guard as StartTimer, so only the newest attempt closes its own
            // accept window.
            Device.StartTimer(TimeSpan.FromSeconds(aSeconds), () => mIsOpeningDoorStartTime > lStartTime ? false : TimerAcceptStatusElapsed());
        }

        /// <summary>
        /// Seconds of the accept window; a non-zero value also means the window is open, which the
        /// granted-status branch of ReaderStatus checks.
        /// </summary>
        double mAcceptStatusTime;

        bool TimerAcceptStatusElapsed() {
            // From here on, a granted status no longer shows the unlock image.
            mAcceptStatusTime = 0;
            return false;
        }

        /// <summary>
        /// mIsOpeningDoor is not changed here; once the window has lapsed, IsOpeningDoor returns
        /// whatever was last assigned.
        /// </summary>
        public void ResetOpeningDoorStatus() {
            // A start one day back puts the IsOpeningDoor window well in the past and lies before
            // every captured start, so timers still pending from earlier attempts still fire their
            // reset.
            mIsOpeningDoorStartTime = DateTime.Now.AddDays(-1);
            ActivityButtonIsVisible = false;
            // At this point the fail flag still holds its old value, so when it is false this
            // setter also tries to write the unknown status (subject to the 250 ms throttle).
            UnlockButtonIsVisible = false;
            FailButtonIsVisible = false;
            AutomaticTrigger = false;
            ReaderStatus = (byte)ReaderStatusEnum.READER_UNKNOWN_STATUS;
        }

        public bool DisconnectButtonIsVisible {
            get {
                // True for Connected, Connecting and Limited; false with no device.
                return BaseItem.Device != null && BaseItem.Device.State != DeviceState.Disconnected;
            }
        }

        public bool OpenButtonIsVisible {
            get {
                // The non-short-circuit | evaluates both flags but gives the same result as ||.
                // The open button shows while a result image is up, or whenever the activity
                // indicator is hidden.
                if (UnlockButtonIsVisible | FailButtonIsVisible) {
                    return true;
                } else {
                    return !ActivityButtonIsVisible;
                }
            }
        }

        bool mActivityButtonIsVisible;

        public bool ActivityButtonIsVisible {
            get {
                return mActivityButtonIsVisible;
            }
            set {
                mActivityButtonIsVisible = value;
                if (mActivityButtonIsVisible) {
                    // The backing fields are written directly, which skips the unlock and fail
                    // setters with their ReaderStatus reset, 2 s timer and extra Refresh.
                    mUnlockButtonIsVisible = false;
                    mFailButtonIsVisible = false;
                }
                Refresh();
            }
        }

        bool mUnlockButtonIsVisible;

        public bool UnlockButtonIsVisible {
            get {
                return mUnlockButtonIsVisible;
            }
            set {
                // Setting true hides the activity indicator, which already calls Refresh, so
                // Refresh runs twice. Setting false resets the status to unknown unless the fail
                // image is showing, which leaves a denied status in place.
                mUnlockButtonIsVisible = value;
                if (value == true) {
                    ActivityButtonIsVisible = false;
                } else {
                    if (!mFailButtonIsVisible) {
                        ReaderStatus = (byte)ReaderStatusEnum.READER_UNKNOWN_STATUS;
                    }
                }
                Refresh();
            }
        }

        bool mFailButtonIsVisible;

        public bool FailButtonIsVisible {
            get {
                return mFailButtonIsVisible;
            }
            set {
                mFailButtonIsVisible = value;
                // A shown fail image is cleared by ResetOpeningDoorStatus after 2 s, unless a
                // newer attempt has started by then.
                if (value == true) {
                    ActivityButtonIsVisible = false;
                    StartTimer(2);
                }
                Refresh();
            }
        }

        public bool IsVisible {
            get {
                return mIsVisible;
            }
            set {
                // Hiding the row clears both automatic flags, so IsOpeningDoor is no longer forced
                // to true for it.
                mIsVisible = value;
                if (!mIsVisible) {
                    AutomaticTrigger = false;
                    IsOnceUnlockAutomatically = false;
                }
                // Only IsVisible itself is announced here, not the full Refresh list.
                RaisePropertyChanged(Member.Of(() => IsVisible));
            }
        }

        bool mDeviceNotAdvertising;
        public bool DeviceNotAdvertising {
            set {
                // Refresh runs only on a real change, so repeated reports of the same advertising
                // state raise no notifications.
                if (value != mDeviceNotAdvertising) {
                    mDeviceNotAdvertising = value;
                    Refresh();
                }
            }
            get {
                return mDeviceNotAdvertising;
            }
        }

        public bool IsVisibleSignalStrength {
            get {
                return !DeviceNotAdvertising;
            }
        }

        public Color DoorNameTextColor {
            get {
                if (DeviceNotAdvertising) {
                    return Color.LightGray;
                } else {
                    return Color.Black;
                }
            }
        }

        /// <summary>
        /// Maps RSSI linearly to quality: -65 dBm gives 2 × 35 = 70, -100 gives 0, -50 gives 100.
        /// Below -100 the result is negative and above -50 it passes 100; a zero or positive RSSI,
        /// or no device, gives 0.
        /// </summary>
        public int RssiQuality {
            get {
                if (BaseItem.Device != null) {
                    if (BaseItem.Device.Rssi < 0) {
                        return 2 * (BaseItem.Device.Rssi + 100);
                    }
                }
                return 0;
            }
        }

        public int MinimumRssiQuality { get; set; }

        /// <summary>
        /// iOS asks for a stronger signal (95) than the other platforms (70).
        /// </summary>
        int NFCQualityPerPlatform() {
            if (Device.RuntimePlatform == Device.iOS) {
                return 95;
            } else {
                return 70;
            }
        }

        /// <summary>
        /// The five bars light at quality thresholds 0, 20, 40, 60 and 80. Example: quality 70
        /// lights the first four bars and leaves the fifth WhiteSmoke. The first bar also lights at
        /// 0, so it is lit with no device; it is off only when RSSI is below -100.
        /// </summary>
        public Color RSSIBarColor_20 {
            get {
                if (RssiQuality >= 0) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.WhiteSmoke;
                }
            }
        }

        public Color RSSIBarColor_40 {
            get {
                if (RssiQuality >= 20) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.WhiteSmoke;
                }
            }
        }

        public Color RSSIBarColor_60 {
            get {
                if (RssiQuality >= 40) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.WhiteSmoke;
                }
            }
        }

        public Color RSSIBarColor_80 {
            get {
                if (RssiQuality >= 60) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.WhiteSmoke;
                }
            }
        }

        public Color RSSIBarColor_100 {
            get {
                if (RssiQuality >= 80) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.WhiteSmoke;
                }
            }
        }

        bool mInProcess;

        public bool InProcess {
            get {
                return mInProcess;
            }
            set {
                mInProcess = value;
                // Only InProcessColor is announced, not InProcess itself.
                RaisePropertyChanged(Member.Of(() => InProcessColor));
            }
        }

        public Color InProcessColor {
            get {
                if (mInProcess) {
                    return Color.FromHex("#2A80C7");
                } else {
                    return Color.FromHex("#F0F0F0");
                }
            }
        }

        /// <summary>
        /// A row that is not advertising always gets the grey "bw" icon for its trigger type.
        /// Otherwise the unlock image comes first, then the fail image, then the trigger icon.
        /// Biometric chooses the face icon only for AuthenticationType.Face and the fingerprint
        /// icon for every other type.
        /// </summary>
        public string OpenButtonTypeImage {
            get {
                if (DeviceNotAdvertising) {
                    switch (DoorUnlockingTrigger) {
                        case DoorUnlockingTriggerType.Touch: {
                                return "touchbw.png";
                            }
                        case DoorUnlockingTriggerType.Voice: {
                                return "voicebw.png";
                            }
                        case DoorUnlockingTriggerType.NFC: {
                                return "nfcscanbw.png";
                            }
                        case DoorUnlockingTriggerType.Automatic: {
                                return "autobw.png";
                            }
                        case DoorUnlockingTriggerType.Biometric: {
                                if (BiometricAuthenticationType == AuthenticationType.Face) {
                                    return "facialbw.png";
                                } else {
                                    return "fingerprintbw.png";
                                }
                            }
                        default:
                            return "touchbw.png";
                    }
                } else {
                    if (UnlockButtonIsVisible) {
                        return "unlock.png";
                    } else if (FailButtonIsVisible) {
                        return "fail.png";
                    } else {
                        switch (DoorUnlockingTrigger) {
                            case DoorUnlockingTriggerType.Touch: {
                                    return "touch.png";
                                }
                            case DoorUnlockingTriggerType.Voice: {
                                    return "voice.png";
                                }
                            case DoorUnlockingTriggerType.NFC: {
                                    return "nfcscan.png";
                                }
                            case DoorUnlockingTriggerType.Automatic: {
                                    return "auto.png";
                                }
                            case DoorUnlockingTriggerType.Biometric: {
                                    if (BiometricAuthenticationType == AuthenticationType.Face) {
                                        return "facial.png";
                                    } else {
                                        return "fingerprint.png";
                                    }
                                }
                            default:
                                return "touch.png";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the stored trigger of the reader entry whose serial matches; without a list or a
        /// match it is Touch. A stored value outside the enum ends up in the default branch of
        /// OpenButtonTypeImage and shows the touch icon.
        /// </summary>
        public DoorUnlockingTriggerType DoorUnlockingTrigger {
            get {
                if (App.Database.ReaderItemList != null) {
                    // SequenceEqual compares contents, and both sides go through GetReaderSN, so
                    // each compares as exactly four bytes. The list is searched again on every
                    // read.
                    var ri = App.Database.ReaderItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetReaderSN(), this.GetReaderSN()));
                    if (ri != null) {
                        return (DoorUnlockingTriggerType)ri.UnlockingTriggerType;
                    }
                }
                return DoorUnlockingTriggerType.Touch;
            }
        }

        public bool PinnedDoor {
            get {
                if (App.Database.ReaderItemList != null) {
                    var ri = App.Database.ReaderItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetReaderSN(), this.GetReaderSN()));
                    if (ri != null) {
                        return ri.Pinned;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The setters take arrays of any length; the Get...SN methods make every comparison and
        /// display see four bytes.
        /// </summary>
        public byte[] MasterModuleSN { get; set; } = new byte[4];

        public byte[] ModuleSN { get; set; } = new byte[4];

        public byte[] ReaderSN { get; set; } = new byte[4];

        /// <summary>
        /// Defaults to 255. Door lookups need a matching ObjectID together with the module serial.
        /// </summary>
        public byte ObjectID { get; set; } = 255;

        public int DoorPosition {
            get {
                if (App.Database.ReaderItemList != null) {
                    var ri = App.Database.ReaderItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetReaderSN(), this.GetReaderSN()));
                    if (ri != null) {
                        return ri.Position;
                    }
                }
                // int.MaxValue is the result when no reader entry matches.
                return int.MaxValue;
            }
        }

        public int DoorId {
            get {
                if (App.Database.DoorItemList != null) {
                    // Both the module serial and ObjectID must match; 0 is returned when no door
                    // entry does.
                    var di = App.Database.DoorItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetModuleSN(), this.GetModuleSN()) && i.ObjectID == ObjectID);
                    if (di != null) {
                        return di.ID;
                    }
                }
                return 0;
            }
        }

        public bool PairingEnabled {
            get {
                if (App.Database.ReaderItemList != null) {
                    var ri = App.Database.ReaderItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetReaderSN(), this.GetReaderSN()));
                    if (ri != null) {
                        return ri.PairingEnabled;
                    }
                }
                return false;
            }
        }

        public int PairingRetries {
            get {
                if (App.Database.ReaderItemList != null) {
                    var ri = App.Database.ReaderItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetReaderSN(), this.GetReaderSN()));
                    if (ri != null) {
                        return ri.PairingRetries;
                    }
                }
                return 0;
            }
        }

        bool mPairingNameIsVisible;

        public bool PairingNameIsVisible {
            get {
                return mPairingNameIsVisible;
            }
            set {
                mPairingNameIsVisible = value;
                if (mPairingNameIsVisible) {
                    // The door-name backing field is always set to the opposite of this flag. The
                    // DoorNameIsVisible setter neither refreshes nor changes this flag, so only
                    // this setter keeps the two in step.
                    mDoorNameIsVisible = false;
                } else {
                    mDoorNameIsVisible = true;
                }
                Refresh();
            }
        }

        bool mDoorNameIsVisible = true;

        public bool DoorNameIsVisible {
            get {
                return mDoorNameIsVisible;
            }
            set {
                mDoorNameIsVisible = value;
            }
        }

        public string PinnedImage {
            get {
                if (PinnedDoor) {
                    return "pin.png";
                } else {
                    return "unpin.png";
                }
            }
        }

        Plugin.Fingerprint.Abstractions.AuthenticationType mBiometricAuthenticationType;

        public Plugin.Fingerprint.Abstractions.AuthenticationType BiometricAuthenticationType {
            get => mBiometricAuthenticationType;
            set => mBiometricAuthenticationType = value;
        }

        /// <summary>
        /// Hidden while the pairing name is shown. Otherwise it is visible only when the matching
        /// door entry has a reader serial other than four zero bytes on both side A and side B.
        /// </summary>
        public bool PartitionNameIsVisible {
            get {
                if (mPairingNameIsVisible) {
                    return false;
                }
                if (App.Database.DoorItemList != null) {
                    byte[] EmptySN = new byte[4];
                    var di = App.Database.DoorItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetModuleSN(), this.GetModuleSN()) && i.ObjectID == ObjectID);
                    if (di != null) {
                        if (!Enumerable.SequenceEqual(di.GetReaderSNSideA(), EmptySN) &&
                            !Enumerable.SequenceEqual(di.GetReaderSNSideB(), EmptySN)) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Side A is checked first. A side with an empty name reads as Outside, for example a
        /// reader on side B with PartitionNameB "" gives Outside. The result is null when no door
        /// entry matches or neither side holds this reader.
        /// </summary>
        public string PartitionName {
            get {
                if (App.Database.DoorItemList != null) {
                    var di = App.Database.DoorItemList.FirstOrDefault(i => Enumerable.SequenceEqual(i.GetModuleSN(), this.GetModuleSN()) && i.ObjectID == ObjectID);
                    if (di != null) {
                        if (Enumerable.SequenceEqual(di.GetReaderSNSideA(), this.GetReaderSN())) {
                            if (!string.IsNullOrEmpty(di.PartitionNameA)) {
                                return di.PartitionNameA;
                            } else {
                                return AppResources.Outside;
                            }
                        } else if (Enumerable.SequenceEqual(di.GetReaderSNSideB(), this.GetReaderSN())) {
                            if (!string.IsNullOrEmpty(di.PartitionNameB)) {
                                return di.PartitionNameB;
                            } else {
                                return AppResources.Outside;
                            }
                        }
                    }
                }
                return null;
            }
        }

        public Color PartitionNameTextColor {
            get {
                if (DeviceNotAdvertising) {
                    return Color.LightGray;
                }
                return Color.FromHex("#2A80C7");
            }
        }

        /// <summary>
        /// Tells the user that the reader refused the credential for want of a licence.
        /// </summary>
        public Task OpenLicensePopupAsync() {
            // The returned task completes when the user dismisses the alert, whose title is the
            // door name.
            return UserDialogs.Instance.AlertAsync(AppResources.LicenseNotAvailable, DoorName, AppResources.OK);
        }

        #endregion

        #region ViewModel

        public BluetoothDeviceViewModel(BluetoothDevice aItem) : base(aItem) {
            Init();
        }

        /// <summary>
        /// Both constructors go through Init, which creates the status timer the WaitToShowStatus
        /// setter needs.
        /// </summary>
        public BluetoothDeviceViewModel() {
            Init();
        }

        void Init() {
            NFCMinimumRssiQuality = NFCQualityPerPlatform();
            // AutoReset false makes the timer fire once per Start; the setter restarts it.
            mWaitToShowStatusTimer = new System.Timers.Timer { Interval = 1000, AutoReset = false };
            mWaitToShowStatusTimer.Elapsed += OnWaitToShowStatusTimerElapsed;
        }

        /// <summary>
        /// The list names no UnlockButtonIsVisible, FailButtonIsVisible, ReaderStatus, SiteInfo,
        /// ReaderInfo or ReaderStatusInfo. The button flags reach bindings through
        /// OpenButtonIsVisible and OpenButtonTypeImage; a new bound property must be added here to
        /// update.
        /// </summary>
        public void Refresh() {
            RaisePropertyChanged(Member.Of(() => DisplayName));
            RaisePropertyChanged(Member.Of(() => DeviceId));
            RaisePropertyChanged(Member.Of(() => RSSI));
            RaisePropertyChanged(Member.Of(() => State));
            RaisePropertyChanged(Member.Of(() => Distance));
            RaisePropertyChanged(Member.Of(() => TxPowerLevel));
            RaisePropertyChanged(Member.Of(() => IsVisible));
            RaisePropertyChanged(Member.Of(() => DisconnectButtonIsVisible));
            RaisePropertyChanged(Member.Of(() => OpenButtonIsVisible));
            RaisePropertyChanged(Member.Of(() => ActivityButtonIsVisible));
            RaisePropertyChanged(Member.Of(() => RSSIBarColor_20));
            RaisePropertyChanged(Member.Of(() => RSSIBarColor_40));
            RaisePropertyChanged(Member.Of(() => RSSIBarColor_60));
            RaisePropertyChanged(Member.Of(() => RSSIBarColor_80));
            RaisePropertyChanged(Member.Of(() => RSSIBarColor_100));
            RaisePropertyChanged(Member.Of(() => DoorName));
            RaisePropertyChanged(Member.Of(() => ReaderSerialNumber));
            RaisePropertyChanged(Member.Of(() => DeviceNotAdvertising));
            RaisePropertyChanged(Member.Of(() => OpenButtonTypeImage));
            RaisePropertyChanged(Member.Of(() => PinnedImage));
            RaisePropertyChanged(Member.Of(() => DoorNameTextColor));
            RaisePropertyChanged(Member.Of(() => IsVisibleSignalStrength));
            RaisePropertyChanged(Member.Of(() => InProcessColor));
            RaisePropertyChanged(Member.Of(() => PartitionNameIsVisible));
            RaisePropertyChanged(Member.Of(() => PartitionName));
            RaisePropertyChanged(Member.Of(() => PartitionNameTextColor));
            RaisePropertyChanged(Member.Of(() => DoorNameIsVisible));
            RaisePropertyChanged(Member.Of(() => PairingName));
            RaisePropertyChanged(Member.Of(() => PairingNameIsVisible));
        }

        #endregion
    }
}
