/*
 * Tests the app's SQLite store through SiteDatabase: saved rows are read back after the connection
 * pool is reset, deleting a site removes its own doors, readers and events, an update keeps its
 * row key, and an older file is upgraded at app start. A module initializer points XDG_DATA_HOME
 * at one temporary folder before any test runs. Each test's constructor points it back there, so
 * the database file and the log file that the log test reads both sit in that folder. All tests
 * share that one database file, so each test keys its rows by its own site serial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Bluetooth.Dralelin;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using Dralelin.Logging;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace BluetoothDralelin.Tests
{
    internal static class TestDataFolder
    {
        /// <summary>
        /// Set once by Use and read by every DatabaseTests constructor; this property is the only
        /// place the path is kept.
        /// </summary>
        internal static string Folder { get; private set; }

        // Before any test runs, the app's data folder (database, preferences, logs) becomes a new
        // temporary folder, so no test writes into the real user folder.
        [ModuleInitializer]
        internal static void Use()
        {
            Folder = Directory.CreateTempSubdirectory("dralelin.tests.").FullName;
            // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, which is how the
            // log path built from it later ends up in this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            // Deletes the folder recursively, with everything the tests wrote into it, when the
            // test process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Test rows sit side by side in one shared file, so assertions select by site serial with
    /// Single or Assert.Single rather than counting whole lists.
    /// </summary>
    public class DatabaseTests
    {
        // An app session started by another test points the data folder elsewhere; these tests use
        // the folder the database and the log were opened in.
        public DatabaseTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before each one.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestDataFolder.Folder);
        }

        // Each test uses its own site serials: the database file is shared by all tests.
        private static byte[] Serial(byte aSite, byte aIndex)
        {
            // The second byte is the test's site number and the third is the item within that
            // site; for example, Serial(3, 1) gives D0 03 01 01, the reader of the site that the
            // delete test removes.
            return new byte[] { 0xD0, aSite, aIndex, 0x01 };
        }

        private static string Hex(byte[] aBytes)
        {
            // Gives text such as "D0-01-00-01"; tuples holding byte arrays compare them by
            // reference, so arrays are turned into text before Assert.Equal.
            return BitConverter.ToString(aBytes);
        }

        // As App does: one SiteDatabase as App.Database, initialised, lists and keys loaded.
        private static async Task<SiteDatabase> OpenAsync()
        {
            var database = new SiteDatabase();
            // Replaces App's private static database field by reflection; if that field is
            // renamed, GetField returns null and SetValue throws before any test step runs.
            typeof(App).GetField("mDatabase", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, database);
            await database.InitializeAsync();
            await database.UpdateList(true);
            return database;
        }

        // Closes the SQLite file; the next query opens it again.
        private static Task<SiteDatabase> ReopenAsync()
        {
            // OpenAsync then builds a fresh SiteDatabase and reloads its lists, so the assertions
            // after a reopen read what the file holds, not objects kept in memory.
            SQLiteAsyncConnection.ResetPool();
            return OpenAsync();
        }

        /// <summary>
        /// Adds one site with a door, a reader and an event, all under aSite; the door's side A and
        /// the reader share aReaderSN and ObjectID 3.
        /// </summary>
        private static async Task AddSiteAsync(SiteDatabase aDatabase, byte[] aSite, byte[] aReaderSN)
        {
            await aDatabase.SaveItemAsync(new SiteItem { Name = "Site", MasterModuleSN = aSite });
            await aDatabase.SaveItemAsync(new DoorItem { Name = "Front door", MasterModuleSN = aSite, ModuleSN = aSite, ObjectID = 3, ReaderSNSideA = aReaderSN });
            await aDatabase.SaveItemAsync(new ReaderItem { Name = "KX-R1", MasterModuleSN = aSite, ModuleSN = aSite, ObjectID = 3, ReaderSN = aReaderSN, DeviceID = Guid.NewGuid() });
            await aDatabase.SaveItemAsync(new EventItem { DisplayName = "Front door", MasterModuleSN = aSite, ReaderSN = aReaderSN, Date = DateTime.Now });
        }

        private static SiteRegistrationCode Code(SiteDatabase aDatabase, byte[] aSite, byte aCode)
        {
            // Both the serial and the eight code bytes go through the database's GetString, the
            // same conversion the lookups use later; for example, aCode 0x5A makes eight 0x5A
            // bytes.
            return new SiteRegistrationCode { MasterModuleSN = aDatabase.GetString(aSite), RegistrationCodeBytes = aDatabase.GetString(Enumerable.Repeat(aCode, 8).ToArray()) };
        }

        [Fact]
        public async Task SitesDoorsReadersEventsCodesAndKeysAreKeptAcrossAReopen()
        {
            byte[] site = Serial(1, 0), readerSN = Serial(1, 1);
            var database = await OpenAsync();
            await database.SaveItemAsync(new SiteItem { Name = "Office", MasterModuleSN = site });
            await database.SaveItemAsync(new DoorItem { Name = "Front door", MasterModuleSN = site, ModuleSN = site, ObjectID = 3, ReaderSNSideA = readerSN, PartitionNameA = "Lobby" });
            var deviceID = Guid.NewGuid();
            await database.SaveItemAsync(new ReaderItem
            {
                Name = "KX-R1", DeviceID = deviceID, MasterModuleSN = site, ModuleSN = site, ReaderSN = readerSN, ObjectID = 3, ObjectType = 4,
                ReaderPartitionName = "Lobby", MinimumRssiQuality = 40, NFCMinimumRssiQuality = 70, UnlockingTriggerType = (int)DoorUnlockingTriggerType.Voice,
                BiometricAuthenticationType = 2, Pinned = true, Position = 2, PairingEnabled = true, PairingRetries = 1
            });
            var date = new DateTime(2024, 1, 31, 14, 25, 3);
            await database.SaveItemAsync(new EventItem { DisplayName = "Front door", DetailId = "InvalidCard", DetailVisible = true, MasterModuleSN = site, ReaderSN = readerSN, Date = date });
            // SaveRegistrationCode and SaveKeys return a bool, asserted true so that a refused
            // save fails here rather than at the lookups after the reopen.
            Assert.True(database.SaveRegistrationCode(Code(database, site, 0x5A)));
            Assert.True(database.SaveKeys(new SiteKeys { MasterModuleSN = database.GetString(site), CoapMasterKey = "AAECAwQFBgcICQoLDA0ODw==", CredentialToken = "746F6B656E" }));

            database = await ReopenAsync();

            // Each list is filtered by this test's site serial; Single throws if the row is
            // missing or was saved twice.
            Assert.Equal("Office", database.SiteItemList.Single(i => i.GetMasterModuleSN().SequenceEqual(site)).Name);
            var door = database.DoorItemList.Single(i => i.GetMasterModuleSN().SequenceEqual(site));
            Assert.Equal(("Front door", Hex(site), (byte)3, Hex(readerSN), "Lobby"), (door.Name, Hex(door.GetModuleSN()), door.ObjectID, Hex(door.GetReaderSNSideA()), door.PartitionNameA));
            var reader = database.ReaderItemList.Single(i => i.GetMasterModuleSN().SequenceEqual(site));
            Assert.Equal(("KX-R1", deviceID, Hex(site), Hex(readerSN), (byte)3, (ushort)4, "Lobby"), (reader.Name, reader.DeviceID, Hex(reader.GetModuleSN()), Hex(reader.GetReaderSN()), reader.ObjectID, reader.ObjectType, reader.ReaderPartitionName));
            // The third expected value, 4, is what (int)DoorUnlockingTriggerType.Voice must equal
            // for this tuple to match.
            Assert.Equal((40, 70, 4, 2, true, 2, true, 1), (reader.MinimumRssiQuality, reader.NFCMinimumRssiQuality, reader.UnlockingTriggerType, reader.BiometricAuthenticationType, reader.Pinned, reader.Position, reader.PairingEnabled, reader.PairingRetries));
            var item = database.EventItemList.Single(i => i.GetMasterModuleSN().SequenceEqual(site));
            // The date has whole seconds and must come back exactly equal, which checks the stored
            // DateTime round trip.
            Assert.Equal(("Front door", "InvalidCard", true, Hex(readerSN), date), (item.DisplayName, item.DetailId, item.DetailVisible, Hex(item.GetReaderSN()), item.Date));
            Assert.Equal(Code(database, site, 0x5A).RegistrationCodeBytes, database.SiteRegistrationCodeList.Single(i => i.MasterModuleSN == database.GetString(site)).RegistrationCodeBytes);
            var keys = database.SiteKeysList.Single(i => i.MasterModuleSN == database.GetString(site));
            Assert.Equal(("AAECAwQFBgcICQoLDA0ODw==", "746F6B656E"), (keys.CoapMasterKey, keys.CredentialToken));
        }

        [Fact]
        public void TheEventsOfAnEarlierVersionAreKeptWhenTheirTableGainsAColumn()
        {
            // The database of an earlier version, whose events have no DetailVisible column yet.
            string data = Directory.CreateTempSubdirectory("dralelin").FullName;
            string file = Path.Combine(data, DatabaseConstants.DatabaseFilename);
            // The using block closes this connection before the app opens the same file.
            using (var old = new SQLiteConnection(file))
            {
                // The version row of 1.2 marks the file as older; the app is expected to raise it
                // to 1.3 while keeping the event row inserted below.
                old.Execute("CREATE TABLE VersionItem (ID integer primary key autoincrement not null, Version float)");
                old.Execute("INSERT INTO VersionItem (Version) VALUES (?)", 1.2);
                old.Execute("CREATE TABLE EventItem (ID integer primary key autoincrement not null, MasterModuleSN blob, ReaderSN blob, DisplayName varchar(128), DetailId varchar, Date bigint)");
                // Date goes in as ticks in a bigint column, the form sqlite-net uses for DateTime
                // by default.
                old.Execute("INSERT INTO EventItem (DisplayName, DetailId, Date) VALUES (?, ?, ?)", "Front door", "InvalidCard", DateTime.Now.Ticks);
            }

            // The app's start brings it to the current version.
            using (AppSession app = new AppSession(aDataFolder: data))
                app.Run("wait 2");

            using (var current = new SQLiteConnection(file))
            {
                // The version moved to 1.3 and the old row is still readable, so the upgrade kept
                // the table's data.
                Assert.Equal(1.3, current.ExecuteScalar<double>("SELECT Version FROM VersionItem"));
                Assert.Equal("Front door", current.ExecuteScalar<string>("SELECT DisplayName FROM EventItem"));
            }
        }

        [Fact]
        public async Task AnUpdateKeepsTheRowKey()
        {
            byte[] site = Serial(2, 0);
            var database = await OpenAsync();
            var reader = new ReaderItem { Name = "KX-R1", MasterModuleSN = site, ReaderSN = Serial(2, 1) };
            await database.SaveItemAsync(reader);
            // SaveItemAsync fills in ID on the first insert; the second save, carrying that
            // nonzero ID, must update the same row.
            int id = reader.ID;

            reader.Pinned = true;
            reader.Position = 5;
            await database.SaveItemAsync(reader);

            Assert.NotEqual(0, id);
            Assert.Equal(id, reader.ID);
            // Single throws if the second save inserted a new row instead of updating, so a
            // duplicate row fails the test here too.
            var stored = (await database.GetReadersAsync()).Single(i => i.GetMasterModuleSN().SequenceEqual(site));
            Assert.Equal((id, true, 5), (stored.ID, stored.Pinned, stored.Position));
        }

        [Fact]
        public async Task DeletingASiteDeletesItsDoorsReadersAndEventsOnly()
        {
            byte[] deleted = Serial(3, 0), kept = Serial(4, 0);
            var database = await OpenAsync();
            await AddSiteAsync(database, deleted, Serial(3, 1));
            await AddSiteAsync(database, kept, Serial(4, 1));
            // OpenAsync loaded the lists before these rows existed; without this refresh, the
            // Single below would find no site.
            await database.UpdateList();

            // Only the site item is deleted; the checks after the reopen show that its doors,
            // readers and events went with it while the other site's rows stayed.
            await database.DeleteItemAsync(database.SiteItemList.Single(i => i.GetMasterModuleSN().SequenceEqual(deleted)));

            database = await ReopenAsync();
            Assert.DoesNotContain(database.SiteItemList, i => i.GetMasterModuleSN().SequenceEqual(deleted));
            Assert.DoesNotContain(database.DoorItemList, i => i.GetMasterModuleSN().SequenceEqual(deleted));
            Assert.DoesNotContain(database.ReaderItemList, i => i.GetMasterModuleSN().SequenceEqual(deleted));
            Assert.DoesNotContain(database.EventItemList, i => i.GetMasterModuleSN().SequenceEqual(deleted));
            Assert.Single(database.SiteItemList, i => i.GetMasterModuleSN().SequenceEqual(kept));
            Assert.Single(database.DoorItemList, i => i.GetMasterModuleSN().SequenceEqual(kept));
            Assert.Single(database.ReaderItemList, i => i.GetMasterModuleSN().SequenceEqual(kept));
            Assert.Single(database.EventItemList, i => i.GetMasterModuleSN().SequenceEqual(kept));
        }

        [Fact]
        public async Task RemovingAPendingCodeRemovesThatCodeOnly()
        {
            byte[] first = Serial(5, 0), second = Serial(6, 0);
            var database = await OpenAsync();
            database.SaveRegistrationCode(Code(database, first, 0x11));
            database.SaveRegistrationCode(Code(database, second, 0x22));

            // RemoveRegistrationCode takes the raw serial bytes, while the list holds the serials
            // as GetString text.
            Assert.True(database.RemoveRegistrationCode(second));

            // A local function, so each check reads SiteRegistrationCodeList afresh.
            string[] Pending() => database.SiteRegistrationCodeList.Select(i => i.MasterModuleSN).ToArray();
            Assert.Contains(database.GetString(first), Pending());
            Assert.DoesNotContain(database.GetString(second), Pending());
            // Checking again after UpdateKeyList shows that the removal survives this reload of
            // the lists.
            database.UpdateKeyList();
            Assert.Contains(database.GetString(first), Pending());
            Assert.DoesNotContain(database.GetString(second), Pending());
        }

        [Fact]
        public void ALogLineIsReadBackByTheLogPageParser()
        {
            Forms.Init(null, null);
            // A GUID in "N" form, 32 hex digits, makes this log line distinct from any other
            // test's line.
            string text = "Door opened " + Guid.NewGuid().ToString("N");

            // The expected LogText below shows the "::" read back as a line break and the comma
            // inside the name read back as a semicolon.
            CrossLoggingService.Current.Warn("{0}::Name: {1}", text, "Front door, east");

            // As LogPage reads the file: split on new lines, newest first, one view model per line.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logs", "nlog_dralelin.csv");
            // The constructor reset XDG_DATA_HOME and LocalApplicationData follows it, so this
            // path names the log file in the test folder.
            var lines = new List<string>(File.ReadAllText(file).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // Reversed so the newest line comes first, which makes First the line just written.
            lines.Reverse();
            var logs = new LogViewModelList(lines);

            var log = logs.First();
            Assert.Equal("WARN:", log.LogType);
            Assert.Equal(text + Environment.NewLine + "Name: Front door; east", log.LogText);
            Assert.True(DateTime.Now - DateTime.Parse(log.Stamp) < TimeSpan.FromMinutes(1));
            // Last is the file's first line, whose Stamp is the literal "time".
            Assert.Equal("time", logs.Last().Stamp);
        }
    }
}
