/*
 * Runs one door-open attempt against a BLE reader. It serializes attempts behind a connection
 * semaphore and finds the site key by the reader's master module serial. On Android it manages
 * bonding for touch-triggered readers. It then connects, finds the reader service and
 * characteristics, reads the door and site labels, writes the open request with the site's
 * credential token and reads the reply. Flags on the view model (InProcess, IsOpeningDoor,
 * FailButtonIsVisible, ReaderStatus, IsOnceUnlockAutomatically) drive the UI throughout. Every
 * exit releases the semaphore itself, and once background scanning has been switched off, every
 * later exit switches it back on.
 */
using Plugin.BLE.Abstractions.Contracts;
using System.Threading.Tasks;
using System.Linq;
using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;
using Bluetooth.Dralelin.ViewModels;
using Bluetooth.Dralelin.Database;
using System.Security.Principal;
using Rg.Plugins.Popup.Services;
using System.Reflection;
using System.Dynamic;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;
using System.Runtime.ExceptionServices;

namespace Bluetooth.Dralelin
{
    public partial class DralelinBle : IDisposable
    {
        /// <summary>
        /// Updates itemVM in place and returns nothing. automaticTrigger and bypassTrigger decide
        /// how IsOnceUnlockAutomatically is reset before connecting and set again afterwards.
        /// </summary>
        public async Task OpenDoor(BluetoothDeviceViewModel itemVM, bool automaticTrigger = false, bool bypassTrigger = false, bool pairingEnabled = false)
        {
            // Waits at most 10,000 ms for the connection semaphore, and the release timer starts
            // right after. Without it another connection is still running, so nothing is done.
            var connectSemaphoreAcquired = await mConnectSemaphore.WaitAsync(10 * 1000);
            if (!connectSemaphoreAcquired)
                return;
            mReleaseConnectionSemaphoreTimer.Start();
            try
            {
                // A null itemVM skips both the per-door preparation here and the connection block
                // below.
                if (itemVM != null)
                {
                    // In simulation mode no BLE traffic happens. The unlock button is shown after
                    // 1000 ms and swapped for the fail button after another 1000 ms, so the run
                    // takes about 2 s, and the method returns early.
                    if (App.Simulation)
                    {
                        itemVM.IsOpeningDoor = true;
                        await Task.Delay(1000);
                        itemVM.UnlockButtonIsVisible = true;
                        await Task.Delay(1000);
                        itemVM.UnlockButtonIsVisible = false;
                        itemVM.FailButtonIsVisible = true;
                        itemVM.IsOpeningDoor = false;
                        BackgroundScanningEnabled = true;
                        ReleaseConnectSemaphore();
                        return;
                    }

                    // A door that is not advertising returns before InProcess is set, so the UI is
                    // never marked busy for it.
                    if (itemVM.DeviceNotAdvertising)
                    {
                        BackgroundScanningEnabled = true;
                        ReleaseConnectSemaphore();
                        return;
                    }

                    // InProcess stays true until one of the later exits clears it.
                    itemVM.InProcess = true;

                    // A manual trigger, or an automatic trigger with bypass, clears the once-only
                    // flag. A plain automatic trigger (true, false) leaves its earlier value
                    // unchanged. With (true, true), the flag is cleared here and set to true again
                    // just before connecting.
                    if (automaticTrigger && bypassTrigger)
                    {
                        itemVM.IsOnceUnlockAutomatically = false;
                    }
                    else if (!automaticTrigger)
                    {
                        itemVM.IsOnceUnlockAutomatically = false;
                    }

                    itemVM.AutomaticTrigger = automaticTrigger;
                }

                // Runs only when the view model has a device and no open is already marked in
                // progress. Otherwise control falls through to the common cleanup at the end.
                if ((itemVM != null) && (itemVM.BaseItem.Device != null) && (!itemVM.IsOpeningDoor))
                {
                    // Sites are matched by comparing the raw master module serial bytes element by
                    // element with SequenceEqual.
                    var siteItemVM = mSiteViewModelList.FirstOrDefault(i => i.BaseItem.SiteItem.GetMasterModuleSN().SequenceEqual(itemVM.GetMasterModuleSN()));
                    SiteKeys siteKeyItem = null;

                    if (siteItemVM != null)
                    {
                        // Reloads the key list before the lookup so a key added since the last
                        // load can be found by its site's master module serial.
                        App.Database.UpdateKeyList();
                        siteKeyItem = App.Database.SiteKeysList.FirstOrDefault(p => p.MasterModuleSN == App.Database.GetString(itemVM.GetMasterModuleSN()));
                    }

                    // A missing site or key ends the attempt before anything is connected.
                    // Scanning has not been switched off yet, so it is not switched back on here.
                    if ((siteItemVM == null) || (siteKeyItem == null))
                    {
                        TimeStampDebug("Open Door Site Key not found: " + itemVM.DoorName +
                                       ", Site Id: " + StringHelper.BytesToHex((itemVM.GetMasterModuleSN()), "-") +
                                       ", Reader Id: " + StringHelper.BytesToHex((itemVM.GetReaderSN()), "-"));

                        mlogger.Warn("Open Door Site Key not found::Name: {0}::Site Id: {1}::Reader Id: {2}",
                                     itemVM.DoorName,
                                     StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));
                        itemVM.IsOpeningDoor = false;
                        itemVM.InProcess = false;
                        ReleaseConnectSemaphore();
                        return;
                    }


                    // Android only: the link starts at the Normal connection interval and is
                    // raised to High after a successful connect.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        itemVM.BaseItem.Device.UpdateConnectionInterval(ConnectionInterval.Normal);

                        // Bonding is only managed for readers whose unlocking trigger is Touch.
                        // Other triggers go straight to the connection.
                        if (itemVM.DoorUnlockingTrigger == DoorUnlockingTriggerType.Touch)
                        {
                            bool paired = mBluetooth.Adapter.IsBonded(itemVM.BaseItem.Device);

                            // If pairing is wanted but the phone is not bonded, and the system
                            // already lists this device as connected or paired, pairing is
                            // switched off for that reader record. Its retry count is reset to 0,
                            // the record is saved and the site view model list is updated with it.
                            if (!paired && itemVM.PairingEnabled)
                            {
                                var devices = mBluetooth.Adapter.GetSystemConnectedOrPairedDevices();

                                if (devices != null)
                                {
                                    if (devices.FirstOrDefault(i => i.Id == itemVM.BaseItem.Device.Id) != null)
                                    {
                                        var readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(itemVM.GetReaderSN()));

                                        if (readerItem != null)
                                        {
                                            readerItem.PairingEnabled = false;
                                            readerItem.PairingRetries = 0;

                                            await App.Database.SaveItemAsync(readerItem);

                                            Instance.SiteViewModelList.Update(readerItem);
                                        }
                                    }
                                }
                            }

                            mlogger.Info("Open Door Pairing Status::Name: {0}::Site Id: {1}::Reader Id: {2}::Paired: {3}::MAC Address: {4}::Signal: {5}%  {6}",
                                         itemVM.DoorName,
                                         StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"),
                                         paired, mBluetooth.Adapter.MACAddress(itemVM.BaseItem.Device), itemVM.RssiQuality, itemVM.RSSI);

                            // Starts a bond with the reader and keeps the pairing name visible for
                            // 3000 ms. This call then ends without opening the door.
                            if (itemVM.PairingEnabled && !paired)
                            {
                                itemVM.PairingNameIsVisible = true;
                                mBluetooth.Adapter.CreateBond(itemVM.BaseItem.Device);
                                await Task.Delay(3000);
                                itemVM.InProcess = false;
                                itemVM.PairingNameIsVisible = false;
                                ReleaseConnectSemaphore();
                                return;
                            }

                            // An existing bond is removed when pairing is disabled, and the open
                            // attempt carries on.
                            if (!itemVM.PairingEnabled && paired)
                            {
                                mBluetooth.Adapter.RemoveBond(itemVM.BaseItem.Device);
                            }
                        }
                    }

                    // Start time for every elapsed-time log below and for the calls that take
                    // systemDate.
                    var systemDate = DateTime.Now;

                    if (automaticTrigger && bypassTrigger)
                    {
                        itemVM.IsOnceUnlockAutomatically = true;
                    }

                    // From here the guard above sees an open in progress for this view model.
                    itemVM.IsOpeningDoor = true;
                    TimeStampDebug("Open Door process started: " + itemVM.DoorName +
                                   ", Site Id: " + StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-") +
                                   ", Reader Id: " + StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));
                    mlogger.Info("Open Door process started::Name: {0}::Site Id: {1}::Reader Id: {2}::Unlocking Trigger: {3}::Signal: {4}%  {5}",
                                 itemVM.DoorName,
                                 StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"),
                                 StringHelper.GetUnlockingTriggerType(Convert.ToInt32(itemVM.DoorUnlockingTrigger)), itemVM.RssiQuality, itemVM.RSSI);

                    // Background scanning stays off while the reader is connected. Every exit from
                    // this point switches it back on.
                    BackgroundScanningEnabled = false;

                    IService readerService = null;

                    try
                    {
                        itemVM.Refresh();

                        var device = itemVM.BaseItem.Device;

                        // Disconnects first so that the connection below starts from a fresh link.
                        await DisconnectFromDevice(device, true);

                        var deviceConnected = await ConnectToDevice(device, true);

                        // GATT error 133 gets its own early return. That return is inside the try,
                        // so the finally still calls Refresh.
                        if (deviceConnected == BLEConnectResultEnum.AndroidGattError_133)
                        {
                            TimeSpan elapsedTime = DateTime.Now - systemDate;
                            TimeStampDebug(string.Format("Open Door Failed to Connect: {0} - Elapsed time: {1}.{2} s", itemVM.DoorName, elapsedTime.Seconds, elapsedTime.Milliseconds));
                            mlogger.Warn("Open Door Failed to Connect::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                            elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                            StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));
                            itemVM.IsOpeningDoor = false;
                            itemVM.InProcess = false;
                            BackgroundScanningEnabled = true;
                            ReleaseConnectSemaphore();
                            return;
                        }

                        // Any other result than Connected or GATT error 133 goes to the
                        // failed-connect branch further down, which also disconnects.
                        if (deviceConnected == BLEConnectResultEnum.Connected)
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                device.UpdateConnectionInterval(ConnectionInterval.High);
                            }

                            TimeSpan elapsed = DateTime.Now - systemDate;
                            TimeStampDebug(string.Format("Open Door Connected: {0} - Elapsed time: {1}.{2} s", itemVM.DoorName, elapsed.Seconds, elapsed.Milliseconds));
                            mlogger.Info("Open Door Connected::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                            elapsed.Seconds, elapsed.Milliseconds, itemVM.DoorName,
                                            StringHelper.BytesToHex((itemVM.GetMasterModuleSN()), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                            try
                            {
                                try
                                {
                                    // On Android a missing reader service gets one full
                                    // disconnect, reconnect and retry. On other platforms the
                                    // missing service is not retried.
                                    readerService = await GetReaderService(device, itemVM, systemDate);

                                    if ((readerService == null) && (Device.RuntimePlatform == Device.Android))
                                    {
                                        await DisconnectFromDevice(device, true);

                                        deviceConnected = await ConnectToDevice(device, true);

                                        if (deviceConnected == BLEConnectResultEnum.Connected)
                                        {
                                            readerService = await GetReaderService(device, itemVM, systemDate);
                                        }
                                    }

                                    // Each step gates the next: service, characteristics, door
                                    // label, then site label. A null or false at any step skips
                                    // the rest and goes straight to the finally, without showing
                                    // the fail button.
                                    if (readerService != null)
                                    {
                                        var result = await GetReaderCharacteristics(readerService, itemVM, systemDate);

                                        if (result)
                                        {
                                            var doorLabel = await ReadDoorLabelCharacteristic(device, itemVM, systemDate);

                                            if (doorLabel != null)
                                            {
                                                var readerData = await ReadSiteLabel(device, doorLabel, itemVM, systemDate);

                                                if ((readerData != null) && (siteItemVM != null))
                                                {
                                                    // Starts a new transaction. The write and the read
                                                    // below pass the same CoapClientRequestToken and
                                                    // CoapTransactionToken, so both belong to this one
                                                    // transaction.
                                                    NewCoapTransaction();

                                                    // The request carries the site's master module
                                                    // serial, plus the reader serial and sequence number
                                                    // read from the site label, plus the credential
                                                    // token of the site key found earlier.
                                                    var writeResult = await WriteCoapCharacteristicOpenDoor(itemVM.GetMasterModuleSN(), readerData.ReaderSN, 
                                                                                                            siteKeyItem.CredentialToken, readerData.SequenceNumber, 
                                                                                                            CoapClientRequestToken, CoapTransactionToken);

                                                    if (writeResult)
                                                    {
                                                        var elapsedTime = DateTime.Now - systemDate;

                                                        mlogger.Info("Open Door - Sent KRYPTO Mobile-PASS::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                                                    elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                                    StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                                                        // The reader record for this device decides whether
                                                        // the automatic once-only flag is set.
                                                        var readerItem = GetReader(device);
                                                        
                                                        // Readers set to the Automatic trigger mark this
                                                        // one-time automatic unlock as used once the
                                                        // credential has been sent.
                                                        if ((readerItem != null) && (readerItem.UnlockingTriggerType == (int)DoorUnlockingTriggerType.Automatic))
                                                        {
                                                            itemVM.IsOnceUnlockAutomatically = true;
                                                        }

                                                        // Reads the reply with the same sequence number and
                                                        // tokens used for the write.
                                                        var message = await ReadCoapCharacteristic(itemVM.GetMasterModuleSN(), readerData.SequenceNumber, CoapClientRequestToken, CoapTransactionToken);

                                                        // A reply is accepted only if it is non-empty,
                                                        // contains "200", and contains none of the hello
                                                        // string, "400", "402" or "403". For example, a
                                                        // reply containing both "200" and "403" is rejected
                                                        // and logged as "Encryption Failed".
                                                        if (!string.IsNullOrEmpty(message) && !message.Contains("AID DRALELIN KRYPTO HELLO") && !message.Contains("400")
                                                            && !message.Contains("402") && !message.Contains("403") && message.Contains("200"))
                                                        {
                                                            // The status is set to access granted only once the reply is valid;
                                                            // every other reply shows the fail image.
                                                            itemVM.ReaderStatus = (byte)ReaderStatusEnum.READER_ACCESS_GRANTED;
                                                            // Sets WaitToShowStatus, vibrates the phone and logs
                                                            // the event as a success with LogEvent(itemVM,
                                                            // true).
                                                            itemVM.WaitToShowStatus = true;
                                                            Vibration.Vibrate();
                                                            TimeStampDebug("Open Door: " + itemVM.DoorName + " - Validating KRYPTO Mobile-PASS");
                                                            elapsedTime = DateTime.Now - systemDate;
                                                            mlogger.Info("Open Door - Received Valid KRYPTO Mobile-PASS::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                                                        elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                                        StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));
                                                            LogEvent(itemVM, true);
                                                        }
                                                        else if (!string.IsNullOrEmpty(message))
                                                        {
                                                            TimeStampDebug("Open Door: " + itemVM.DoorName + " - invalid KRYPTO Mobile-PASS: " + message);

                                                            // The status label defaults to "failed". The first
                                                            // matching substring in the order 400, 402, 403
                                                            // picks the label, so a reply holding only the hello
                                                            // string keeps "failed".
                                                            var status = "failed";

                                                            if (message.Contains("400"))
                                                            {
                                                                status = "Missing card identifier";
                                                            }
                                                            else if (message.Contains("402"))
                                                            {
                                                                status = "No license available";
                                                            }
                                                            else if (message.Contains("403"))
                                                            {
                                                                status = "Encryption Failed";
                                                            }

                                                            elapsedTime = DateTime.Now - systemDate;
                                                            mlogger.Warn("Open Door - Received KRYPTO Mobile-PASS {0}::Elapsed time: {1}.{2:000} s::Name: {3}::Site Id: {4}::Reader Id: {5}", status,
                                                                            elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                                            StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                                                            itemVM.FailButtonIsVisible = true;

                                                            // Every rejected reply except one containing "403"
                                                            // opens the license popup. The popup is queued on
                                                            // the main thread and not awaited, so the method
                                                            // carries on to the finally at once.
                                                            if (!message.Contains("403"))
                                                            {
                                                                Device.BeginInvokeOnMainThread(async () =>
                                                                {
                                                                    await itemVM.OpenLicensePopupAsync();
                                                                });
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A null or empty reply logs the read
                                                            // characteristic's UUID and shows the fail button.
                                                            TimeStampDebug("Open Door: " + itemVM.DoorName + " - Read Ack Coap Chararteristic ID: " +
                                                                           mReadCharacteristic.Uuid + "  - NO VALUE");

                                                            elapsedTime = DateTime.Now - systemDate;
                                                            mlogger.Warn("Open Door - ACK no value::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                                                            elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                                            StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                                                            itemVM.FailButtonIsVisible = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A failed write shows the fail button and skips the
                                                        // read entirely.
                                                        TimeStampDebug("Open Door: " + itemVM.DoorName + " - write characteristic failed");
                                                        var elapsedTime = DateTime.Now - systemDate;

                                                        mlogger.Error("Open Door - Data transmission failed::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                                                        elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                                        StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                                                        itemVM.FailButtonIsVisible = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions from the protocol steps are caught here and not
                                    // rethrown. They are logged and the opening status is reset,
                                    // so the finally below still ends the transaction and
                                    // disconnects.
                                    TimeStampDebug("Open Door: " + ex.Message);
                                    var elapsedTime = DateTime.Now - systemDate;

                                    mlogger.Error("Open Door::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}::Message {5}",
                                                    elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                                    StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"), ex.Message);

                                    itemVM.ResetOpeningDoorStatus();
                                }
                            }
                            finally
                            {
                                // Runs after every connected attempt, whatever the outcome: it
                                // signals the end of the transaction, disconnects and logs the
                                // total time since systemDate.
                                await SignalEndOfTransaction(systemDate);
                                await DisconnectFromDevice(itemVM.BaseItem.Device, true);
                                var totalTime = DateTime.Now - systemDate;
                                TimeStampDebug(string.Format("Open Door: {0} - Elapsed time: {1}.{2} s", itemVM.DoorName, totalTime.Seconds, totalTime.Milliseconds));
                                mlogger.Info("Open Door process terminated::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                             totalTime.Seconds, totalTime.Milliseconds, itemVM.DoorName,
                                             StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));
                            }
                        }
                        else
                        {
                            // A connect that did not succeed is logged with its elapsed time, and
                            // the device is disconnected so no half-open link remains.
                            TimeSpan elapsedTime = DateTime.Now - systemDate;
                            TimeStampDebug(string.Format("Open Door Failed to Connect: {0} - Elapsed time: {1}.{2} s", itemVM.DoorName, elapsedTime.Seconds, elapsedTime.Milliseconds));
                            mlogger.Warn("Open Door Failed to Connect::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                                            elapsedTime.Seconds, elapsedTime.Milliseconds, itemVM.DoorName,
                                            StringHelper.BytesToHex(itemVM.GetMasterModuleSN(), "-"), StringHelper.BytesToHex(itemVM.GetReaderSN(), "-"));

                            await DisconnectFromDevice(itemVM.BaseItem.Device, true);
                        }
                    }
                    finally
                    {
                        // Refresh runs on every path out of the connection block, including the
                        // early return for GATT error 133.
                        itemVM.Refresh();
                    }
                }

                // The normal ending clears both busy flags and invokes OnSpeechTextHandler with
                // null. It then re-enables scanning and releases the semaphore for the next call.
                itemVM.IsOpeningDoor = false;
                itemVM.InProcess = false;
                OnSpeechTextHandler?.Invoke(null);
                BackgroundScanningEnabled = true;
                ReleaseConnectSemaphore();
            }
            catch (Exception ex)
            {
                // An exception from anywhere above is only written as a debug line with its
                // message. Scanning is re-enabled and the semaphore released so that a later call
                // can still run.
                TimeStampDebug("Open Door: " + ex.Message);
                BackgroundScanningEnabled = true;
                ReleaseConnectSemaphore();
            }
        }
    }
}
