/*
 * Reads the site label characteristic from a connected reader, decodes it, and brings the local
 * database and view models in line with what was read. The flow is a fixed chain: it signals the
 * disconnection timer, reads the characteristic and unserialises it into a new data object. It
 * then logs the result, renames the site, and updates the reader record and the door record for
 * that reader's side. Most saves are followed by reloading the matching cached list on
 * App.Database. The method returns the decoded data, or null when the timer signal, decoding or
 * any step throws or fails.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using Xamarin.Essentials;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using System.Data.Common;
using Xamarin.Forms;
using System.IO.IsolatedStorage;

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// This class handles Dralelin BLE specific functionality.
    /// </summary>
    public partial class DralelinBle : IDisposable
    {
        /// <summary>
        /// This method reads site label characterustic.
        /// </summary>
        /// <param name="aDevice"></param>
        /// <param name="aData"></param>
        /// <param name="aVM"></param>
        /// <param name="aStartTime"></param>
        /// <returns>Task of type ReaderCharacteristicData</returns>
        public async Task<ReaderCharacteristicData> ReadSiteLabel( IDevice aDevice, ReaderCharacteristicData aData, BluetoothDeviceViewModel aVM, DateTime aStartTime )
        {
            // Any exception from the BLE read, the unserialiser or a database call lands in the
            // catch below, so callers only ever see a null result instead of an exception.
            try
            {
                // When the timer signal returns false, nothing is read and control falls through
                // to the final return of null.
                if ( await SignalToResetDisconnectionTimer( aStartTime ) )
                {
                    byte [ ] lSiteEntityContent = await ReadCharacteristic( mSiteLabelCharacteristic, true );

                    // A fresh object is built instead of changing aData. The door label and the
                    // two serials are copied from aData, while ModuleSN, ObjectID, SiteLabel,
                    // PartitionLabel and the side and type values used below are not set here and
                    // come from the unserialiser.
                    ReaderCharacteristicData lData = new ReaderCharacteristicData();
                    lData.DoorLabel = aData.DoorLabel;
                    lData.MasterModuleSN = aData.MasterModuleSN;
                    lData.ReaderSN = aData.ReaderSN;

                    // lData is passed by reference, so the unserialiser may replace the object; a
                    // false result skips everything and the method returns null.
                    if ( CharacteristicRecordUnserialiser.UnserializeSite( lSiteEntityContent, ref lData ) )
                    
                    {
                        // Needed because the by-reference call could leave lData null even after
                        // reporting success.
                        if ( lData != null )
                        {
                            if ( aVM != null )
                            {
                                // The view model receives the decoded module serial and object ID
                                // before any database work, so it shows them even if a later save
                                // throws.
                                aVM.ModuleSN = lData.ModuleSN;
                                aVM.ObjectID = lData.ObjectID;
                            }

                            // The elapsed time is logged in whole seconds and milliseconds: 65.25 s
                            // elapsed prints as "65.250 s".
                            TimeSpan lTS = DateTime.Now - aStartTime;

                            // The serials tested are aData's, which were copied into lData above.
                            // If either the site serial or the reader serial is four zero bytes,
                            // the shorter log lines without serials are used; for example a
                            // MasterModuleSN of 00-00-00-00 selects the else branch.
                            if ( !aData.MasterModuleSN.SequenceEqual( new byte [ ] { 0, 0, 0, 0 } ) && !aData.ReaderSN.SequenceEqual( new byte [ ] { 0, 0, 0, 0 } ) )
                            {
                                mlogger.Info( "Site Label::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}", (int)lTS.TotalSeconds, lTS.Milliseconds, lData.SiteLabel, StringHelper.BytesToHex(lData.MasterModuleSN, "-"), StringHelper.BytesToHex(lData.ReaderSN, "-") );
                                mlogger.Info( "Partition Label::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}::Door Id: {5}::Door Number: {6}::Door Side {7}::Type: {8}", (int)lTS.TotalSeconds, lTS.Milliseconds, lData.PartitionLabel, StringHelper.BytesToHex(lData.MasterModuleSN, "-"), StringHelper.BytesToHex(lData.ReaderSN, "-"), StringHelper.BytesToHex(lData.ModuleSN, "-"), lData.ObjectID, lData.GetDoorSide, Convert.ToString(lData.GetEntityType ) );
                            }
                            else
                            {
                                mlogger.Info( "Site Label::Elapsed time: {0}.{1:000} s::Name: {2}", (int)lTS.TotalSeconds, lTS.Milliseconds, lData.SiteLabel );
                                mlogger.Info( "Partition Label::Elapsed time: {0}.{1:000} s::Name: {2}::Door Id: {3}::Door Number: {4}::Door Side {5}::Type: {6}", (int)lTS.TotalSeconds, lTS.Milliseconds, lData.PartitionLabel, StringHelper.BytesToHex(lData.ModuleSN, "-"), lData.ObjectID, lData.GetDoorSide, Convert.ToString(lData.GetEntityType ) );
                            }

                            // The site is matched by master module serial, taking the first match
                            // only. It is renamed only when the read label is non-empty and
                            // differs, and the cached site list is then reloaded so it matches the
                            // saved row.
                            SiteItem lSite = App.Database.SiteItemList.FirstOrDefault(i => i.MasterModuleSN.SequenceEqual(lData.MasterModuleSN));

                            if (lSite != null && !string.IsNullOrEmpty(lData.SiteLabel) && lSite.Name != lData.SiteLabel )
                            {
                                lSite.Name = lData.SiteLabel;
                                await App.Database.SaveItemAsync(lSite);
                                App.Database.SiteItemList = await App.Database.GetSitesAsync();
                            }

                            // SiteViewModelList can be null, in which case no site view model is
                            // touched.
                            if (SiteViewModelList != null)
                            {
                                SiteViewModel lSiteVM = SiteViewModelList.FirstOrDefault(i => i.BaseItem.SiteItem.MasterModuleSN.SequenceEqual(lData.MasterModuleSN));

                                // Unlike the database row, the view model name is set and
                                // refreshed whenever the label is non-empty, even if it is already
                                // equal.
                                if (lSiteVM != null && !string.IsNullOrEmpty(lData.SiteLabel) )
                                {
                                    lSiteVM.BaseItem.SiteItem.Name = lData.SiteLabel;
                                    lSiteVM.Refresh();
                                }
                            }

                            {
                                // lItem is reused: it may first hold the door found by reader
                                // serial, then it is overwritten by the keyed door lookup below.
                                DoorItem lItem = null;

                                // The reader record is matched by the BLE device Id. With no
                                // matching record, every reader and door update below is skipped,
                                // yet the decoded data is still returned.
                                ReaderItem lReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.DeviceID == aDevice.Id);

                                if ( lReaderItem != null)
                                {
                                    // The reader's identity is treated as changed when its module
                                    // serial, object ID or object type differs from the read
                                    // values. In that case all three are rewritten together with
                                    // the partition name and saved.
                                    if ( !lReaderItem.GetModuleSN().SequenceEqual(lData.ModuleSN) || lReaderItem.ObjectID != lData.ObjectID || lReaderItem.ObjectType != lData.GetObjectType )
                                    {
                                        lReaderItem.ModuleSN = lData.ModuleSN;
                                        lReaderItem.ObjectID = lData.ObjectID;
                                        lReaderItem.ObjectType = lData.GetObjectType;

                                        lReaderItem.ReaderPartitionName = lData.PartitionLabel;

                                        await App.Database.SaveItemAsync(lReaderItem);
                                        App.Database.ReaderItemList = await App.Database.GetReadersAsync();

                                        // The door currently holding this reader's serial on
                                        // either side takes the new module serial and object ID,
                                        // so the keyed lookup further down can find it under its
                                        // new key.
                                        lItem = App.Database.DoorItemList.FirstOrDefault( i => i.GetReaderSNSideA().SequenceEqual(lReaderItem.GetReaderSN()) || i.GetReaderSNSideB().SequenceEqual(lReaderItem.GetReaderSN()) );

                                        if ( lItem != null )
                                        {
                                            lItem.ModuleSN = lData.ModuleSN;
                                            lItem.ObjectID = lData.ObjectID;

                                            await App.Database.SaveItemAsync(lItem);
                                            App.Database.DoorItemList = await App.Database.GetDoorsAsync();
                                        }

                                        if ( aVM != null )
                                        {
                                            aVM.Refresh();
                                        }
                                    }
                                    else if ( !String.Equals(lReaderItem.ReaderPartitionName, lData.PartitionLabel ) )
                                    {
                                        // Identity is unchanged and only the partition label
                                        // differs, so just the name is saved.
                                        lReaderItem.ReaderPartitionName = lData.PartitionLabel;

                                        await App.Database.SaveItemAsync(lReaderItem);
                                        App.Database.ReaderItemList = await App.Database.GetReadersAsync();
                                    }

                                    // A door is keyed by site serial, module serial and object
                                    // ID; the reader serial is not part of the key, so one door
                                    // entry can collect both of its sides.
                                    lItem = App.Database.DoorItemList.FirstOrDefault( i => i.MasterModuleSN.SequenceEqual(lData.MasterModuleSN) && i.GetModuleSN().SequenceEqual(lData.ModuleSN) && i.ObjectID == lData.ObjectID );

                                    // No door matches the key, so a new one is created holding
                                    // only the side this reader belongs to; the other side's
                                    // serial and partition name keep their defaults.
                                    if (lItem == null )
                                    {
                                        lItem = new DoorItem();

                                        lItem.MasterModuleSN = lData.MasterModuleSN;
                                        // NameVersion ends up one above the value a new DoorItem
                                        // starts with.
                                        lItem.NameVersion = lItem.NameVersion + 1;
                                        lItem.ModuleSN = lData.ModuleSN;
                                        lItem.ObjectID = lData.ObjectID;
                                        lItem.Name = lData.DoorLabel;
                                        if ( lData.IsDoorSideA )
                                        {
                                            lItem.ReaderSNSideA = lData.ReaderSN;
                                            lItem.PartitionNameA = lData.PartitionLabel;
                                        }
                                        else
                                        {
                                            lItem.ReaderSNSideB = lData.ReaderSN;
                                            lItem.PartitionNameB = lData.PartitionLabel;
                                        }

                                        await App.Database.SaveItemAsync(lItem);
                                        App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                        if ( aVM != null )
                                        {
                                            // The view model's door name comes from DoorLabel,
                                            // which was copied from aData and not decoded here.
                                            aVM.DoorName = lData.DoorLabel;
                                            aVM.Refresh();
                                        }
                                    }
                                    else if ( lItem != null )
                                    {
                                        // When the reader record's module serial differs from the
                                        // read one, the door takes the new module serial together
                                        // with this side's reader serial and partition name in one
                                        // save.
                                        if (!lReaderItem.GetModuleSN().SequenceEqual(lData.ModuleSN))
                                        {
                                            lItem.ModuleSN = lData.ModuleSN;

                                            // Side A is handled on its own so that side B's serial
                                            // and name are left untouched.
                                            if (lData.IsDoorSideA)
                                            {
                                                lItem.ReaderSNSideA = lData.ReaderSN;
                                                lItem.PartitionNameA = lData.PartitionLabel;
                                            }
                                            else
                                            {
                                                lItem.ReaderSNSideB = lData.ReaderSN;
                                                lItem.PartitionNameB = lData.PartitionLabel;
                                            }

                                            await App.Database.SaveItemAsync(lItem);
                                            App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                            if ( aVM != null )
                                            {
                                                aVM.Refresh();
                                            }
                                        }
                                        else if ( lData.IsDoorSideA )
                                        {
                                            // A different reader on side A replaces both serial
                                            // and partition name; the branch below changes only
                                            // the name when the same reader reports a new label.
                                            if ( !lItem.GetReaderSNSideA().SequenceEqual( lData.ReaderSN) )
                                            {
                                                lItem.ReaderSNSideA = lData.ReaderSN;
                                                lItem.PartitionNameA = lData.PartitionLabel;

                                                await App.Database.SaveItemAsync(lItem);
                                                App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                                if ( aVM != null )
                                                {
                                                    aVM.Refresh();
                                                }
                                            }
                                            else if ( !String.Equals(lItem.PartitionNameA, lData.PartitionLabel ) )
                                            {
                                                lItem.PartitionNameA = lData.PartitionLabel;

                                                await App.Database.SaveItemAsync(lItem);
                                                App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                                if ( aVM != null )
                                                {
                                                    aVM.Refresh();
                                                }
                                            }
                                        }
                                        else if ( !lItem.GetReaderSNSideB().SequenceEqual( lData.ReaderSN ) )
                                        {
                                            // Side B now holds a different reader, so both its
                                            // serial and its partition name are replaced.
                                            lItem.ReaderSNSideB = lData.ReaderSN;
                                            lItem.PartitionNameB = lData.PartitionLabel;

                                            await App.Database.SaveItemAsync(lItem);
                                            App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                            if ( aVM != null )
                                            {
                                                aVM.Refresh();
                                            }
                                        }
                                        else if (!lData.IsDoorSideA && lItem.GetReaderSNSideB().SequenceEqual( lData.ReaderSN ) && !string.Equals(lItem.PartitionNameB, lData.PartitionLabel ) )
                                        {
                                            // Reached when the same side B reader reports a new
                                            // partition label. The repeated side and serial tests
                                            // are already implied by the earlier branches.
                                            lItem.PartitionNameB = lData.PartitionLabel;

                                            await App.Database.SaveItemAsync(lItem);
                                            App.Database.DoorItemList = await App.Database.GetDoorsAsync();

                                            if ( aVM != null )
                                            {
                                                aVM.Refresh();
                                            }
                                        }

                                        // Once both sides hold a reader serial, the opposite
                                        // side's partition name is refreshed from the partner
                                        // reader's record. For example, if this reader is on side
                                        // A, the reader whose serial equals side B supplies
                                        // PartitionNameB.
                                        if ( !lItem.GetReaderSNSideA().SequenceEqual(EmptySN) && !lItem.GetReaderSNSideB().SequenceEqual(EmptySN) )
                                        {
                                            if ( lItem.GetReaderSNSideA().SequenceEqual(lReaderItem.GetReaderSN()) )
                                            {
                                                // The partner is matched on its ReaderSN property.
                                                // If no reader record has that serial, the door is
                                                // left unchanged.
                                                ReaderItem lPartnerReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.ReaderSN.SequenceEqual(lItem.GetReaderSNSideB()));

                                                if ( lPartnerReaderItem != null )
                                                {
                                                    lItem.PartitionNameB = lPartnerReaderItem.ReaderPartitionName;

                                                    // The door list is not reloaded after these
                                                    // partner updates, unlike the saves above.
                                                    await App.Database.SaveItemAsync(lItem);

                                                    if ( aVM != null )
                                                    {
                                                        aVM.Refresh();
                                                    }
                                                }
                                            }
                                            else if ( lItem.GetReaderSNSideB().SequenceEqual(lReaderItem.GetReaderSN()) )
                                            {
                                                // Mirror case: this reader is on side B, so side A's
                                                // partner supplies PartitionNameA.
                                                ReaderItem lPartnerReaderItem = App.Database.ReaderItemList.FirstOrDefault(i => i.ReaderSN.SequenceEqual(lItem.GetReaderSNSideA()));

                                                if ( lPartnerReaderItem != null )
                                                {
                                                    lItem.PartitionNameA = lPartnerReaderItem.ReaderPartitionName;

                                                    await App.Database.SaveItemAsync(lItem);

                                                    if ( aVM != null )
                                                    {
                                                        aVM.Refresh();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Returned whether or not any database row changed.
                            return lData;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, here and in the error log below, and the
                // method then returns null.
                TimeStampDebug($"Reading site label - Exception: {ex.Message}" );

                mlogger.Error( "Reading site label Exception: ", ex.Message );
            }

            // Reached when the timer signal is false, unserialising fails or yields null, or an
            // exception was caught.
            return null;
        }
    }
}
