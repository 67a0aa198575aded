/*
 * Runs Bluetooth LE work for door readers through the Plugin.BLE adapter: it starts and stops
 * scans, keeps each site's pinned door readers on screen, connects to and disconnects from a
 * device, and reads the reader's service. Every path that starts an adapter scan first calls
 * ShowSitesPinnedDoors, so stored pinned readers are listed before any advertisement is handled.
 * The public Task-returning methods do their work inside Task.Run, and changes to
 * SiteViewModelList are posted to the main thread with Device.BeginInvokeOnMainThread.
 * ConnectToDevice and DisconnectFromDevice confirm the resulting device state through WaitFor's
 * polling. Each method that creates a CancellationTokenSource cancels and disposes it in finally.
 */
using Dralelin.Logging;
using Bluetooth.Dralelin.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Threading;
using System.Linq;
using Acr.UserDialogs;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;
using Plugin.Fingerprint.Abstractions;

namespace Bluetooth.Dralelin
{
    //*********************************************************
    // DralelinBle
    //*********************************************************
    public partial class DralelinBle: IDisposable
    {
        //*********************************************************
        // UpdateDoorUnlockingTriggerIfTwoReadersAssignedToSameDoor
        //*********************************************************
        private async void UpdateDoorUnlockingTriggerIfTwoReadersAssignedToSameDoor(BluetoothDeviceViewModel aDeviceVM)
        {
            // we try to find null serial number reader into already advertising readers for an unlocking trigger automatic updating
            if (aDeviceVM != null)
            {
                // Finds the stored reader by the Bluetooth device id of the advertising device (the
                // view model's id: a pinned door's view model may not hold the live device yet).
                var tmpReader = App.Database.ReaderItemList.FirstOrDefault(i => i.DeviceID == aDeviceVM.BaseItem.Id);
                // Without a stored reader for this device nothing changes, because the door lookup
                // below needs the reader's serial numbers and object id.
                if (tmpReader != null)
                {
                    // A door matches only when its master module serial, module serial and object
                    // id all equal the reader's. It then counts as shared only when both its side
                    // A and side B reader serials differ from EmptySN.
                    var tmpDoor = App.Database.DoorItemList.FirstOrDefault(i => 
                        i.GetMasterModuleSN().SequenceEqual(tmpReader.GetMasterModuleSN()) 
                        && i.GetModuleSN().SequenceEqual(tmpReader.GetModuleSN()) 
                        && i.ObjectID == tmpReader.ObjectID);
                    // do we have associated door and readers with non empty serial numbers ?
                    if (tmpDoor != null 
                        && !tmpDoor.GetReaderSNSideA().SequenceEqual(EmptySN)
                        && !tmpDoor.GetReaderSNSideB().SequenceEqual(EmptySN))
                    {
                        // is it an automatic or voice unlocking trigger
                        if (tmpReader.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Automatic || tmpReader.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Voice)
                        {
                            // change the unlocking trigger to touch
                            tmpReader.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Touch;
                            // The save completes before Refresh, so the view model redraws with
                            // the Touch trigger. Because the method is async void, callers get no
                            // task and cannot await the save.
                            await App.Database.SaveItemAsync(tmpReader);
                            // refresh the UI to reflect new unlocking trigger
                            aDeviceVM.Refresh();                        
                        }
                    }
                }
            }
        }

        //*********************************************************
        // DeviceDebug
        //*********************************************************
        private void DeviceDebug(IDevice aDevice)
        {
            // Writes a block framed by empty debug lines: device id, name, RSSI and connection
            // state, then the advertisement records.
            TimeStampDebug("");
            TimeStampDebug(String.Format("Kx Device Advertised: {0}", aDevice.Id));
            TimeStampDebug("Kx Device Advertised: " + aDevice.Name);
            TimeStampDebug(String.Format("Kx Device Advertised: {0}", aDevice.Rssi));
            TimeStampDebug(String.Format("Kx Device Advertised: {0}", aDevice.State));
            // Each record is printed through its ToString, one debug line apiece. A device with no
            // records prints only the header lines.
            foreach (AdvertisementRecord record in aDevice.AdvertisementRecords)
            {
                TimeStampDebug("Kx Device Advertised: " + record.ToString());
            }
            TimeStampDebug("");
        }

        //*********************************************************
        // CheckLocation
        //*********************************************************
        public void CheckLocation()
        {
            // Only Android reads the location setting here. On other platforms the method does
            // nothing, and mIsLocationEnabled keeps its previous value.
            if (Device.RuntimePlatform == "Android")
            {
                mIsLocationEnabled = mBluetooth.IsLocationEnabled();
                // The value is read on the caller's thread, but the handler call is posted to the
                // main thread, so it runs after this method returns.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // An exception thrown by a subscriber is caught and written to the debug log,
                    // so it does not escape the posted action.
                    try
                    {
                        OnLocationStateHandler?.Invoke(mIsLocationEnabled);
                    }
                    catch (Exception ex)
                    {
                        TimeStampDebug("StartScanning exception: " + ex.Message);
                    }
                });
            }
        }

        //*********************************************************
        // StartScanning
        //*********************************************************
        private Task StartScanning(int aScanTimeOut, string aWantedServiceUUID)
        {
            // The returned task ends when an early check exits, Bluetooth is off, or the awaited
            // scan call returns.
            return Task.Run(async () =>
            {
                // A disabled flag or a scan already in progress ends the task before any adapter
                // setting is touched, so a running scan keeps its own timeout and mode.
                if (!BackgroundScanningEnabled)
                {
                    TimeStampDebug("StartScanning: Background scanning is disabled");
                    return;
                }

                if (mBluetooth.Adapter.IsScanning)
                {
                    TimeStampDebug("StartScanning: Is already scanning");
                    return;
                }

                // With Bluetooth off nothing is scanned and the task still completes normally.
                if (mBluetooth.IsOn)
                {
                    CancellationTokenSource cts = new CancellationTokenSource();

                    try
                    {
                        // The 5000 ms token goes only to the filtered scan below. With a service
                        // UUID, the scan therefore ends after about 5 s even when aScanTimeOut is
                        // larger, for example 30000. The unfiltered branch has no token and runs
                        // until ScanTimeout.
                        cts.CancelAfter(5000);
                        TimeStampDebug("Starting scan for " + aWantedServiceUUID);
                        mBluetooth.Adapter.ScanTimeout = aScanTimeOut;
                        mBluetooth.Adapter.ScanMode = ScanMode.Balanced;
                        // Pinned readers are put on screen before the scan starts, so they are
                        // listed even before they advertise.
                        ShowSitesPinnedDoors();
                        if (!string.IsNullOrEmpty(aWantedServiceUUID))
                        {
                            // A malformed UUID string makes the Guid constructor throw. With no
                            // catch here, that faults the returned task, and finally still
                            // disposes the token.
                            Guid[] ids = { new Guid(aWantedServiceUUID) };
                            // The third argument, true, is allowDuplicatesKey, so repeated
                            // advertisements of the same device are reported.
                            await mBluetooth.Adapter.StartScanningForDevicesAsync(ids, null, true, cts.Token);
                        }
                        else
                        {
                            await mBluetooth.Adapter.StartScanningForDevicesAsync(null, null, true);
                        }
                        mlogger.Info("Bluetooth Scan started");
                    }
                    finally
                    {
                        // The source is cancelled and disposed whether the scan ended normally or
                        // threw.
                        cts?.Cancel();
                        cts?.Dispose();
                    }
                }
            }
            );
        }

        //*********************************************************
        // StopScanning
        //*********************************************************
        private async Task StopScanning()
        {
            // Stopping is skipped when Bluetooth is off or no scan is running, so a second call
            // does nothing and logs nothing.
            if (mBluetooth.IsOn && mBluetooth.Adapter.IsScanning == true)
            {
                await mBluetooth.Adapter.StopScanningForDevicesAsync();
                mlogger.Info("Bluetooth Stop scanning");
                TimeStampDebug("Stop scanning");
            }
        }

        //*********************************************************
        // StopScan
        //*********************************************************
        public Task StopScan(bool aDeleteDevicelist = false)
        {
            return Task.Run(async () =>
            {
                // The stop is awaited first, so the pending list is cleared only after
                // StopScanningForDevicesAsync has completed.
                await StopScanning();

                // The pending-advertisement list is always cleared after stopping, so the next
                // advertisement of each device is handled again; the device lists themselves are
                // cleared only on request.
                mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Clear(mKxDeviceDiscoveredList);

                // The clearing is posted to the main thread and not awaited, so the returned task
                // can finish before the device lists are empty.
                if (aDeleteDevicelist)
                {
                    Device.BeginInvokeOnMainThread(() => SiteViewModelList.ClearDeviceLists());
                }
            }
            );
        }

        //*********************************************************
        // ShowSitesPinnedDoors
        //*********************************************************
        public void ShowSitesPinnedDoors()
        { 
            // Outside simulation nothing is shown while Bluetooth is off. In simulation the
            // adapter state is ignored.
            if (!App.Simulation && !mBluetooth.IsOn)
            {
                return;
            }

            // All list work is posted to the main thread. The call therefore returns before any
            // reader is added, and the additions run after any clearing that was posted earlier.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // A null site list triggers an awaited UpdateList(true). If the list is still
                    // null afterwards, nothing is added and no update is raised.
                    if (App.Database.SiteItemList == null)
                    {
                         await App.Database.UpdateList(true);
                    }

                    bool bAtLeastOneReaderAdded = false;

                    if (App.Database.SiteItemList != null)
                    {
                        foreach (var site in App.Database.SiteItemList)
                        {
                            // An existing site view model is matched by master module serial
                            // alone, so a site already on screen gets its readers appended to its
                            // own device list.
                            var tmpSite = SiteViewModelList.FirstOrDefault(i => i.BaseItem.SiteItem.GetMasterModuleSN().SequenceEqual(site.GetMasterModuleSN()));
                            // Only this site's pinned readers are taken, sorted by Position. For
                            // example, readers at positions 2, 0 and 1 are added in the order 0,
                            // 1, 2. The ToList snapshot keeps the loop apart from later changes to
                            // ReaderItemList.
                            foreach (var reader in App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual (site.GetMasterModuleSN ()) && i.Pinned).OrderBy(x => x.Position).ToList())
                            {
                                // The site view model is created on the site's first pinned
                                // reader, so a site with no pinned readers never appears.
                                if (tmpSite == null)
                                {
                                    tmpSite = new SiteViewModel(new Site(site), BiometricAuthenticationType);
                                    SiteViewModelList.Add(tmpSite);
                                }

                                if (tmpSite != null)
                                {
                                    // find the door name for display
                                    var tmpDoor = App.Database.DoorItemList.FirstOrDefault(i => i.GetModuleSN().SequenceEqual(reader.GetModuleSN()) && i.ObjectID == reader.ObjectID);
                                    // A reader with no matching door is labelled with the generic
                                    // door text from AppResources.
                                    string tmpDoorName = AppResources.Door;
                                    if (tmpDoor != null)
                                    {
                                        tmpDoorName = tmpDoor.Name;
                                    }
                                    // The reader is added with a null device and
                                    // READER_UNKNOWN_STATUS. Its id, names, serials and minimum
                                    // RSSI values come from the stored reader.
                                    var added = tmpSite.DeviceViewModelList.Add(reader.DeviceID, null,
                                        true,
                                        tmpDoorName,
                                        reader.Name,
                                        reader.MasterModuleSN,
                                        reader.ModuleSN,
                                        reader.ObjectID,
                                        reader.ReaderSN,
                                        (byte)ReaderStatusEnum.READER_UNKNOWN_STATUS,
                                        reader.MinimumRssiQuality,
                                        reader.NFCMinimumRssiQuality,
                                        null);

                                    // When Add returns null, nothing about that reader is changed
                                    // and it does not count toward the update below.
                                    if (added != null)
                                    {
                                        // Simulated readers are shown as advertising. Real ones
                                        // start marked as not advertising.
                                        if (App.Simulation)
                                        {
                                            added.DeviceNotAdvertising = false;
                                        }
                                        else
                                        {
                                            added.DeviceNotAdvertising = true;
                                        }

                                        added.IsVisible = true;
                                        bAtLeastOneReaderAdded = true;
                                    }
                                }
                            }
                        }

                        // The view update and the speech recognition timer restart happen at most
                        // once per call, and only when at least one reader was added.
                        if (bAtLeastOneReaderAdded)
                        {
                            OnUpdateViewHandler?.Invoke();
                            RestartSpeechRecognitionTimer();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the posted work, including one from UpdateList, is only
                    // written to the debug log, since the caller has already returned.
                    TimeStampDebug("StopScan exception: " + ex.Message);
                }
            });
        }

        //*********************************************************
        // BackgroundScan
        //*********************************************************
        public Task<bool> BackgroundScan(int aScanTimeOut, bool aClearLastScanDevices, string aWantedServiceUUID)
        {
            return Task.Run(async () =>
            {
                // A disabled background scan returns true, the same value as a started scan.
                if (!BackgroundScanningEnabled)
                {
                    TimeStampDebug("Background scanning is disabled");
                    return true;
                }

                TimeStampDebug("Starting background scan");

                try
                {
                    // In simulation the pinned readers are shown even with Bluetooth off. When
                    // Bluetooth is also on and idle, ShowSitesPinnedDoors runs a second time
                    // below.
                    if (App.Simulation)
                    {
                        ShowSitesPinnedDoors();
                    }

                    // With Bluetooth off or a scan already running, nothing is started and the
                    // method still returns true.
                    if (mBluetooth.IsOn && mBluetooth.Adapter.IsScanning == false)
                    {
                        ShowSitesPinnedDoors();
                        mBluetooth.Adapter.ScanTimeout = aScanTimeOut;
                        mBluetooth.Adapter.ScanMode = ScanMode.Balanced;
                        if (!string.IsNullOrEmpty(aWantedServiceUUID))
                        {
                            Guid[] ids = { new Guid(aWantedServiceUUID) };
                            // No token is passed, so this scan lasts until the adapter's
                            // ScanTimeout. For example, an aScanTimeOut of 10000 gives about 10 s.
                            // True allows duplicate advertisements.
                            await mBluetooth.Adapter.StartScanningForDevicesAsync(ids, null, true);
                        }
                        else
                        {
                            await mBluetooth.Adapter.StartScanningForDevicesAsync(null, null, true);
                        }
                        mlogger.Info("Bluetooth Scan started");
                    }
                }
                catch (Exception ex)
                {
                    mlogger.Error("Background scan exception: ::{0}", ex.Message);                    
                    TimeStampDebug("Background scan exception: " + ex.Message);
                    // False is returned only when an exception reaches this catch, such as from a
                    // malformed service UUID or a failing scan call.
                    return false;
                }

                return true;
                }
            );
        }

        //*********************************************************
        // ScanForDevices
        //*********************************************************
        public Task ScanForDevices(
            int aScanTimeOut = 30000, 
            string wantedServiceUUID = null, 
            bool aClearDeviceList = false)
        {
            return Task.Run(async () =>
            {
                // With aClearDeviceList the device lists are cleared once more. The two posts
                // below clear the sites and device lists on every call anyway.
                if (aClearDeviceList)
                {
                    Device.BeginInvokeOnMainThread(() => SiteViewModelList.ClearDeviceLists());
                }

                // remove all sites from display
                Device.BeginInvokeOnMainThread(() => SiteViewModelList.Clear());
                // remove all devices from display
                Device.BeginInvokeOnMainThread(() => SiteViewModelList.ClearDeviceLists());

                try
                {
                    // The pinned-reader work is posted after the clearing posts above, so it fills
                    // the emptied lists.
                    ShowSitesPinnedDoors();
                    // Unlike StartScanning and BackgroundScan, this path checks neither
                    // BackgroundScanningEnabled, the Bluetooth state nor a running scan. It uses
                    // LowLatency mode and passes no duplicate flag or token, so it runs until
                    // ScanTimeout, 30000 ms by default.
                    mBluetooth.Adapter.ScanTimeout = aScanTimeOut;
                    mBluetooth.Adapter.ScanMode = ScanMode.LowLatency;
                    if (!string.IsNullOrEmpty(wantedServiceUUID))
                    {
                        Guid[] ids = { new Guid(wantedServiceUUID) };
                        await mBluetooth.Adapter.StartScanningForDevicesAsync(ids);
                    }
                    else
                    {
                        await mBluetooth.Adapter.StartScanningForDevicesAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is only written to the debug log, and the returned task
                    // completes normally.
                    TimeStampDebug(ex.Message);
                }
            }
            );
        }

        //*********************************************************
        // GetBluetoothState
        //*********************************************************
        private string GetBluetoothState(BluetoothState aState)
        {
            // Maps each adapter state to a display name. Unknown and any value outside the listed
            // cases both give "Unknow".
            switch (aState)
            {
                case BluetoothState.Unknown:
                    return "Unknow";
                case BluetoothState.Unavailable:
                    return "Unavailable";
                case BluetoothState.Unauthorized:
                    return "Unauthorized";
                case BluetoothState.TurningOn:
                    return "TurningOn";
                case BluetoothState.On:
                    return "On";
                case BluetoothState.TurningOff:
                    return "TurningOff";
                case BluetoothState.Off:
                    return "Off";
                default:
                    return "Unknow";
            }
        }

        //*********************************************************
        // Bluetooth_StateChanged
        //*********************************************************
        private void Bluetooth_StateChanged(object sender, BluetoothStateChangedArgs e)
        {
            // Logs the change and forwards the new state unchanged to OnBluetoothStateHandler, on
            // whichever thread raised the event.
            mlogger.Info("Bluetooth state changed: {0}", e.NewState);
            TimeStampDebug(String.Format("Bluetooth state changed to {0}", e.NewState));
            TimeStampDebug("");
            OnBluetoothStateHandler?.Invoke(e.NewState);
        }

        //*********************************************************
        // Location_StateChanged
        //*********************************************************
        private void Location_StateChanged(object sender, Plugin.BLE.Abstractions.EventArgs.LocationStateChangedEventArgs e)
        {
            // Feeds the same OnLocationStateHandler that CheckLocation invokes. Here it runs on
            // the raising thread with no try/catch around the call.
            mlogger.Info("Location state changed: {0}", e.NewState);
            TimeStampDebug(String.Format("Location state changed to {0}", e.NewState));
            TimeStampDebug("");
            OnLocationStateHandler?.Invoke(e.NewState);
        }

        //*********************************************************
        // WaitfFor
        //*********************************************************
        public Task<bool> WaitFor(IDevice aDevice, DeviceState aDeviceState)
        {
            // Polls the device state every 250 ms until it equals aDeviceState or the limit
            // passes. The result comes from a final check after the loop, so a state reached
            // during the last delay still counts.
            return Task.Run(async () =>
            {
                CancellationTokenSource cts = new CancellationTokenSource();

                try
                {
                    TimeStampDebug(String.Format("Waiting for Device State: {0}", aDeviceState));
                    // The limit is 1000 ms, or 2000 ms when waiting for Disconnected. With 1000 ms
                    // the loop runs about four 250 ms delays before the token fires.
                    int iMaxWaitingForPairingDelay = 1000; // time in ms
                    if (aDeviceState == DeviceState.Disconnected)
                    {
                        // this is needed because of xamarin bug on disconnect device or application (when charing on charging station) if slow
                        iMaxWaitingForPairingDelay = 2000;
                    }
                    cts.CancelAfter(iMaxWaitingForPairingDelay);
                    // The state is checked before the first delay, so a device already in the
                    // wanted state returns true at once.
                    while (aDevice.State != aDeviceState && cts.IsCancellationRequested == false)
                    {
                        await Task.Delay(250);
                    }

                    if (aDevice.State == aDeviceState)
                    {
                        TimeStampDebug(String.Format("Waiting for Device State Done: {0}", aDeviceState));
                        return true;
                    }
                    else
                    {
                        TimeStampDebug(String.Format("Waiting for Device State Failed: {0}", aDeviceState));
                    }
                    return false;
                }
                finally
                {
                    cts?.Cancel();
                    cts?.Dispose();
                }
            }
            );
        }

        //*********************************************************
        // ConnectToDevice
        //*********************************************************
        public Task<BLEConnectResultEnum> ConnectToDevice(IDevice aDevice, bool aInBackground = false)
        {
            return Task.Run(async () =>
            {
                // With Bluetooth off no connection is tried, and NotAvailable is returned.
                if (mBluetooth.IsOn == false)
                {
                    return BLEConnectResultEnum.NotAvailable;
                }
                bool isPlatformAndroid = Device.RuntimePlatform == "Android";
                // contrary to Android, on Apple devices Device state can change on bonding (connection process)
                // on Apple on auto re-connection, if the device is bonded, we do not need to connect to it
                if (isPlatformAndroid == false && aDevice.State == DeviceState.Connected)
                {
                    return BLEConnectResultEnum.Connected;
                }
                // Failed remains the result when the connect call returns but WaitFor does not see
                // Connected within 1000 ms.
                BLEConnectResultEnum lResult = BLEConnectResultEnum.Failed;                
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                try
                {
                    // mConnectToDeviceTimeOut bounds the connect call. When it fires, the
                    // cancellation reaches the catch below and is logged as a timeout.
                    tokenSource.CancelAfter(mConnectToDeviceTimeOut);
                    // The progress dialog is shown only when neither this call nor the class is in
                    // background mode. Both flags are read again in the catch and in finally.
                    if (aInBackground == false && InBackground == false)
                    {
                        // The dialog's Cancel cancels the same token as the timeout, so a user
                        // cancel also reaches the catch as a cancellation.
                        ProgressDialogConfig progressConfig = new ProgressDialogConfig()
                        {
                            Title = String.Format("Connecting to '{0}'", aDevice.Id),
                            CancelText = "Cancel",
                            IsDeterministic = false,
                            OnCancel = tokenSource.Cancel
                        };

                        // The using block disposes the progress dialog when the wait ends or an
                        // exception leaves the block.
                        using (var progress = mUserDialogs.Progress(progressConfig))
                        {
                            progress.Show();
                            // Android connects with autoConnect false and other platforms with
                            // autoConnect true. Both pass true as the second flag.
                            if (isPlatformAndroid)
                            {
                                await mBluetooth.Adapter.ConnectToDeviceAsync(aDevice, new ConnectParameters(false, true), tokenSource.Token);
                            }
                            else
                            {
                                await mBluetooth.Adapter.ConnectToDeviceAsync(aDevice, new ConnectParameters(true, true), tokenSource.Token);
                            }

                            // A returned connect call alone is not success. The state must also
                            // read Connected within WaitFor's 1000 ms.
                            if (await WaitFor(aDevice, DeviceState.Connected) == true)
                            {
                                lResult = BLEConnectResultEnum.Connected;
                            }
                        }
                    }
                    else
                    {
                        // This background branch does the same connect and wait as above, without
                        // any dialog.
                        if (isPlatformAndroid)
                        {
                            await mBluetooth.Adapter.ConnectToDeviceAsync(aDevice, new ConnectParameters(false, true), tokenSource.Token);
                        }
                        else
                        {
                            await mBluetooth.Adapter.ConnectToDeviceAsync(aDevice, new ConnectParameters(true, true), tokenSource.Token);
                        }

                        if (await WaitFor(aDevice, DeviceState.Connected) == true)
                        {
                            lResult = BLEConnectResultEnum.Connected;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // In the foreground, the alert with the exception message is awaited before a
                    // result is chosen, so the task stays pending while the alert is open.
                    if (!(aInBackground || InBackground))
                    {
                        await mUserDialogs.AlertAsync(ex.Message, "Connection error");
                    }
                    // BCL library bug, on TimeOut we have a task canceled exception
                    if (ex is TaskCanceledException)
                    {
                        mlogger.Warn("ConnectToDevice:  Timeout::{0}::Id: {1}::Name: {2}", ex.Message, aDevice.Id, aDevice.Name);
                    }
                    else
                    {
                        mlogger.Error("ConnectToDevice: ::{0}::Id: {1}::Name: {2}", ex.Message, aDevice.Id, aDevice.Name);
                        // Only an exact message match gives the dedicated 133 result. Every other
                        // exception, cancellations included, returns Error.
                        if (!string.IsNullOrEmpty (ex.Message) && ex.Message == "GattCallback error: 133")
                        {
                            return BLEConnectResultEnum.AndroidGattError_133;
                        }
                    }
                    TimeStampDebug("ConnectToDevice: " + ex.Message);
                    return BLEConnectResultEnum.Error;
                }
                finally
                {
                    // In the foreground, HideLoading runs on every exit.
                    if (!(aInBackground || InBackground))
                    {
                        mUserDialogs.HideLoading();
                    }
                    if (tokenSource != null)
                    {
                        tokenSource.Cancel();
                        tokenSource.Dispose();
                        tokenSource = null;
                    }
                }
                // Reached only without an exception, so the result here is either Connected or
                // Failed.
                return lResult;
            }
            );
        }

        //*********************************************************
        // DisconnectFromDevice
        //*********************************************************
        public Task<bool> DisconnectFromDevice(IDevice aDevice, bool aInBackground = false)
        {
            return Task.Run(async () =>
            {
                // With Bluetooth off the result is false and no disconnect is tried.
                if (mBluetooth.IsOn == false)
                {
                    return false;
                }

                // The result stays false on every platform when the device is already
                // Disconnected.
                bool lResult = false;
                
                CancellationTokenSource tokenSource = new CancellationTokenSource();

                try
                {
                    tokenSource.CancelAfter(mDisconnectFromDeviceTimeOut);
                    if (!(aInBackground || InBackground))
                    {
                        // The loading text shows the device id. It is hidden in finally under the
                        // same foreground test.
                        mUserDialogs.ShowLoading(String.Format("Disconnecting {0}...", aDevice.Id));
                    }
                    // Only on Android does the result wait for the Disconnected state; on other
                    // platforms a disconnect that returns counts as success.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if (aDevice.State != DeviceState.Disconnected)
                        {
                            await mBluetooth.Adapter.DisconnectDeviceAsync(aDevice);
                            // WaitFor allows up to 2000 ms for Disconnected, so the result is
                            // false if the state still differs then.
                            lResult = await WaitFor(aDevice, DeviceState.Disconnected);
                        }
                    }
                    else
                    {
                        if (aDevice.State != DeviceState.Disconnected)
                        {
                            await mBluetooth.Adapter.DisconnectDeviceAsync(aDevice);
                            // On other platforms, a disconnect call that returns is enough for
                            // true.
                            lResult = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // BCL library bug, on TimeOut we have a task canceled exception
                    if (ex is TaskCanceledException)
                    {
                        mlogger.Warn("DisconnectFromDevice: Timeout ::{0}::Id: {1}::Name: {2}", ex.Message, aDevice.Id, aDevice.Name);
                    }
                    else
                    {
                        mlogger.Error("DisconnectFromDevice: ::{0}::ID: {1}::Name: {2}", ex.Message, aDevice.Id, aDevice.Name);
                        TimeStampDebug("DisconnectFromDevice: " + ex.Message);
                    }
                    // In the foreground, the alert is awaited before false is returned, so the
                    // task stays pending while it is open.
                    if (!(aInBackground || InBackground))
                    {
                        await mUserDialogs.AlertAsync(ex.Message, "Disconnect error");
                    }
                    return false;
                }
                finally
                {
                    if (!(aInBackground || InBackground))
                    {
                        mUserDialogs.HideLoading();
                    }

                    if (tokenSource != null)
                    {
                        tokenSource.Cancel();
                        tokenSource.Dispose();
                        tokenSource = null;
                    }
                }
                // Reached only without an exception.
                return lResult;
            }
            );
        }

        //*********************************************************
        // GetReaderService
        //*********************************************************
        public Task<IService> GetReaderService(IDevice aDevice, BluetoothDeviceViewModel aVM, DateTime aStartTime)
        {
            // Reads the device's services within a 1000 ms budget and returns the one whose id
            // equals KxServiceUUID. Every failure path returns null.
            return Task.Run(async () =>
            {
                CancellationTokenSource cts = new CancellationTokenSource();
                try
                {
                    IEnumerable<IService> services = null;
                    // This single 1000 ms limit covers all attempts and their 250 ms pauses, and
                    // it is also passed to GetServicesAsync.
                    cts.CancelAfter(1000);
                    byte retryCount = 0;
                    // The loop keeps trying while no services came back, up to 4 attempts
                    // (retryCount 0..3 pass, the fifth check breaks), and ends once the 1000 ms
                    // token has fired.
                    while (cts.IsCancellationRequested == false && (services == null || (services != null && services.Count() == 0)))
                    {
                        if (retryCount++ >= 4)
                        {
                            break;
                        }
                        // this operation always has a reader cache, data always up to date
                        services = await aDevice.GetServicesAsync(cts.Token);
                        // Elapsed time is measured from the caller's aStartTime, so logs show time
                        // since that start, not since this method began.
                        var dt = DateTime.Now - aStartTime;
                        TimeStampDebug(string.Format("Reading services: Elapsed time: {0}.{1} s, Retry Count {2}", dt.Seconds, dt.Milliseconds, retryCount));
                        // The pause follows every attempt, successful or not, so a first-try
                        // success still costs 250 ms before the loop ends.
                        await Task.Delay(250);
                    }
                    // Logs print the Seconds and Milliseconds parts of this span. The logger pads
                    // milliseconds to three digits, so 1 s and 50 ms logs as 1.050 s.
                    var eltime = DateTime.Now - aStartTime;
                    if (services != null)
                    {
                        // An empty list remains when the attempts or the time limit ran out. In
                        // that case the view model's opening-door status is reset and null is
                        // returned.
                        if (services.Count() == 0)
                        {
                            cts.Cancel();
                            TimeStampDebug(string.Format("Failed: no service found: Elapsed time: {0}.{1} s", eltime.Seconds, eltime.Milliseconds));
                            if (aVM != null)
                            { 
                                mlogger.Warn("Failed to read: no service found::Elapsed time: {0}.{1:000} s::Site Id: {2}::Reader Id: {3}", 
                                    eltime.Seconds, 
                                    eltime.Milliseconds, 
                                    StringHelper.BytesToHex(aVM.GetMasterModuleSN(), "-"), 
                                    StringHelper.BytesToHex(aVM.GetReaderSN(), "-"));
                                aVM.ResetOpeningDoorStatus();
                            }
                            else
                            { 
                                mlogger.Warn("Failed to read: no service found::Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds);
                            }
                            return null;
                        }
                        else
                        {
                            Guid KxService = new Guid(KxServiceUUID);
                            // FirstOrDefault gives null when no service has the KxServiceUUID id.
                            // That null is returned after the same success log.
                            var TargetService = services.FirstOrDefault(i => i.Id == KxService);                                                        
                            TimeStampDebug(string.Format("Reading services done: Elapsed time: {0}.{1} s", eltime.Seconds, eltime.Milliseconds));
                            if (aVM != null)
                            { 
                                mlogger.Info("Reading services done::Elapsed time: {0}.{1:000} s::Site Id: {2}::Reader Id: {3}",
                                    eltime.Seconds,
                                    eltime.Milliseconds,
                                    StringHelper.BytesToHex(aVM.GetMasterModuleSN(), "-"), 
                                    StringHelper.BytesToHex(aVM.GetReaderSN(), "-"));
                            }
                            else
                            { 
                                mlogger.Info("Reading services done::Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds);
                            }
                            return TargetService;
                        }
                    }
                    else
                    {
                        // services is still null only when no call returned a list. This path
                        // logs, resets and returns just like the empty case.
                        cts.Cancel();
                        TimeStampDebug(string.Format("Failed: no service found: Elapsed time: {0}.{1} s", eltime.Seconds, eltime.Milliseconds));
                        if (aVM != null)
                        { 
                            mlogger.Warn("Failed to read: no service found::Elapsed time: {0}.{1:000} s::Site Id: {2}::Reader Id: {3}", 
                                eltime.Seconds, 
                                eltime.Milliseconds, 
                                StringHelper.BytesToHex(aVM.GetMasterModuleSN(), "-"), 
                                StringHelper.BytesToHex(aVM.GetReaderSN(), "-"));
                            aVM.ResetOpeningDoorStatus();
                        }
                        else
                        { 
                            mlogger.Warn("Failed to read: no service found::Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds);
                        }
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, including a cancellation when the 1000 ms limit fires during
                    // GetServicesAsync, are logged and give null. Unlike the empty case, the view
                    // model's status is not reset here.
                    var extime = DateTime.Now - aStartTime;
                    TimeStampDebug(string.Format("Reading services exception:  Elapsed time: {0}.{1} s,  {2}", extime.Seconds, extime.Milliseconds, ex.Message));
                    if (aVM != null)
                    { 
                        mlogger.Warn("Reading Services::Elapsed time: {0}.{1:000} s::Site Id: {2}::Reader Id: {3}::Message: {4}", 
                        extime.Seconds, 
                        extime.Milliseconds, 
                        StringHelper.BytesToHex(aVM.GetMasterModuleSN(), "-"), 
                        StringHelper.BytesToHex(aVM.GetReaderSN(), "-"),
                        ex.Message);
                    }
                    else
                    { 
                        mlogger.Warn("Reading Services::Elapsed time: {0}.{1:000} s::Message: {2}", extime.Seconds, extime.Milliseconds, ex.Message);
                    }
                    return null;
                }
                finally
                {
                    // The token is cancelled and disposed on every exit. Cancelling it again after
                    // an earlier Cancel has no further effect.
                    cts?.Cancel();
                    cts?.Dispose();
                }
            });                        
        }
    }
}
