/*
 * Exercises the site and door view models outside the running app: a SiteDatabase with one site
 * and one pinned reader is put in place through reflection, a SiteViewModelList is built by hand
 * from it, and each test runs its body inside MainThread.Run. The tests check that Update carries
 * saved reader settings onto the door, that a site hides when its only door is hidden, and that a
 * pinned door with no live device shows its stored name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bluetooth.Dralelin;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace BluetoothDralelin.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// The same serial is given to the site item and to the reader's MasterModuleSN.
        /// </summary>
        private static readonly byte[] SiteSN = { 0x0A, 0x0B, 0x0C, 0x0D };
        private static readonly byte[] ReaderSN = { 0x11, 0x22, 0x33, 0x44 };

        static ViewModelTests()
        {
            // Runs once, before any test in this class, so Xamarin.Forms is initialised before any
            // view model is created.
            Forms.Init(null, null);
        }

        // App.Database holding one site with one pinned reader; the view models read it live.
        private static ReaderItem UseDatabaseWithOnePinnedReader()
        {
            var reader = new ReaderItem { DeviceID = Guid.NewGuid(), MasterModuleSN = SiteSN, ReaderSN = ReaderSN, Name = "KX-R1", Pinned = true, MinimumRssiQuality = 20, NFCMinimumRssiQuality = 70 };
            var database = new SiteDatabase
            {
                SiteItemList = new List<SiteItem> { new SiteItem { Name = "Office", MasterModuleSN = SiteSN } },
                DoorItemList = new List<DoorItem>(),
                ReaderItemList = new List<ReaderItem> { reader }
            };
            // The private static field is found by name, so if mDatabase is renamed, GetField
            // returns null and this line throws.
            typeof(App).GetField("mDatabase", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, database);
            return reader;
        }

        // The site list as DralelinBle fills it for a pinned door whose reader is not advertising.
        private static SiteViewModelList ShowPinnedDoor(ReaderItem aReader)
        {
            var list = new SiteViewModelList();
            var site = new SiteViewModel(new Site(App.Database.SiteItemList[0]), AuthenticationType.None);
            // The door is built from the reader's saved values, so its thresholds start at 20 and
            // 70.
            site.DeviceViewModelList.Add(aReader.DeviceID, null, true, "Front door", aReader.Name, aReader.MasterModuleSN, aReader.ModuleSN,
                                         aReader.ObjectID, aReader.ReaderSN, 0xFF, aReader.MinimumRssiQuality, aReader.NFCMinimumRssiQuality, null);
            list.Add(site);
            return list;
        }

        [Fact]
        public void SavedReaderSettingsPassedToUpdateShowOnItsDoor()
        {
            MainThread.Run(() =>
            {
                var reader = UseDatabaseWithOnePinnedReader();
                var list = ShowPinnedDoor(reader);

                // The stored reader is changed after the door was built (20 to 60, 70 to 90,
                // trigger NFC), so the door shows the new values only if Update copies them
                // across.
                reader.MinimumRssiQuality = 60;
                reader.NFCMinimumRssiQuality = 90;
                reader.UnlockingTriggerType = (int)DoorUnlockingTriggerType.NFC;
                list.Update(reader);

                // Assert.Same checks that FindSite returns the very site object that was added,
                // not an equal copy.
                var door = list.Find(reader.DeviceID);
                Assert.Same(list[0], list.FindSite(reader.DeviceID));
                Assert.Equal(60, door.MinimumRssiQuality);
                Assert.Equal(90, door.NFCMinimumRssiQuality);
                Assert.Equal(DoorUnlockingTriggerType.NFC, door.DoorUnlockingTrigger);
            });
        }

        [Fact]
        public void SiteWithNoVisibleDoorIsHidden()
        {
            MainThread.Run(() =>
            {
                var list = ShowPinnedDoor(UseDatabaseWithOnePinnedReader());
                var site = list[0];

                // Hiding the site's only door must also hide the site and bring the whole list's
                // height down to 0.
                site.DeviceViewModelList[0].IsVisible = false;
                Assert.False(site.IsVisible);
                Assert.Equal(0, list.AllSitesItemViewHeight);

                site.DeviceViewModelList[0].IsVisible = true;
                Assert.True(site.IsVisible);
                Assert.True(site.SiteItemViewHeight > site.DeviceListViewHeight && site.DeviceListViewHeight > 0);
                Assert.Equal("Office", site.DisplayName);
            });
        }

        [Fact]
        public void PinnedDoorWithNoLiveDeviceShowsItsStoredName()
        {
            MainThread.Run(() =>
            {
                var door = ShowPinnedDoor(UseDatabaseWithOnePinnedReader())[0].DeviceViewModelList[0];

                // Without a live device, DisplayName falls back to the stored reader name (KX-R1),
                // while DoorName stays the "Front door" passed to Add.
                Assert.Null(door.BaseItem.Device);
                Assert.True(door.PinnedDoor);
                Assert.Equal("KX-R1", door.DisplayName);
                Assert.Equal("Front door", door.DoorName);
            });
        }
    }
}
