/*
 * Records a Bluetooth reader seen in a scan and shows it under its site. A reader whose device Id
 * is not in the database is queried for its characteristic data, and site, door and reader rows
 * are then created or completed and saved. A known reader reuses its stored module SN and object
 * ID, and it is skipped when only pinned doors are shown and it is not pinned. The site's view
 * model is then found or created on the main thread, the advertisement time is noted, and the
 * reader is added to that site's device list in a later main-thread callback. The device leaves
 * mKxDeviceDiscoveredList on the early returns, for a hidden site, on an exception, and after a
 * successful add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;

using Acr.UserDialogs;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;
using Xamarin.Forms;

using Plugin.BLE;
using Plugin.SpeechRecognition;
using Dralelin.Logging;
using System.Collections.Concurrent;


namespace Bluetooth.Dralelin
{
    public partial class DralelinBle : IDisposable
    {
        /// <summary>
        /// Returns nothing and works by side effects on the database lists, the site view models
        /// and the pending discovery list. aMasterModuleSN and aReaderSN are passed to
        /// QueryReaderData for an unknown reader and used as they are for a known one. aProductId
        /// becomes the stored reader name and is shown in the device list, while aIsConnectable,
        /// aReaderStatus and aLog only reach DeviceViewModelList.Add.
        /// </summary>
        private async Task UpdateDetectedReader(IDevice aDevice, byte[] aMasterModuleSN, byte[] aReaderSN, string aProductId, bool aIsConnectable, byte aReaderStatus, string aLog)
        {
            try
            {
                Guid deviceId = aDevice.Id;

                // look for a matching existing SiteItem

                SiteItem siteItem = null;

                // The list is loaded here when it is still null, so the FirstOrDefault below
                // always has a list to search.
                if (App.Database.ReaderItemList == null)
                    await App.Database.UpdateList(true);

                // Readers are matched by the Bluetooth device Id, not by serial number; a match
                // skips the query to the reader.
                ReaderItem readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.DeviceID == deviceId);

                DoorItem doorItem = null;
                string doorLabel = null;
                string siteLabel = null;
                string partitionLabel = null;

                byte[] masterModuleSN = aMasterModuleSN;          // ...SN[0-3]		-> LittleEndian -> [3][2][1][0]    != 0
                byte[] moduleSN = null;                           // ...SN[4-7]		-> LittleEndian -> [7][6][5][4]    != 0
                // objectType stays null for a known reader, because it is only read when a new
                // ReaderItem is built.
                byte[] objectType = null;
                // 0xff is only a starting value, because both branches below assign objectID
                // before it is used.
                byte objectID = 0xff;                             // ...SN[8]			-> LittleEndian -> [8]				uint8_t
                byte[] readerSN = aReaderSN;                      // ...SN[9-16]      -> LittleEndian -> [16][15]...[9]
                // The default only matters if the query leaves it unchanged; a known reader never
                // reads it.
                bool isDoorSideA = true;

                if (readerItem == null)
                {
                    // The query goes to the reader itself. A null result means no data could be
                    // read, so the device is dropped from the pending list and a later
                    // advertisement can try again.
                    ReaderCharacteristicData readerCharacteristicData = await QueryReaderData(aDevice, aMasterModuleSN, aReaderSN);

                    if (readerCharacteristicData == null)
                    {
                        mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);
                        return;
                    }
                    else
                    {
                        readerSN = readerCharacteristicData.ReaderSN;
                        masterModuleSN = readerCharacteristicData.MasterModuleSN;
                        moduleSN = readerCharacteristicData.ModuleSN;
                        objectType = readerCharacteristicData.ObjectType;
                        objectID = readerCharacteristicData.ObjectID;
                        isDoorSideA =readerCharacteristicData.IsDoorSideA;
                        doorLabel = readerCharacteristicData.DoorLabel;
                        siteLabel = readerCharacteristicData.SiteLabel;
                        partitionLabel = readerCharacteristicData.PartitionLabel;

                        // New Reader characteristics provide human-readable Door and Site names.
                        // Old readers only have an unassigned SN -> use a default name

                        siteItem = App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(masterModuleSN));
                        // Sites are keyed by the master module SN. SequenceEqual compares the
                        // bytes, so a new array with the same contents still finds the same site.
                        if (siteItem == null)
                        {
                            siteItem = new SiteItem();

                            if (!String.IsNullOrEmpty(siteLabel))
                                siteItem.Name = siteLabel;
                            else
                                siteItem.Name = $"{Resources.AppResources.MySite} {StringHelper.BytesToHex(masterModuleSN, "-")}";

                            siteItem.MasterModuleSN = masterModuleSN;
                            // The site goes into the in-memory list before the save, so the next
                            // reader of this site found during the scan reuses it instead of
                            // creating a second one.
                            App.Database.SiteItemList.Add(siteItem);
                            await App.Database.SaveItemAsync(siteItem);
                        }

                        // A door is identified by master module SN, module SN and object ID
                        // together. The two readers of one door, side A and side B, report the
                        // same three values and so share one DoorItem.
                        doorItem = App.Database.DoorItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(masterModuleSN) &&
                                                                                      i.GetModuleSN().SequenceEqual(moduleSN) &&
                                                                                      i.ObjectID == objectID);

                        //
                        // Discovered a new door -> create a DoorItem
                        //

                        if (doorItem == null)
                        {
                            doorItem = new DoorItem();

                            if (!String.IsNullOrEmpty(doorLabel))
                                doorItem.Name = doorLabel;
                            else
                                doorItem.Name = Resources.AppResources.Door;

                            doorItem.MasterModuleSN = masterModuleSN;
                            // NameVersion is raised only on a newly created door; an existing door
                            // keeps its version.
                            doorItem.NameVersion++;
                            doorItem.ModuleSN = moduleSN;
                            doorItem.ObjectID = objectID;

                            // The new door joins the list now but is only saved further below,
                            // once its side fields are set.
                            App.Database.DoorItemList.Add(doorItem);
                        }

                        // Only the side this reader reports is filled in, on a new door or on the
                        // one its partner reader created; the other side stays as is.
                        if (isDoorSideA)
                        {
                            doorItem.ReaderSNSideA = readerSN;
                            doorItem.PartitionNameA = partitionLabel;
                        }                                
                        else
                        {
                            doorItem.ReaderSNSideB = readerSN;
                            doorItem.PartitionNameB = partitionLabel;
                        }                            

                        // The save comes after the side fields are set, so the persisted row
                        // already holds the reader SN and partition name; an insert sets the ID.
                        await App.Database.SaveItemAsync(doorItem);

                        // Create a new database entry for each connected Reader

                        readerItem = new ReaderItem();

                        readerItem.MasterModuleSN = masterModuleSN;

                        readerItem.ModuleSN = moduleSN;

                        // The first two bytes of objectType are read as a UInt16 in the machine's
                        // byte order; on a little-endian device, bytes 0x01 0x00 give 1. Fewer
                        // than two bytes throws, and the outer catch handles it.
                        readerItem.ObjectType = BitConverter.ToUInt16(objectType, 0);

                        readerItem.ObjectID = objectID;

                        readerItem.DeviceID = deviceId;

                        readerItem.ReaderSN = readerSN;

                        // reader name

                        readerItem.Name = aProductId;

                        readerItem.ReaderPartitionName = partitionLabel;

                        // Per-reader defaults. They are passed to DeviceViewModelList.Add below,
                        // and the NFC value differs between iOS (95) and other platforms (70).
                        readerItem.MinimumRssiQuality = 20;

                        readerItem.UnlockingTriggerType = (int)DoorUnlockingTriggerType.Touch;

                        if (Device.RuntimePlatform == "iOS")
                            readerItem.NFCMinimumRssiQuality = 95;
                        else
                            readerItem.NFCMinimumRssiQuality = 70;

        // Create a new database entries;

        App.Database.ReaderItemList.Add(readerItem);

                        // The reader is added to the list before the save, like the site above, so
                        // it can be found as a partner reader straight away.
                        await App.Database.SaveItemAsync(readerItem);

                        //
                        // If the discovered reader is the second reader of the door -> update the ]PartitionB
                        //

                        if (doorItem != null &&
                                            !(doorItem.GetReaderSNSideA().SequenceEqual(EmptySN)) && !(doorItem.GetReaderSNSideB().SequenceEqual(EmptySN)))
                        {
                            // When neither side SN equals EmptySN, the door now has two readers.
                            // This reader's own side was filled in above, so only the partner's
                            // partition name is copied from its ReaderItem. For example, if this
                            // reader is side A and a reader with the side B SN exists,
                            // PartitionNameB takes that reader's partition name and the door is
                            // saved again.
                            ReaderItem partnerReaderItem = null;
                            if (doorItem.GetReaderSNSideA().SequenceEqual(readerItem.GetReaderSN()))
                            {
                                partnerReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(doorItem.GetReaderSNSideB()));

                                if (partnerReaderItem != null)
                                {
                                    doorItem.PartitionNameB = partnerReaderItem.ReaderPartitionName;

                                    await App.Database.SaveItemAsync(doorItem);
                                }
                            }
                            else
                            if (doorItem.GetReaderSNSideB().SequenceEqual(readerItem.GetReaderSN()))
                            {
                                partnerReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(doorItem.GetReaderSNSideA()));

                                if (partnerReaderItem != null)
                                {
                                    doorItem.PartitionNameA = partnerReaderItem.ReaderPartitionName;

                                    await App.Database.SaveItemAsync(doorItem);
                                }
                            }
                        }
                    }
                }
                else
                {
                    //
                    // Use the characteristics from the database
                    //

                    moduleSN = readerItem.GetModuleSN();
                    // For a known reader, masterModuleSN and readerSN keep the advertised
                    // arguments, and doorLabel stays null until the door lookup further below.
                    objectID = readerItem.ObjectID;

                    // The preference defaults to false. This filter only applies to readers
                    // already in the database; a newly created reader is never skipped here.
                    if (Preferences.Get(DatabaseConstants.SHOW_PINNED_DOORS_ONLY, false))
                    {
                        if (readerItem.Pinned == false)
                        {
                            mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);
                            return;
                        }
                    }
                }

                //
                // Get the door and reader items from the database
                //                               

                SiteViewModel sitevm = null;
                // ShowSitesPinnedDoors adds sites on the main thread too, so the lookup and the
                // creation below run there as well and a site never gets two view models.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                // The site view model is matched on the master SN stored in readerItem, which is
                // set on both paths.
                sitevm = mSiteViewModelList.FirstOrDefault(s => s.BaseItem.SiteItem.GetMasterModuleSN().SequenceEqual(readerItem.GetMasterModuleSN()));
                if (sitevm == null)
                {
                    SiteItem si = App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(readerItem.GetMasterModuleSN()));
                    // Only a site the phone holds keys for is shown; the readers of other sites
                    // are still recorded above.
                    if (si != null && App.Database.SiteKeysList != null && App.Database.SiteKeysList.Any(k => k.MasterModuleSN == App.Database.GetString(si.GetMasterModuleSN())))
                    {
                        // The key list holds master SNs as strings, so the site's SN bytes are
                        // converted with GetString before they are compared.
                        sitevm = new SiteViewModel(new Site(si), BiometricAuthenticationType);

                        mSiteViewModelList.Add(sitevm);
                    }
                }
                });

                // sitevm is null when the site is not in the database or the phone holds no key
                // for it.
                if (sitevm != null)
                {
                    // Devices are tracked by Id. The first advertisement adds an entry, and later
                    // ones only update its time.
                    AdvertisedDevice advertisedDevice = sitevm.AdvertisedDeviceList.FirstOrDefault(d => d.Device.Id == aDevice.Id);
                    if (advertisedDevice == null)
                    {
                        sitevm.AdvertisedDeviceList.Add(new AdvertisedDevice(aDevice, DateTime.Now));
                    }
                    else
                    {
                        advertisedDevice.LastAdvertisementTime = DateTime.Now;
                    }

                    // A known reader arrives here without a door, so the door is looked up by the
                    // same three values used when it was created. If none matches, doorLabel stays
                    // null.
                    if (doorItem == null)
                    {
                        doorItem = App.Database.DoorItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(readerItem.GetMasterModuleSN()) &&
                                                                                 i.GetModuleSN().SequenceEqual(readerItem.GetModuleSN()) &&
                                                                                 i.ObjectID == readerItem.ObjectID);

                        if (doorItem != null)
                            doorLabel = doorItem.Name;
                    }

                    // This callback is queued and not awaited, so the method can return before the
                    // device is added. The removal from the pending list happens inside it, and
                    // only when Add returns a view model.
                    Device.BeginInvokeOnMainThread(new Action(() =>
                    {
                        TimeStampDebug($"UpdateDetectedReader Add Device: {aDevice.Id}");

                        BluetoothDeviceViewModel device = sitevm.DeviceViewModelList.Add(
                                                                      aDevice.Id, aDevice, aIsConnectable,
                                                                      doorLabel, aProductId,
                                                                      masterModuleSN, moduleSN, objectID, readerSN,
                                                                      aReaderStatus, readerItem.MinimumRssiQuality, readerItem.NFCMinimumRssiQuality, aLog);

                        if (device != null)
                        {
                            // DeviceNotAdvertising is reset only on doors that are not pinned.
                            if (!device.PinnedDoor)
                                device.DeviceNotAdvertising = false;

                            // The trigger check runs before Refresh, so the refreshed view already
                            // shows any trigger change.
                            UpdateDoorUnlockingTriggerIfTwoReadersAssignedToSameDoor(device);

                            device.Refresh();

                            mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);

                            // The speech recognition timer restarts only after a device view model
                            // is added or returned.
                            RestartSpeechRecognitionTimer();
                        }

                    }));                    
                }
                else
                {
                    // A reader of a hidden site leaves the pending discovery list, so it is
                    // handled again once its site's keys are saved.
                    mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the device leaves the pending discovery list so a
                // later advertisement tries again.
                TimeStampDebug($"UpdateDetectedReader exception: {ex.Message}");
                mKxDeviceDiscoveredList = ConcurrentList<IDevice>.Remove(mKxDeviceDiscoveredList, aDevice);
            }
        }
    }
}
