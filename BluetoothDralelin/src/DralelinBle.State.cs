/*
 * Holds the single shared Bluetooth controller. LoadDralelinBle creates it once, and the
 * constructor wires the BLE plugin's state, location and advertisement events to handlers here.
 * Each advertisement may first start a registration exchange with a reader of a site that has a
 * ready registration code. Unless the device is already in the discovered list, it is then added
 * under a lock and handed to UpdateForReader. A one-slot semaphore marks a running connection
 * transaction: IsUnlockingDoorAvailable reads its count, the registration path skips while it is
 * taken, and a one-shot timer can release it. The rest serves pages with reader lookups, device
 * lists ordered or filtered by signal, the strongest eligible door for a trigger, event logging
 * and a seeded test site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Bluetooth.Dralelin.ViewModels;
using Dralelin.Logging;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms;

namespace Bluetooth.Dralelin
{
    //*********************************************************
    // DralelinBle: state, start and Bluetooth plumbing
    //*********************************************************
    public partial class DralelinBle : IDisposable
    {
        #region Constants

        /// <summary>
        /// The reader's GATT service; its characteristics share the same suffix.
        /// </summary>
        public const string KxServiceUUID = "4b780001-7c3e-4d2a-9a51-1f0d2c6b5e01";

        /// <summary>
        /// Four bytes that IsTwoReadersAssignedToSameDoor compares, with SequenceEqual, against a
        /// door's side A and side B reader serials.
        /// </summary>
        private static readonly byte[] EmptySN = new byte[4];

        #endregion

        #region Fields

        /// <summary>
        /// Set once by LoadDralelinBle; Instance returns null until that call has run.
        /// </summary>
        private static DralelinBle mInstance;

        private readonly IBluetoothLE mBluetooth;
        private readonly IUserDialogs mUserDialogs;
        private readonly ILoggingService mlogger;
        private readonly SiteViewModelList mSiteViewModelList;

        // Devices whose advertisement is being handled; copy-on-write through ConcurrentList.
        private List<IDevice> mKxDeviceDiscoveredList;
        /// <summary>
        /// Guards the Contains check and the add as one step, so two advertisements of the same
        /// device on different threads cannot both get past the check.
        /// </summary>
        private readonly object mKxDeviceDiscoveredListLock = new object();

        /// <summary>
        /// Initial and maximum count of 1, so at most one connection transaction holds it at a
        /// time; IsUnlockingDoorAvailable reads its CurrentCount.
        /// </summary>
        private readonly SemaphoreSlim mConnectSemaphore;
        /// <summary>
        /// One-shot 30 s timer whose Elapsed handler calls ReleaseConnectSemaphore.
        /// </summary>
        private readonly System.Timers.Timer mReleaseConnectionSemaphoreTimer;

        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can set and test it atomically: 0
        /// means no credential exchange is running, 1 means one is.
        /// </summary>
        private int mGetCredentialRunning;
        private bool mIsLocationEnabled;
        private int mConnectToDeviceTimeOut = 10000;
        private int mDisconnectFromDeviceTimeOut = 5000;

        #endregion

        #region Events

        public event BluetoothStateDelegate OnBluetoothStateHandler;
        public event CredentialErrorDelegate OnCredentialErrorHandler;
        public event DeviceAdvertiseDelegate OnDeviceAdvertisedHandler;
        public event LocationStateDelegate OnLocationStateHandler;
        public event SiteIDChangedDelegate OnSiteIDChangedHandler;
        public event SpeechEnabledDelegate OnSpeechEnabledHandler;
        public event SpeechIsListeningDelegate OnSpeechIsListeningHandler;
        public event SpeechTextDelegate OnSpeechTextHandler;
        public event UpdateViewDelegate OnUpdateViewHandler;

        #endregion

        #region Properties

        public static DralelinBle Instance
        {
            get { return mInstance; }
        }

        public IBluetoothLE Bluetooth
        {
            get { return mBluetooth; }
        }

        public SiteViewModelList SiteViewModelList
        {
            get { return mSiteViewModelList; }
        }

        /// <summary>
        /// Set by UpdateBiometricAuthenticationType and passed into every
        /// BluetoothDeviceViewModelList built in this class.
        /// </summary>
        public AuthenticationType BiometricAuthenticationType { get; private set; } = AuthenticationType.None;

        public bool InBackground { get; set; }

        public bool BackgroundScanningEnabled { get; set; }

        /// <summary>
        /// Scan timeout in ms.
        /// </summary>
        public int ScanTimeout { get; } = 30000;

        /// <summary>
        /// True when no connection transaction (open door, registration, reader query) holds the
        /// connection semaphore.
        /// </summary>
        public bool IsUnlockingDoorAvailable
        {
            // A count of 0 means the single slot is taken; 1 means it is free.
            get { return mConnectSemaphore.CurrentCount > 0; }
        }

        #endregion

        #region Constructor

        //*********************************************************
        // LoadDralelinBle
        //*********************************************************
        public static void LoadDralelinBle()
        {
            // Later calls keep the first instance, so the constructor's event subscriptions are
            // made only once.
            if (mInstance == null)
            {
                mInstance = new DralelinBle();
            }
        }

        private DralelinBle()
        {
            // The plugin singletons are read before any field that depends on them is built.
            mBluetooth = CrossBluetoothLE.Current;
            mUserDialogs = UserDialogs.Instance;
            mlogger = CrossLoggingService.Current;

            mSiteViewModelList = new SiteViewModelList();
            mKxDeviceDiscoveredList = new List<IDevice>();

            mConnectSemaphore = new SemaphoreSlim(1, 1);
            mReleaseConnectionSemaphoreTimer = new System.Timers.Timer(30000) { AutoReset = false };
            // Handler attached before any Start, so the first elapse already releases the
            // semaphore.
            mReleaseConnectionSemaphoreTimer.Elapsed += OnReleaseConnectionSemaphoreTimerElapsed;

            BackgroundScanningEnabled = true;

            // Must run before Dispose can be called, because DisposeSpeechRecognition uses the
            // speech timer created here.
            InitSpeechRecognition();

            // Subscriptions come last, so a handler never runs before the list, semaphore and
            // timer fields it uses exist.
            mBluetooth.StateChanged += Bluetooth_StateChanged;
            mBluetooth.LocationStateChanged += Location_StateChanged;
            mBluetooth.Adapter.DeviceAdvertised += Adapter_DeviceAdvertised;
        }

        //*********************************************************
        // Dispose
        //*********************************************************
        public void Dispose()
        {
            // Detaching from the shared CrossBluetoothLE.Current stops this instance from
            // receiving more Bluetooth events after disposal.
            mBluetooth.StateChanged -= Bluetooth_StateChanged;
            mBluetooth.LocationStateChanged -= Location_StateChanged;
            mBluetooth.Adapter.DeviceAdvertised -= Adapter_DeviceAdvertised;

            DisposeSpeechRecognition();

            // The timer's handler is detached and the timer disposed before the semaphore, so a
            // late elapse does not release a semaphore that has already been disposed.
            mReleaseConnectionSemaphoreTimer.Elapsed -= OnReleaseConnectionSemaphoreTimerElapsed;
            mReleaseConnectionSemaphoreTimer.Dispose();
            mConnectSemaphore.Dispose();
        }

        #endregion

        #region Bluetooth plumbing

        //*********************************************************
        // Adapter_DeviceAdvertised
        //*********************************************************
        private void Adapter_DeviceAdvertised(object sender, DeviceEventArgs e)
        {
            // Both steps below read App.Database, so nothing is done until it exists and is
            // initialized.
            if (e.Device == null || !IsDatabaseReady())
            {
                return;
            }

            // a reader of a site with a pending registration code runs the registration exchange
            try
            {
                // Its own try keeps a failed registration attempt from stopping the reader update
                // below.
                GetCredentialIfRegistrationPending(e.Device);
            }
            catch (Exception ex)
            {
                TimeStampDebug("GetCredentialIfRegistrationPending exception: " + ex.Message);
            }

            // a device still being handled from an earlier advertisement is skipped; UpdateForReader
            // and UpdateDetectedReader take it out of the list when they are done with it
            lock (mKxDeviceDiscoveredListLock)
            {
                if (mKxDeviceDiscoveredList.Contains(e.Device))
                {
                    return;
                }
                mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Add(mKxDeviceDiscoveredList, e.Device);
            }

            // Reached only for a device that was newly added to the list above.
            UpdateForReader(e.Device, false);
        }

        //*********************************************************
        // GetCredentialIfRegistrationPending
        //*********************************************************
        private void GetCredentialIfRegistrationPending(IDevice aDevice)
        {
            var codeList = App.Database.SiteRegistrationCodeList;
            // Skipped when no codes are loaded or when another connection transaction holds the
            // semaphore.
            if (codeList == null || codeList.Count == 0 || !IsUnlockingDoorAvailable)
            {
                return;
            }

            // The first record that unserializes as a reader record decides the outcome; the
            // return below ends the loop whether or not an exchange starts, so later records are
            // not looked at.
            foreach (var record in aDevice.AdvertisementRecords)
            {
                string productId = null;
                byte readerStatus = 0;
                byte[] masterModuleSN = null;
                byte[] readerSN = null;
                if (KxAdvertisementRecordUnserializer.Unserialize(record, ref productId, ref readerStatus, ref masterModuleSN, ref readerSN))
                {
                    // The advertised serial is turned into a string so it can be compared with the
                    // string MasterModuleSN of the stored codes.
                    string masterModuleSNString = App.Database.GetString(masterModuleSN);
                    var code = codeList.FirstOrDefault(i => i.Ready && i.MasterModuleSN == masterModuleSNString);
                    // one exchange at a time: advertisements arrive on several threads
                    if (code != null && Interlocked.Exchange(ref mGetCredentialRunning, 1) == 0)
                    {
                        // Task.Run lets the advertisement handler return at once while the
                        // exchange runs in the background.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await GetCredentialFromReader(code, aDevice, masterModuleSN, readerSN);
                            }
                            finally
                            {
                                // Done in finally, so the flag goes back to 0 even when the
                                // exchange throws and the next advertisement can start a new one.
                                Interlocked.Exchange(ref mGetCredentialRunning, 0);
                            }
                        });
                    }
                    return;
                }
            }
        }

        //*********************************************************
        // OnReleaseConnectionSemaphoreTimerElapsed
        //*********************************************************
        private void OnReleaseConnectionSemaphoreTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TimeStampDebug("Connection semaphore released by timer");
            ReleaseConnectSemaphore();
        }

        //*********************************************************
        // TimeStampDebug
        //*********************************************************
        public void TimeStampDebug(string aText)
        {
            try
            {
                // Prints a time of day to the millisecond before the text, for example
                // "14:05:09.123 Connection semaphore released by timer"; any exception is
                // swallowed, so logging never throws into callers.
                System.Diagnostics.Debug.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, aText));
            }
            catch (Exception)
            {
            }
        }

        //*********************************************************
        // IsDatabaseReady
        //*********************************************************
        public bool IsDatabaseReady()
        {
            // The null check comes first, so Initialized is read only on an existing database.
            return App.Database != null && App.Database.Initialized;
        }

        //*********************************************************
        // ReadCharacteristic
        //*********************************************************
        public async Task<byte[]> ReadCharacteristic(ICharacteristic aCharacteristic, bool aInBackground)
        {
            try
            {
                // Callers get a non-null array on every path: empty for a null or unreadable
                // characteristic, on a null read result and on an exception.
                if (aCharacteristic == null || !aCharacteristic.CanRead)
                {
                    return new byte[0];
                }

                // The loading dialog appears only when neither the argument nor the app state says
                // background; finally uses the same test to hide it.
                if (!(aInBackground || InBackground))
                {
                    mUserDialogs.ShowLoading("Reading characteristic value");
                }

                TimeStampDebug("Reading Characteristic: " + aCharacteristic.Uuid);
                byte[] value = await aCharacteristic.ReadAsync();
                TimeStampDebug("Reading Characteristic done: " + aCharacteristic.Uuid + "  Bytes: " + StringHelper.BytesToHex(value, ""));

                // A null read result becomes an empty array, like the other failure paths.
                return value ?? new byte[0];
            }
            catch (Exception ex)
            {
                TimeStampDebug("Read Characteristic : " + aCharacteristic.Uuid + " Exception: " + ex.Message);
                return new byte[0];
            }
            finally
            {
                if (!(aInBackground || InBackground))
                {
                    mUserDialogs.HideLoading();
                }
            }
        }

        #endregion

        #region Members read by the pages

        //*********************************************************
        // Resume
        //*********************************************************
        public void Resume()
        {
            // Cleared before scanning restarts, so dialogs and speech recognition treat the app as
            // in the foreground again.
            InBackground = false;

            // scanning stopped by a page (registration, preferences, ...) starts again
            StartScanning(ScanTimeout, null);
        }

        //*********************************************************
        // GetReader
        //*********************************************************
        public ReaderItem GetReader(IDevice aDevice)
        {
            // Returns null when the device, the database or its reader list is missing, so callers
            // need only one null check.
            if (aDevice == null || App.Database == null || App.Database.ReaderItemList == null)
            {
                return null;
            }
            // Matches the advertised device Id to the stored DeviceID; when several rows match,
            // only the first is returned.
            return App.Database.ReaderItemList.FirstOrDefault(i => i.DeviceID == aDevice.Id);
        }

        //*********************************************************
        // IsTwoReadersAssignedToSameDoor
        //*********************************************************
        public bool IsTwoReadersAssignedToSameDoor(IDevice aDevice)
        {
            // GetReader also covers a null device, so no separate check is needed here.
            var reader = GetReader(aDevice);
            if (reader == null || App.Database.DoorItemList == null)
            {
                return false;
            }

            // the door matches the reader on master module serial, module serial and object id
            var door = App.Database.DoorItemList.FirstOrDefault(i =>
                i.GetMasterModuleSN().SequenceEqual(reader.GetMasterModuleSN())
                && i.GetModuleSN().SequenceEqual(reader.GetModuleSN())
                && i.ObjectID == reader.ObjectID);

            // True only when a matching door exists and neither side's reader serial equals
            // EmptySN; for example, side A {0,0,0,3} with side B equal to EmptySN gives false.
            return door != null
                && !door.GetReaderSNSideA().SequenceEqual(EmptySN)
                && !door.GetReaderSNSideB().SequenceEqual(EmptySN);
        }

        //*********************************************************
        // UpdateDeviceOrderFromRssi
        //*********************************************************
        public BluetoothDeviceViewModelList UpdateDeviceOrderFromRssi(SiteViewModel aSite)
        {
            // A null result from OrderByRssi is passed on as null instead of being wrapped.
            var list = aSite.DeviceViewModelList.OrderByRssi();
            if (list == null)
            {
                return null;
            }
            // Wrapped with the current biometric type, so the list reflects the last
            // UpdateBiometricAuthenticationType call.
            return new BluetoothDeviceViewModelList(list, BiometricAuthenticationType);
        }

        //*********************************************************
        // UpdateDeviceVisibilityFromRssi
        //*********************************************************
        public BluetoothDeviceViewModelList UpdateDeviceVisibilityFromRssi(SiteViewModel aSite, bool aDoNotShowDeviceNotAdvertising, int aTimeoutInSecond)
        {
            // only devices heard within the timeout count as advertising
            var advertisedDeviceList = aSite.AdvertisedDeviceList.ToList()
                .Where(i => (DateTime.Now - i.LastAdvertisementTime).TotalSeconds <= aTimeoutInSecond)
                .ToList();

            // For example, with aTimeoutInSecond 10, a device last heard 12 s ago is left out of
            // advertisedDeviceList and is handled as not advertising.
            var list = aSite.DeviceViewModelList.VisibilityByRssi(advertisedDeviceList, aDoNotShowDeviceNotAdvertising);
            if (list == null)
            {
                return null;
            }
            return new BluetoothDeviceViewModelList(list, BiometricAuthenticationType);
        }

        //*********************************************************
        // AvailableForOpeningDoor
        //*********************************************************
        public BluetoothDeviceViewModel AvailableForOpeningDoor(DoorUnlockingTriggerType aUnlockingTriggerType)
        {
            // Whatever was found before an exception is still returned, because the catch only
            // logs.
            BluetoothDeviceViewModel best = null;
            try
            {
                // of the visible, advertising doors with this trigger and enough signal, the strongest
                foreach (var site in mSiteViewModelList.ToList())
                {
                    // Both loops work on ToList snapshots, so a list changed by another thread
                    // does not break the enumeration in progress.
                    foreach (var door in site.DeviceViewModelList.ToList())
                    {
                        // The strict greater-than keeps the first door found on a tie. For
                        // example, with MinimumRssiQuality 20, a door at 15 is rejected, and of
                        // doors at 30 and 45 the one at 45 is returned.
                        if (door.IsVisible && !door.DeviceNotAdvertising && door.BaseItem.Device != null
                            && door.DoorUnlockingTrigger == aUnlockingTriggerType
                            && door.RssiQuality >= door.MinimumRssiQuality
                            && (best == null || door.RssiQuality > best.RssiQuality))
                        {
                            best = door;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TimeStampDebug("AvailableForOpeningDoor exception: " + ex.Message);
            }
            return best;
        }

        //*********************************************************
        // LogEvent
        //*********************************************************
        private async Task LogEvent(BluetoothDeviceViewModel aVM, bool aSuccess)
        {
            try
            {
                // A success leaves DetailId null and hidden; a failure records "InvalidCard" and
                // shows it.
                EventItem item = new EventItem();
                item.MasterModuleSN = aVM.GetMasterModuleSN();
                item.ReaderSN = aVM.GetReaderSN();
                item.DisplayName = aVM.DoorName;
                item.DetailId = aSuccess ? null : "InvalidCard";
                item.DetailVisible = !aSuccess;
                item.Date = DateTime.Now;

                // Saved first, then added to the in-memory list only when that list is already
                // loaded, so the list never holds an unsaved event.
                await App.Database.SaveItemAsync(item);
                if (App.Database.EventItemList != null)
                {
                    App.Database.EventItemList.Add(item);
                }
            }
            catch (Exception ex)
            {
                TimeStampDebug("LogEvent exception: " + ex.Message);
            }
        }

        //*********************************************************
        // AddDeviceForTestGuiLayout
        //*********************************************************
        public async Task AddDeviceForTestGuiLayout()
        {
            try
            {
                // Loads the lists when they are missing, so the site lookup below has a list to
                // search.
                if (App.Database.SiteItemList == null)
                {
                    await App.Database.UpdateList(true);
                }

                // one simulated site with one pinned door, so the simulation branch of OpenDoor can run
                byte[] masterModuleSN = new byte[] { 0x00, 0x00, 0x00, 0x01 };
                // Returns when a site with this serial already exists, so repeated calls add the
                // site, door and reader only once.
                if (App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(masterModuleSN)) != null)
                {
                    return;
                }

                SiteItem siteItem = new SiteItem();
                siteItem.Name = $"{AppResources.MySite} {StringHelper.BytesToHex(masterModuleSN, "-")}";
                siteItem.MasterModuleSN = masterModuleSN;
                await App.Database.SaveItemAsync(siteItem);

                DoorItem doorItem = new DoorItem();
                doorItem.Name = AppResources.Door;
                doorItem.MasterModuleSN = masterModuleSN;
                doorItem.ModuleSN = new byte[] { 0x00, 0x00, 0x00, 0x02 };
                doorItem.ObjectID = 0;
                doorItem.ReaderSNSideA = new byte[] { 0x00, 0x00, 0x00, 0x03 };
                await App.Database.SaveItemAsync(doorItem);

                ReaderItem readerItem = new ReaderItem();
                // A fresh Guid rather than the Id of a scanned device.
                readerItem.DeviceID = Guid.NewGuid();
                readerItem.MasterModuleSN = masterModuleSN;
                // The reader copies the door's module serial, object id and side A serial, so the
                // door lookup by master module serial, module serial and object id finds this
                // door.
                readerItem.ModuleSN = doorItem.ModuleSN;
                readerItem.ObjectID = 0;
                readerItem.ReaderSN = doorItem.ReaderSNSideA;
                readerItem.Name = "K1";
                readerItem.MinimumRssiQuality = 20;
                readerItem.NFCMinimumRssiQuality = 70;
                readerItem.Pinned = true;
                await App.Database.SaveItemAsync(readerItem);

                // Reloads the lists, so the three new rows appear in memory for the pages.
                await App.Database.UpdateList(true);
            }
            catch (Exception ex)
            {
                TimeStampDebug("AddDeviceForTestGuiLayout exception: " + ex.Message);
            }
        }

        #endregion
    }
}
