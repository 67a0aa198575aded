/*
 * Handles advertisements from BLE reader devices, drives scan start and stop, and writes
 * characteristic values. UpdateForReader can first connect to a device to dump its services, then
 * disconnects. It then either refreshes a device whose site is already known, or parses the
 * advertisement records of a new device and passes them to UpdateDetectedReader. StartListening
 * and StopListening wrap StartScanning and StopScanning and clear the device lists on the main
 * thread. WriteCharacteristicValueToDevice shares mCharacteristicUpdateWrite and
 * mReadCharacteristicReady with the OnWriteCharacteristic_ValueUpdated handler, which is
 * subscribed only while a write is in progress.
 */
using Acr.UserDialogs;
using Dralelin;
using Bluetooth.Dralelin.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Bluetooth.Dralelin
{
    public partial class DralelinBle : IDisposable
    {
        /// <summary>
        /// Does nothing unless IsDatabaseReady returns true. With aLog set, the connect, dump and
        /// disconnect all finish before the site lookup, so logging delays the rest of the update.
        /// </summary>
        public async Task UpdateForReader(IDevice aDevice, bool aLog)
        {
            if (IsDatabaseReady())
            {
                ///-----------------------------
                /// For debug the device information
                ///-----------------------------
                if (aLog == true)
                {
                    ///-----------------------------
                    /// Connect
                    ///-----------------------------
                    try
                    {
                        // The inner catch logs any failure and swallows it, so the caller never
                        // sees it. The outer finally still disconnects, even when the connect
                        // result was not Connected.
                        try
                        {
                            var vConnectionResult = await ConnectToDevice(aDevice, true);

                            // Services are listed only on a Connected result; any other result
                            // goes straight to the disconnect in the finally.
                            if (vConnectionResult == BLEConnectResultEnum.Connected)
                            {
                                var vServices = await aDevice.GetServicesAsync();

                                if (vServices != null)
                                {
                                    foreach (var i in vServices)
                                    {
                                        var s = KnownServices.Lookup(i.Id);

                                        // Only the service whose Id equals KxServiceUUID is
                                        // dumped; every other service is skipped. The Guid is
                                        // parsed again from the string on each pass of the loop.
                                        if (i.Id == new Guid(KxServiceUUID))
                                        {
                                            TimeStampDebug(string.Format("Device: {0}", aDevice.Id));
                                            TimeStampDebug("Device: " + aDevice.Name);
                                            TimeStampDebug(string.Format("Device: {0}", aDevice.Rssi));
                                            TimeStampDebug(string.Format("Device: {0}", aDevice.State));

                                            // Each advertisement record is logged through its own
                                            // string form.
                                            foreach (var j in aDevice.AdvertisementRecords)
                                            {
                                                TimeStampDebug("Device: " + j);
                                            }

                                            TimeStampDebug(string.Format("Device Service  : {0}", i.Id));
                                            TimeStampDebug("Device Service  : " + s.Name);

                                            var vCharacteristics = await i.GetCharacteristicsAsync();
                                            if (vCharacteristics != null)
                                            {
                                                foreach (var k in vCharacteristics)
                                                {
                                                    TimeStampDebug(string.Format("Device Serv Char: {0}", k.Id));

                                                    var c = KnownCharacteristics.Lookup(k.Id);

                                                    TimeStampDebug("Device Serv Char name: " + c.Name);
                                                    TimeStampDebug("Device Serv Char uiid: " + k.Uuid);

                                                    // Only characteristics that report CanRead are read;
                                                    // the rest log just their Id, name and Uuid.
                                                    if (k.CanRead)
                                                    {
                                                        // Listen as KX Site endpoint for Unattended ID from the Reader device
                                                        var vByteArray = await ReadCharacteristic(k, true);

                                                        string vCharacteristicValue = Encoding.UTF8.GetString(vByteArray);

                                                        // This comes down to an empty string or a length of
                                                        // at most two characters. For example, a single byte
                                                        // decodes to a one-character string, so it is logged
                                                        // as "0x" plus its hex bytes rather than as text.
                                                        if (string.IsNullOrEmpty(vCharacteristicValue) || (!string.IsNullOrEmpty(vCharacteristicValue) && vCharacteristicValue.Length <= 2))
                                                        {
                                                            vCharacteristicValue = string.Format("0x{0}", StringHelper.BytesToHex(vByteArray, " "));
                                                        }

                                                        TimeStampDebug("Device Serv Char value: " + vCharacteristicValue);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // An empty log line marks the end of one device's dump.
                                TimeStampDebug("");
                            }
                        }
                        catch (Exception vException)
                        {
                            TimeStampDebug("UpdateForReader: " + vException.Message);
                        }
                    }
                    finally
                    {
                        ///-----------------------------
                        /// Disconnect
                        ///-----------------------------
                        await DisconnectFromDevice(aDevice, true);
                    }
                }

                ///-----------------------------
                /// If Devices are all ready created, just do an update
                ///-----------------------------
                SiteViewModel vSiteViewModel = mSiteViewModelList.FindSite(aDevice.Id);
                // The site is looked up by device Id. A device whose site is found never reaches
                // the record parsing below, even when no view model exists for it.
                if (vSiteViewModel != null)
                {
                    BluetoothDeviceViewModel vBluetoothDeviceViewModel = mSiteViewModelList.Find(aDevice.Id);
                    if (vBluetoothDeviceViewModel != null)
                    {
                        // The newest IDevice instance is stored on the view model before Refresh,
                        // so it holds the current advertisement rather than the one first seen.
                        vBluetoothDeviceViewModel.BaseItem.Device = aDevice;
                        vBluetoothDeviceViewModel.Refresh();

                        ///---------------------------------
                        /// KX : For records
                        ///---------------------------------
                        OnDeviceAdvertisedHandler?.Invoke(vBluetoothDeviceViewModel);

                        ///---------------------------------
                        /// KX : For UI selection
                        ///---------------------------------
                        AdvertisedDevice vAdvertisedDevice = vSiteViewModel.AdvertisedDeviceList
                            .FirstOrDefault(d => d.Device.Id == aDevice.Id);

                        // The first advertisement adds an entry stamped with the current time.
                        // Later ones only move LastAdvertisementTime forward, so this path adds at
                        // most one entry per device Id.
                        if (vAdvertisedDevice == null)
                        {
                            vSiteViewModel.AdvertisedDeviceList.Add(new AdvertisedDevice(aDevice, DateTime.Now));
                        }
                        else
                        {
                            vAdvertisedDevice.LastAdvertisementTime = DateTime.Now;
                        }

                        // ConcurrentList.Remove returns the list, and that result is assigned back
                        // to the field. The device leaves the discovered list once its view model
                        // exists.
                        mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);
                    }

                    // Returns whether or not a view model was found, so a known site always ends
                    // processing here.
                    return;
                }

                ///-----------------------------
                /// Handle new devices
                ///-----------------------------
                bool vIsConnectable = false;
                // Stays false unless a CompleteLocalName record unserializes as valid, and in that
                // case UpdateDetectedReader is never called. A later name record that is invalid
                // sets it back to false.
                bool vIsRecognized = false;
                string vProductId = string.Empty;
                byte vReaderStatus = 0;
                byte[] vMasterModuleSN = null;
                byte[] vReaderSN = null;
                int vRecordCount = 0;
                StringBuilder vReadData = new StringBuilder();

                // Records are taken in the order they were advertised, and that order matters
                // because UpdateDetectedReader is called inside this loop.
                foreach (var i in aDevice.AdvertisementRecords)
                {
                    vRecordCount++;
                    // Each record adds a "::Record Type [n]" entry followed by a "::Record Data
                    // [n]" entry, so the text numbers the records from 1.
                    vReadData.AppendFormat("::Record Type [{0}]: {1}", vRecordCount, i.Type);

                    string vData;
                    switch (i.Type)
                    {
                        case AdvertisementRecordType.CompleteLocalName:
                            vData = Encoding.UTF8.GetString(i.Data);

                            // The unserializer fills vProductId and the reader fields by ref. Their values
                            // are only used once it reports a valid name.
                            bool vIsValidAdvName = KxAdvertisementRecordUnserializer.Unserialize(i, ref vProductId, ref vReaderStatus, ref vMasterModuleSN, ref vReaderSN);

                            vIsRecognized = vIsValidAdvName;
                            break;

                        case AdvertisementRecordType.ShortLocalName:
                            vData = Encoding.UTF8.GetString(i.Data);
                            break;

                        case AdvertisementRecordType.UuidsComplete128Bit:
                            // Only exactly 16 bytes become a Guid. The byte-array constructor of
                            // Guid reads its first three groups little-endian, so the text differs
                            // from a plain hex dump. Any other length is shown as hex.
                            if (i.Data != null && i.Data.Length == 16)
                            {
                                var vUUID = new Guid(i.Data);
                                vData = "" + vUUID;
                            }
                            else
                            {
                                vData = string.Format("0x{0}", StringHelper.BytesToHex(i.Data, " "));
                            }
                            break;

                        case AdvertisementRecordType.IsConnectable:
                            // The device counts as connectable when the first byte is non-zero.
                            // Null or empty data gives false, and a later IsConnectable record
                            // overrides an earlier one.
                            if (i.Data != null && i.Data.Length > 0 && i.Data[0] > 0)
                            {
                                vIsConnectable = true;
                                vData = "true";
                            }
                            else
                            {
                                vIsConnectable = false;
                                vData = "false";
                            }
                            break;

                        default:
                            // Every record type without a case of its own is logged as "0x"
                            // followed by its hex bytes.
                            vData = string.Format("0x{0}", StringHelper.BytesToHex(i.Data, " "));
                            break;
                    }

                    vReadData.AppendFormat("::Record Data [{0}]: {1}", vRecordCount, vData);

                    if (vIsRecognized)
                    {
                        // This runs once for every record from the recognised name record onward,
                        // not once per device. Each call sees only the records read so far, so
                        // vIsConnectable and vReadData reflect just those; an IsConnectable record after
                        // the name record triggers a second call with the updated flag.
                        await UpdateDetectedReader(aDevice, vMasterModuleSN, vReaderSN, vProductId, vIsConnectable, vReaderStatus, vReadData.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// ShowSitesPinnedDoors runs first. BeginInvokeOnMainThread only queues the clear and does
        /// not wait for it, so the list may be cleared after scanning has already started.
        /// </summary>
        public async Task StartListening(int aScanTimeOut, bool aClearDeviceList, string wantedServiceUUID)
        {
            ShowSitesPinnedDoors();

            if (aClearDeviceList == true)
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        mSiteViewModelList.ClearDeviceLists();
                    }
                    catch (Exception vException)
                    {
                        // The exception is logged here, because an exception thrown inside the
                        // queued action could not reach the caller.
                        TimeStampDebug("ScanForDevices exception: " + vException.Message);
                    }
                });

            // A scan starts only if Bluetooth is on and no scan is already running; otherwise the
            // method returns without error or log.
            if (mBluetooth.IsOn && !mBluetooth.Adapter.IsScanning)
            {
                await StartScanning(aScanTimeOut, wantedServiceUUID);
            }
        }

        #region Declarations
        /// <summary>
        /// These delegate types describe the callbacks this class raises. For example, the view
        /// model passed to OnDeviceAdvertisedHandler above has the same shape as the
        /// DeviceAdvertiseDelegate parameter.
        /// </summary>
        public delegate void BluetoothStateDelegate(BluetoothState aBluetoothState);

        public delegate void CredentialErrorDelegate(string aErrorMessage);

        public delegate void DeviceAdvertiseDelegate(BluetoothDeviceViewModel aBluetoothDeviceViewModel);

        public delegate void LocationStateDelegate(bool aIsLocationEnabled);

        public delegate void SiteIDChangedDelegate();

        public delegate void SpeechEnabledDelegate(bool aEnabled);

        public delegate void SpeechIsListeningDelegate(bool aIsListening);

        public delegate void SpeechTextDelegate(string aText);

        public delegate void UpdateViewDelegate();
        #endregion

        /// <summary>
        /// Scanning is stopped and awaited before the clear is queued. Unlike StartListening, it
        /// also empties the site list itself, through the SiteViewModelList property.
        /// </summary>
        public async Task StopListening(bool aDeleteDevicelist)
        {
            await StopScanning();

            if (aDeleteDevicelist == true)
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        SiteViewModelList.ClearDeviceLists();
                        SiteViewModelList.Clear();
                    }
                    catch (Exception vException)
                    {
                        TimeStampDebug("StopScan exception: " + vException.Message);
                    }
                });
        }

        /// <summary>
        /// Returns true only if WriteAsync reports success and starting updates does not throw. Any
        /// exception is logged and turned into false. aCancelTimeout is passed to CancelAfter, so
        /// its unit is milliseconds.
        /// </summary>
        public async Task<bool> WriteCharacteristicValueToDevice(byte[] aByteArray, Plugin.BLE.Abstractions.Contracts.ICharacteristic aCharacteristic, bool aInBackground, int aCancelTimeout)
        {
            CancellationTokenSource vCancellationTokenSource = new CancellationTokenSource();

            bool vReturn = false;

            try
            {
                // A null or empty array returns false before any shared state changes. The finally
                // block still runs, though: it hides the loading dialog, and for an updatable
                // characteristic it unsubscribes and stops updates.
                if (aByteArray == null || (aByteArray != null && aByteArray.Length == 0))
                {
                    return false;
                }

                ///---------------------------------
                /// We need a Characteristic object create
                /// If we want to use delegate
                ///---------------------------------
                mCharacteristicUpdateWrite = aCharacteristic;

                if (aCharacteristic.CanUpdate)
                {
                    ///---------------------------------
                    /// We're expecting a response after the write operation
                    /// Delegate will set the flag when got responds
                    ///---------------------------------
                    mReadCharacteristicReady = 0;

                    aCharacteristic.ValueUpdated += OnWriteCharacteristic_ValueUpdated;
                }

                if (!aInBackground)
                {
                    mUserDialogs.ShowLoading("Writing characteristic value");
                }

                // The timer starts here, so only the WriteAsync below runs under it. For example,
                // 5000 lets the write run for five seconds. If the write ends in an exception, the
                // catch returns false.
                vCancellationTokenSource.CancelAfter(aCancelTimeout);

                TimeStampDebug("Writing Characteristic: " + aCharacteristic.Uuid);

                bool vWriteSucceeded = await aCharacteristic.WriteAsync(aByteArray, vCancellationTokenSource.Token);

                TimeStampDebug("Writing Characteristic done: " + aCharacteristic.Uuid + "  Bytes: " + StringHelper.BytesToHex(aCharacteristic.Value, ""));

                if (vWriteSucceeded == true)
                {
                    if (aCharacteristic.CanUpdate)
                    {
                        TimeStampDebug("Write Updating Characteristic: " + aCharacteristic.Uuid);

                        // Notifications start only after a successful write. The finally block
                        // stops them and unsubscribes straight away, so updates are seen only in
                        // the short time between these two points.
                        await aCharacteristic.StartUpdatesAsync();

                        TimeStampDebug("Write Updating Characteristic done: " + aCharacteristic.Uuid);
                    }

                    vReturn = true;
                }
            }
            catch (Exception vException)
            {
                // In the foreground, the loading dialog is hidden before the alert so that both
                // are not on screen together. The finally block then calls HideLoading a second
                // time.
                if (!aInBackground)
                {
                    mUserDialogs.HideLoading();

                    await mUserDialogs.AlertAsync(vException.Message);
                }

                TimeStampDebug("Write Characteristic : " + aCharacteristic.Uuid + " Exception: " + vException.Message);

                // The finally block still runs after this return, so the cleanup and the token
                // disposal happen on the failure path too.
                return false;
            }
            finally
            {
                if (!aInBackground)
                {
                    mUserDialogs.HideLoading();
                }

                if (aCharacteristic.CanUpdate)
                {
                    // The handler is detached here, even when the write failed, so it stays
                    // subscribed only for the duration of this call.
                    aCharacteristic.ValueUpdated -= OnWriteCharacteristic_ValueUpdated;

                    await aCharacteristic.StopUpdatesAsync();
                }

                // Cancelling and then disposing releases the CancelAfter timer; setting the local
                // to null has no effect outside this method.
                vCancellationTokenSource?.Cancel();
                vCancellationTokenSource?.Dispose();
                vCancellationTokenSource = null;
            }

            return vReturn;
        }
    }
}
