/*
 * Stores sites, doors, readers and events in a local SQLite database through one shared async
 * connection, and keeps site registration codes and site keys as delimited strings. Those strings
 * live in app preferences, or in secure storage for the keys outside simulation. InitializeAsync
 * runs once per process: it clears or drops old tables, rebuilds the four data tables through
 * UpdateTable when the stored schema version differs from mVersion, records the version, and loads
 * the four in-memory lists through UpdateList. The delete methods trim those lists by hand, while
 * UpdateList replaces them with fresh query results. The two key lists are filled only by
 * UpdateKeyList, and the save and remove methods for codes and keys keep the stored string and the
 * matching list in step.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using SQLite;
using Xamarin.Essentials;

using Dralelin.Logging;

namespace Bluetooth.Dralelin.Database
{
    /// <summary>
    /// Every instance shares the static connection and the static initialized flag, so an
    /// InitializeAsync finished by one instance is seen by all of them; only the list properties
    /// belong to each instance.
    /// </summary>
    public class SiteDatabase
    {
        /// <summary>
        /// Created on first use of Database, so no file is opened until the first query; Lazy in
        /// its default mode runs the factory once even when several threads ask at the same moment.
        /// </summary>
        static readonly Lazy<SQLiteAsyncConnection> lazyInitializer = new Lazy<SQLiteAsyncConnection>(() =>
                    new SQLiteAsyncConnection(DatabaseConstants.DatabasePath,
                         DatabaseConstants.Flags, true));

        /// <summary>
        /// Static, so it spans all instances. It turns true only after InitializeAsync gets through
        /// every step, so a failure part way leaves it false and a later call runs the whole
        /// sequence again.
        /// </summary>
        private static bool mInitialized = false;

        private static SQLiteAsyncConnection Database => lazyInitializer.Value;

        /// <summary>
        /// Schema version kept in the VersionItem table. Any stored value not exactly equal to it
        /// makes InitializeAsync rebuild the four data tables, and that includes the 0.0 returned
        /// when no row exists.
        /// </summary>
        private static double mVersion = 1.3;

        /// <summary>
        /// These four lists are filled by UpdateList from their tables; the DeleteAll methods and
        /// DeleteItemAsync(SiteItem) also remove entries from them directly, so they match the rows
        /// just deleted without a reload.
        /// </summary>
        public List<SiteItem> SiteItemList { get; set; }
        public List<DoorItem> DoorItemList { get; set; }
        public List<ReaderItem> ReaderItemList { get; set; }
        public List<EventItem> EventItemList { get; set; }
        /// <summary>
        /// Filled only by InitializeSiteKeysList through UpdateKeyList, and null until then;
        /// SaveKeys and RemoveCredentialKeys keep it in step with the stored key string.
        /// </summary>
        public List<SiteKeys> SiteKeysList { get; set; }
        /// <summary>
        /// Filled only by InitializeSiteRegistrationCodeList through UpdateKeyList, and null until
        /// then; the code save and remove methods keep it in step with the preference string.
        /// </summary>
        public List<SiteRegistrationCode> SiteRegistrationCodeList { get; set; }

        /// <summary>
        /// Uses the library's table-info query, which returns one entry per column and none when
        /// the table is missing. The table name is the class name of T, and the calling thread
        /// blocks on .Result until the query finishes.
        /// </summary>
        public bool IsTableExists<T>()
        {
            var t = Database.GetTableInfoAsync(typeof(T).Name);
            return t.Result.Count != 0;
        }
        /// <summary>
        /// last_insert_rowid() reports the rowid of the most recent insert on the connection,
        /// whatever table that was; the class name of T is only placed in the FROM clause, and the
        /// first value is returned as int.
        /// </summary>
        public Task<int> GetLastRow<T>()
        {
            return Database.ExecuteScalarAsync<int>(string.Format("SELECT last_insert_rowid() FROM {0}", typeof(T).Name));
        }

        /// <summary>
        /// Rebuilds the table for aType so its columns match the current mapping while keeping
        /// existing rows. The old table is renamed to "backup" plus the name (SiteItem becomes
        /// backupSiteItem), a new table is created, the shared columns are copied over, and the
        /// backup is dropped. When no table exists yet, it is simply created.
        /// </summary>
        private Task UpdateTable(Type aType)
        {
            // Runs on a thread-pool task, so the blocking .Result reads below do not hold up the
            // caller's thread.
            return Task.Run(async () =>
            {
                try
                 {
                    string tableName = aType.Name;

                    // first rename the table
                    string backupTable = string.Format("backup{0}", tableName);
                    // A backup table left over from an earlier run is dropped first, so the rename
                    // below does not fail on a name already in use.
                    var backupStatus = Database.GetTableInfoAsync(backupTable);
                    // clean up.  This could be empty from a prior error
                    if (backupStatus.Result.Count > 0)
                    {
                        await Database.ExecuteAsync(
                            string.Format("DROP TABLE {0};", backupTable));
                    }

                    // An empty column list means the table does not exist yet, which sends control
                    // to the plain create in the else branch.
                    var tableStatus = Database.GetTableInfoAsync(tableName);
                    if (tableStatus.Result.Count > 0)
                    {
                        // rename old table
                        await Database.ExecuteAsync(
                          string.Format("ALTER TABLE {0} RENAME TO {1}", tableName, backupTable));

                        // create the new table with new colums
                        await Database.CreateTablesAsync(CreateFlags.None, aType);

                        // find everything that matches columns and copy down
                        var mappingInfo = await Database.GetMappingAsync(aType);

                        if (mappingInfo != null)
                        {
                            if (mappingInfo.Columns != null)
                            {
                                // Only the columns of the current mapping that the backup also
                                // has are listed; a column new in this version keeps its default.
                                var backupColumns = (await Database.GetTableInfoAsync(backupTable)).Select(c => c.Name).ToList();
                                string columns = string.Join(",", mappingInfo.Columns.Select(p => p.Name).Where(n => backupColumns.Contains(n, StringComparer.OrdinalIgnoreCase)));

                                // Example: a backup with ID and Name, and a mapping of ID, Name
                                // and Color, give "ID,Name" for both column lists. Each old row is
                                // copied with those two values, and Color takes its default.
                                await Database.ExecuteAsync(
                                    string.Format("INSERT INTO {0} ({1}) SELECT {2} FROM {3};", tableName, columns, columns, backupTable));

                                // drop the original table (backup) now that it has been copied.
                                await Database.ExecuteAsync(string.Format("DROP TABLE {0};", backupTable));
                            }
                        }
                    }
                    else
                    {
                        // if there was no table before we just now create it.
                        await Database.CreateTablesAsync(CreateFlags.None, aType);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above ends up here. It is logged, and then the
                    // library is asked to create the table for aType, whichever step the try had
                    // reached. A backup table left behind is dropped at the top of the next
                    // UpdateTable call for the same type.
                    CrossLoggingService.Current.Warn("UpdateTable: {0}", ex.Message);

                    // If it didn't work just create it brand new.
                    await Database.CreateTablesAsync(CreateFlags.None, aType).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Runs the start-up sequence on a thread-pool task and does nothing once mInitialized is
        /// true. The order matters: clean old tables, read the version, rebuild or create the data
        /// tables, store the version, then load the lists from the tables just prepared.
        /// </summary>
        public Task InitializeAsync()
        {
            return Task.Run(async () =>
            {
                if (!mInitialized)
                {
                    // In simulation every row of the five tables is deleted, VersionItem included.
                    // The version read below is then 0.0, so the four data tables are always
                    // rebuilt.
                    if (App.Simulation)
                    {
                        if (IsTableExists<VersionItem>())
                        {
                            await Database.DeleteAllAsync<VersionItem>().ConfigureAwait(false);
                        }

                        if (IsTableExists<SiteItem>())
                        {
                            await Database.DeleteAllAsync<SiteItem>().ConfigureAwait(false);
                        }
                        if (IsTableExists<EventItem>())
                        {
                            await Database.DeleteAllAsync<EventItem>().ConfigureAwait(false);
                        }
                        if (IsTableExists<DoorItem>())
                        {
                            await Database.DeleteAllAsync<DoorItem>().ConfigureAwait(false);
                        }
                        if (IsTableExists<ReaderItem>())
                        {
                            await Database.DeleteAllAsync<ReaderItem>().ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Outside simulation, a database with no VersionItem table holds data
                        // tables of unknown shape. They are dropped, so the rebuild below creates
                        // them fresh.
                        if (!IsTableExists<VersionItem>())
                        {
                            if (IsTableExists<SiteItem>())
                            {
                                await Database.DropTableAsync<SiteItem>().ConfigureAwait(false);
                            }
                            if (IsTableExists<EventItem>())
                            {
                                await Database.DropTableAsync<EventItem>().ConfigureAwait(false);
                            }
                            if (IsTableExists<DoorItem>())
                            {
                                await Database.DropTableAsync<DoorItem>().ConfigureAwait(false);
                            }
                            if (IsTableExists<ReaderItem>())
                            {
                                await Database.DropTableAsync<ReaderItem>().ConfigureAwait(false);
                            }
                        }
                    }

                    // Example: a first run outside simulation has no VersionItem table, so 0.0
                    // comes back. 0.0 differs from 1.3, and each UpdateTable call finds no table
                    // and creates it before the version row is written.
                    double version = await GetDatabaseVersionAsync();
                    if (version != mVersion)
                    {
                        await UpdateTable(typeof(SiteItem));
                        await UpdateTable(typeof(EventItem));
                        await UpdateTable(typeof(DoorItem));
                        await UpdateTable(typeof(ReaderItem));

                        // Need to call this to update the version in the table, 
                        // or this will be called eveytime.
                        await UpdateDatabaseVersion();
                    }
                    else
                    {
                        // keep it so we don't have to do this everytime.
                        // just save for the next time.
                        await UpdateDatabaseVersion();

                        // Tables are still created when the version matches, so a data table lost
                        // while the version row survived is made again, and an existing table is
                        // left in place.
                        await Database.CreateTablesAsync(CreateFlags.None, typeof(SiteItem)).ConfigureAwait(false);
                        await Database.CreateTablesAsync(CreateFlags.None, typeof(EventItem)).ConfigureAwait(false);
                        await Database.CreateTablesAsync(CreateFlags.None, typeof(DoorItem)).ConfigureAwait(false);
                        await Database.CreateTablesAsync(CreateFlags.None, typeof(ReaderItem)).ConfigureAwait(false);
                    }

                    // false skips UpdateKeyList, so start-up loads only the four table lists;
                    // SiteKeysList and SiteRegistrationCodeList stay as they were until
                    // UpdateKeyList runs.
                    await UpdateList(false);

                    mInitialized = true;
                }
            });
        }
        
        /// <summary>
        /// Reads the static flag, so it reports whether any instance has finished InitializeAsync
        /// in this process.
        /// </summary>
        public bool Initialized
        {
            get { return mInitialized; }
        }

        /// <summary>
        /// Reloads both key lists from storage, registration codes before site keys; the code
        /// reload carries over the Ready state of codes already in memory.
        /// </summary>
        public void UpdateKeyList()
        {
            // Site registration codes
            InitializeSiteRegistrationCodeList();

            // Site keys
            InitializeSiteKeysList();
        }

        /// <summary>
        /// Each list gets a new List from its query, one after another, so code holding an earlier
        /// reference keeps the old contents. The key lists are reloaded first unless aUpdateKeyList
        /// is false.
        /// </summary>
        public Task UpdateList(bool aUpdateKeyList = true)
        {
            return Task.Run(async () =>
            {
                if (aUpdateKeyList)
                {
                    UpdateKeyList();
                }

                SiteItemList = await GetSitesAsync();

                DoorItemList = await GetDoorsAsync();

                ReaderItemList = await GetReadersAsync();

                EventItemList = await GetEventsAsync();
            });
        }

        /// <summary>
        /// Empties the registration and key stores and their lists, then deletes every row of the
        /// five tables but keeps the tables themselves. The four table lists are left as they are.
        /// With the VersionItem rows gone, GetDatabaseVersionAsync returns 0.0 until
        /// UpdateDatabaseVersion writes a row again.
        /// </summary>
        public Task DeleteAllTablesAndKeys()
        {
            return Task.Run(async () =>
            {
                // Clear all records from site registration codes
                RemoveAllRegistrationCodes();

                // Clear all records from site credentials keys 
                RemoveAllCredentialKeys();

                if (IsTableExists<VersionItem>())
                {
                    await Database.DeleteAllAsync<VersionItem>().ConfigureAwait(false);
                }
                if (IsTableExists<SiteItem>())
                {
                    await Database.DeleteAllAsync<SiteItem>().ConfigureAwait(false);
                }
                if (IsTableExists<EventItem>())
                {
                    await Database.DeleteAllAsync<EventItem>().ConfigureAwait(false);
                }
                if (IsTableExists<DoorItem>())
                {
                    await Database.DeleteAllAsync<DoorItem>().ConfigureAwait(false);
                }
                if (IsTableExists<ReaderItem>())
                {
                    await Database.DeleteAllAsync<ReaderItem>().ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Base64 decoding for serials and registration codes held as strings. Input that is not
        /// valid Base64 throws FormatException, and null throws ArgumentNullException.
        /// </summary>
        public byte[] GetBytes(string data)
        {
            return Convert.FromBase64String(data);
        }
        
        /// <summary>
        /// Inverse of GetBytes. The Base64 alphabet has no '@' or '_', so encoded values can be
        /// joined with those separators in the stored strings.
        /// </summary>
        public string GetString(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// True when either list holds at least one entry; a list still null because UpdateKeyList
        /// has not run counts as empty.
        /// </summary>
        public bool IsAtLeastOneSiteRegisteredOrIsPendingRegistration()
        {
            if (SiteKeysList != null && SiteKeysList.Count > 0)
            {
                return true;
            }

            if (SiteRegistrationCodeList != null && SiteRegistrationCodeList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the Version of the first VersionItem row. A missing or empty table gives 0.0,
        /// which never equals mVersion and so forces a rebuild.
        /// </summary>
        public async Task<double> GetDatabaseVersionAsync()
        {
            if (IsTableExists<VersionItem>())
            {
                var versionList = await Database.Table<VersionItem>().ToListAsync();
                if (versionList != null && versionList.Count > 0)
                {
                    return versionList[0].Version;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Leaves the VersionItem table holding exactly one row with mVersion. An empty table gets
        /// a new row, the first row is rewritten only when its value differs, and every later row
        /// is deleted.
        /// </summary>
        public async Task UpdateDatabaseVersion()
        {
            await Database.CreateTablesAsync(CreateFlags.None, typeof(VersionItem)).ConfigureAwait(false);

            var versionList = await Database.Table<VersionItem>().ToListAsync();
            if (versionList != null && versionList.Count > 0)
            {
                if (versionList[0].Version != mVersion)
                {
                    versionList[0].Version = mVersion;
                    // The row read from the table has a non-zero ID, so SaveItemAsync updates it,
                    // and the int result is stored back into ID.
                    versionList[0].ID = await SaveItemAsync(versionList[0]);
                }

                if (versionList.Count > 1)
                {
                    for (int i = 1; i < versionList.Count; i++)
                    {
                        await DeleteItemAsync(versionList[i]);
                    }
                }
            }
            else
            {
                VersionItem item = new VersionItem
                {
                    Version = mVersion
                };

                item.ID = await SaveItemAsync(item);
            }
        }

        /// <summary>
        /// A zero ID marks an item not yet stored, so it is inserted; any other ID updates the row
        /// with that key. The SaveItemAsync overloads for sites, events, doors and readers follow
        /// the same rule.
        /// </summary>
        public Task<int> SaveItemAsync(VersionItem item)
        {
            if (item.ID != 0)
            {
                return Database.UpdateAsync(item);
            }
            else
            {
                return Database.InsertAsync(item);
            }
        }

        public async Task<int> DeleteItemAsync(VersionItem aItem)
        {
            return await Database.DeleteAsync(aItem);
        }

        //
        // sites
        //
        public Task<List<SiteItem>> GetSitesAsync()
        {
            return Database.Table<SiteItem>().ToListAsync();
        }

        public Task<SiteItem> GetSiteAsync(int id)
        {
            return Database.Table<SiteItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Filters in memory: every site row is loaded, and the first whose GetMasterModuleSN bytes
        /// match aMasterModuleSN in length and order is returned. When none match, the result is
        /// null.
        /// </summary>
        public Task<SiteItem> GetSiteAsync(byte[] aMasterModuleSN)
        {
            return Task.Run<SiteItem>(async () =>
            {
                var item = await Database.Table<SiteItem>().ToListAsync();
                if (item != null)
                {
                    return item.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN)).FirstOrDefault();
                }

                return null;
            });
        }

        public Task<int> SaveItemAsync(SiteItem item)
        {
            if (item.ID != 0)
            {
                return Database.UpdateAsync(item);
            }
            else
            {
                return Database.InsertAsync(item);
            }
        }

        /// <summary>
        /// Deletes the stored events of one site in two passes. First the rows found by a fresh
        /// query are deleted, then the objects with the same IDs are removed from EventItemList, so
        /// the list matches the table without a reload.
        /// </summary>
        public async Task DeleteAllEvents(byte[] aMasterModuleSN)
        {
            var list = await GetEventsAsync();
            if (list != null) 
            {
                var items = list.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
                if (items != null) 
                {
                    List<EventItem> itemList = items.ToList();
                    foreach (var item in itemList) 
                    {
                        await DeleteItemAsync(item);
                    }
                } 
            }

            var items2 = EventItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (items2 != null) 
            {
                // The matches are materialized first because the query reads EventItemList itself,
                // and removing from a List while enumerating it throws InvalidOperationException.
                List<EventItem> itemList = items2.ToList();
                foreach (var item in itemList) 
                {
                    EventItem temp = EventItemList.FirstOrDefault(i => i.ID == item.ID);
                    if (temp != null) 
                    { 
                        EventItemList.Remove(temp);
                    }
                }
            }
        }

        /// <summary>
        /// Same two passes as DeleteAllEvents, for doors: table rows first, then the DoorItemList
        /// entries with the same IDs.
        /// </summary>
        public async Task DeleteAllDoors(byte[] aMasterModuleSN)
        {
            var list = await GetDoorsAsync();
            if (list != null) 
            {
                var items = list.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
                if (items != null) 
                {
                    List<DoorItem> itemList = items.ToList();
                    foreach (var item in itemList) 
                    {
                        await DeleteItemAsync(item);
                    }
                } 
            }

            var items2 = DoorItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (items2 != null) 
            {
                List<DoorItem> itemList = items2.ToList();
                foreach (var item in itemList) 
                {
                    DoorItem temp = DoorItemList.FirstOrDefault(i => i.ID == item.ID);
                    if (temp != null) 
                    { 
                        DoorItemList.Remove(temp);
                    }
                }
            }
        }

        /// <summary>
        /// Same two passes as DeleteAllEvents, for readers: table rows first, then the
        /// ReaderItemList entries with the same IDs.
        /// </summary>
        public async Task DeleteAllReaders(byte[] aMasterModuleSN)
        {
            var list = await GetReadersAsync();
            if (list != null) 
            {
                var items = list.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
                if (items != null) 
                {
                    List<ReaderItem> itemList = items.ToList();
                    foreach (var item in itemList) 
                    {
                        await DeleteItemAsync(item);
                    }
                } 
            }

            var items2 = ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (items2 != null) 
            {
                List<ReaderItem> itemList = items2.ToList();
                foreach (var item in itemList) 
                {
                    ReaderItem temp = ReaderItemList.FirstOrDefault(i => i.ID == item.ID);
                    if (temp != null) 
                    { 
                        ReaderItemList.Remove(temp);
                    }
                }
            }
        }

        /// <summary>
        /// Deleting a site cascades by serial. Its events, doors and readers go first, then the
        /// site leaves SiteItemList, and last its row is deleted by primary key. The result is the
        /// library's count of deleted rows, 0 when no row had that ID.
        /// </summary>
        public async Task<int> DeleteItemAsync(SiteItem aSiteItem)
        {
            // Captured up front and used for the final delete by key, after the cascades have run.
            int ID = aSiteItem.ID;

            await DeleteAllEvents(aSiteItem.GetMasterModuleSN());

            await DeleteAllDoors(aSiteItem.GetMasterModuleSN());

            await DeleteAllReaders(aSiteItem.GetMasterModuleSN());

            var items = SiteItemList.Where(i => i.ID == aSiteItem.ID);
            if (items != null) 
            {
                List<SiteItem> itemList = items.ToList();
                foreach (var item in itemList) 
                {
                    SiteItem temp = SiteItemList.FirstOrDefault(i => i.ID == item.ID);
                    if (temp != null) 
                    { 
                        SiteItemList.Remove(temp);
                    }
                }
            }

            return await Database.DeleteAsync<SiteItem>(ID);
        }

        /// <summary>
        /// Works on a copy of SiteItemList because each DeleteItemAsync removes its site from the
        /// original. The first exception ends the loop and is logged, leaving any sites not yet
        /// reached in place.
        /// </summary>
        public async Task DeleteAllSites()
        {
            try 
            {
                List<SiteItem> siteList = new List<SiteItem>(SiteItemList);
                for (int i = siteList.Count - 1; i >= 0; i--)
                { 
                    await DeleteItemAsync(siteList[i]);
                }
            } 
            catch (Exception e) 
            {
                CrossLoggingService.Current.Warn("Delete All Sites: {0}", e.Message);
            }
        }

        //
        // events
        //
        public Task<List<EventItem>> GetEventsAsync()
        {
            return Database.Table<EventItem>().ToListAsync();
        }

        public Task<EventItem> GetSiteEventAsync(int id)
        {
            return Database.Table<EventItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        public Task<int> SaveItemAsync(EventItem item)
        {
            if (item.ID != 0)
            {
                return Database.UpdateAsync(item);
            }
            else
            {
                return Database.InsertAsync(item);
            }
        }

        public Task<int> DeleteItemAsync(EventItem item)
        {
            return Database.DeleteAsync(item);
        }

        //
        // doors
        //
        public Task<List<DoorItem>> GetDoorsAsync()
        {
            return Database.Table<DoorItem>().ToListAsync();
        }

        public Task<DoorItem> GetDoorAsync(int id)
        {
            return Database.Table<DoorItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        public Task<int> SaveItemAsync(DoorItem item)
        {
            if (item.ID != 0)
            {
                return Database.UpdateAsync(item);
            }
            else
            {
                return Database.InsertAsync(item);
            }
        }

        public Task<int> DeleteItemAsync(DoorItem item)
        {
            return Database.DeleteAsync(item);
        }

        // readers
        public Task<List<ReaderItem>> GetReadersAsync()
        {
            return Database.Table<ReaderItem>().ToListAsync();
        }

        /// <summary>
        /// Returns the first reader whose DeviceID equals aDeviceID, or null when none does.
        /// </summary>
        public Task<ReaderItem> GetReaderFromUuidAsync(Guid aDeviceID)
        {
            return Database.Table<ReaderItem>().Where(i => i.DeviceID == aDeviceID).FirstOrDefaultAsync();
        }

        public Task<ReaderItem> GetReaderAsync(int id)
        {
            return Database.Table<ReaderItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        public Task<int> SaveItemAsync(ReaderItem item)
        {
            if (item.ID != 0)
            {
                return Database.UpdateAsync(item);
            }
            else
            {
                return Database.InsertAsync(item);
            }
        }

        public Task<int> DeleteItemAsync(ReaderItem item)
        {
            return Database.DeleteAsync(item);
        }

        //
        // Site registration codes
        //
        public static string SECURE_KEYS = "DralelinBleSitesKeys";
        /// <summary>
        /// Preference key for registration codes. They are stored as entries joined by '@', and
        /// each entry is the Base64 serial, '_', and the Base64 code.
        /// </summary>
        public static string REGISTRATION_CODES = "SiteRegistrationCodes";
        /// <summary>
        /// Rebuilds SiteRegistrationCodeList from the stored string. For each entry it also builds
        /// SiteAndRegistrationCodeBytes: the decoded serial followed by the decoded code,
        /// re-encoded as Base64. Any exception is logged, and the codes parsed before it are still
        /// published.
        /// </summary>
        private void InitializeSiteRegistrationCodeList()
        {
            List<SiteRegistrationCode> list = SiteRegistrationCodeList;

            // Filled aside and published whole, so a reader on another thread never sees it half-built.
            List<SiteRegistrationCode> codes = new List<SiteRegistrationCode>();
            try
            {
                if (Preferences.ContainsKey(REGISTRATION_CODES))
                {
                    var strKeys = Preferences.Get(REGISTRATION_CODES, "");
                    if (!string.IsNullOrEmpty(strKeys))
                    {
                        // "a_b@c_d" splits into "a_b" and "c_d", and each entry then splits on
                        // '_'. Entries with fewer than two parts are skipped, and parts past the
                        // second are ignored.
                        List<string> keys = strKeys.Split('@').ToList<String>();
                        foreach (var key in keys)
                        {
                            List<string> data = key.Split('_').ToList<String>();
                            if (data != null && data.Count >= 2) // site id _ credential
                            {
                                SiteRegistrationCode src = new SiteRegistrationCode();
                                src.MasterModuleSN = data[0];
                                src.RegistrationCodeBytes = data[1];

                                byte[] utidBytes = App.Database.GetBytes(src.MasterModuleSN);
                                byte[] credBytes = App.Database.GetBytes(src.RegistrationCodeBytes);

                                // Example: a 4-byte serial and an 8-byte code give a 12-byte
                                // array, with the serial in bytes 0 to 3 and the code in bytes 4
                                // to 11.
                                byte[] together = new byte[utidBytes.Length + credBytes.Length];
                                System.Array.Copy(utidBytes, 0, together, 0, utidBytes.Length);
                                System.Array.Copy(credBytes, 0, together, utidBytes.Length, credBytes.Length);

                                src.SiteAndRegistrationCodeBytes = App.Database.GetString(together);

                                codes.Add(src);
                            }
                        }
                    }
                }

                // restore timer state
                if (list != null)
                {
                    // Codes reloaded from storage are new objects, so Ready is copied from the old
                    // object with the same serial, and a code still not ready has its timer
                    // started again. Codes with no old match keep the defaults of a new
                    // SiteRegistrationCode.
                    foreach (var item in list)
                    {
                        // if the code list was restored match it back up
                        SiteRegistrationCode match = codes.FirstOrDefault(i => i.MasterModuleSN == item.MasterModuleSN);
                        if (match != null)
                        {
                            match.Ready = item.Ready;
                            if (match.Ready == false)
                            {
                                match.StartTimer();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("InitializeSiteRegistationCodeList: {0}", e.Message);
            }
            SiteRegistrationCodeList = codes;
        }

        /// <summary>
        /// Replaces the code of the entry with the same serial, or appends the argument when there
        /// is none; it throws when SiteRegistrationCodeList is null.
        /// </summary>
        private void AddToSiteRegistrationCodeList(SiteRegistrationCode aSiteRegistrationCode)
        {
            SiteRegistrationCode src = SiteRegistrationCodeList.FirstOrDefault(i => i.MasterModuleSN == aSiteRegistrationCode.MasterModuleSN);
            if (src != null)
            {
                src.RegistrationCodeBytes = aSiteRegistrationCode.RegistrationCodeBytes;
            }
            else 
            {
                SiteRegistrationCodeList.Add(aSiteRegistrationCode);
            }
        }

        /// <summary>
        /// Stores or replaces the entry for the code's serial in the preference string and mirrors
        /// it in SiteRegistrationCodeList. It returns false only when an exception occurs; a null
        /// argument does nothing and returns true.
        /// </summary>
        public bool SaveRegistrationCode(SiteRegistrationCode aSiteRegistrationCode)
        {
            try
            {
                if (aSiteRegistrationCode != null)
                {
                    string value = $"{aSiteRegistrationCode.MasterModuleSN}_{aSiteRegistrationCode.RegistrationCodeBytes}";

                    List<string> values = null;
                    
                    string strKeys = Preferences.Get(REGISTRATION_CODES, "");
                    if (!string.IsNullOrEmpty(strKeys))
                    {
                        values = strKeys.Split('@').ToList<String>();
                    }
                    else
                    {
                        values = new List<string>();
                    }

                    bool matched = false;
                    // Only the first entry with the same serial is replaced; entries with fewer
                    // than two parts are kept unchanged in the string.
                    for (int i = 0; i < values.Count; i++)
                    {
                        List<string> data = values[i].Split('_').ToList<String>();
                        if (data != null && data.Count >= 2) // site id _ token
                        {
                            if (data[0] == aSiteRegistrationCode.MasterModuleSN)
                            {
                                matched = true;
                                values[i] = value;
                                break;
                            }
                        }
                    }
                    if (!matched)
                    {
                        values.Add(value);
                    }

                    // Update the list
                    AddToSiteRegistrationCodeList(aSiteRegistrationCode);

                    // The in-memory list is updated before this write, so if that update throws,
                    // the catch returns false and the preference stays as it was.
                    string strValues = string.Join("@", values.ToArray());
                    Preferences.Set(REGISTRATION_CODES, strValues);

                    // The serial is Base64-decoded and logged as hex bytes joined by '-'.
                    CrossLoggingService.Current.Info("Registration storage updated::Site Id: {0}",
                        StringHelper.BytesToHex(GetBytes(aSiteRegistrationCode.MasterModuleSN),"-"));
                }
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("SaveRegistrationCode: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The serial arrives as bytes and is Base64-encoded to compare with stored entries. An
        /// empty or missing store returns true at once without touching SiteRegistrationCodeList.
        /// Only the first matching entry is removed, and when none is left the preference key is
        /// removed rather than storing an empty string.
        /// </summary>
        public bool RemoveRegistrationCode(byte[] aMasterModuleSN)
        {
            try
            {
                string masterModuleSN = GetString(aMasterModuleSN);

                List<string> values = null;

                string strKeys = Preferences.Get(REGISTRATION_CODES, "");
                if (!string.IsNullOrEmpty(strKeys))
                {
                    int found = -1;
                    values = strKeys.Split('@').ToList<String>();
                    for (int i = 0; i < values.Count; i++)
                    {
                        List<string> data = values[i].Split('_').ToList<String>();
                        if (data != null && data.Count >= 2)
                        {
                            if (data[0] == masterModuleSN)
                            {
                                found = i;
                                break;
                            }
                        }
                    }
                    if (found > -1)
                    {
                        values.RemoveAt(found);
                    }
                }
                else
                {
                    return true;
                }

                if (values.Count > 0)
                {
                    string strValues = string.Join("@", values.ToArray());
                    Preferences.Set(REGISTRATION_CODES, strValues);
                }
                else
                {
                    Preferences.Remove(REGISTRATION_CODES);
                }
                
                SiteRegistrationCode item = SiteRegistrationCodeList.FirstOrDefault(i => i.MasterModuleSN == masterModuleSN);
                if (item != null)
                {
                    SiteRegistrationCodeList.Remove(item);
                }

                CrossLoggingService.Current.Info("Registration storage removed::Site Id: {0}", 
                    StringHelper.BytesToHex(aMasterModuleSN, "-"));
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("RemoveRegistrationCode: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the preference key and clears the in-memory list; failures are logged, not
        /// thrown.
        /// </summary>
        public void RemoveAllRegistrationCodes()
        {
            try
            {
                Preferences.Remove(REGISTRATION_CODES);
                SiteRegistrationCodeList.Clear();
                CrossLoggingService.Current.Info("Registration storage remove all");
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("Registration storage remove all: {0}", e.Message);
            }
        }

        //
        // Site keys storage
        //
        private void InitializeSiteKeysList()
        {
            // A new empty list replaces the old one before reading. After a failed read, the list
            // is empty or holds only the entries parsed before the error.
            SiteKeysList = new List<SiteKeys>();
            try
            {
                string strKeys = null;
                // Simulation keeps keys in plain preferences. Otherwise secure storage is read,
                // blocking on .Result, and any error from it reaches the catch below.
                if (App.Simulation)
                {
                    strKeys = Preferences.Get(SECURE_KEYS, string.Empty);
                }
                else
                {
                    strKeys = SecureStorage.GetAsync(SECURE_KEYS).Result;
                }

                if (!string.IsNullOrEmpty(strKeys))
                {
                    List<string> keys = strKeys.Split('@').ToList<String>();
                    foreach (var key in keys)
                    {
                        List<string> data = key.Split('_').ToList<String>();
                        // Each entry needs at least three '_' parts: serial, CoapMasterKey and
                        // CredentialToken. Shorter entries are skipped.
                        if (data != null && data.Count >= 3) // site id _ ake, pem
                        {
                            SiteKeys sk = new SiteKeys();
                            sk.MasterModuleSN = data[0];
                            sk.CoapMasterKey = data[1];
                            sk.CredentialToken = data[2];
                            SiteKeysList.Add(sk);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("Secure Storage is not available: {0}", e.Message);
            }
        }

        /// <summary>
        /// Matches by serial and replaces both key fields of a match, or appends a new entry; it
        /// does nothing when either the argument or SiteKeysList is null.
        /// </summary>
        private void AddToSiteKeysList( SiteKeys aSiteKeys)
        {
            if (aSiteKeys != null && SiteKeysList != null)
            {
                SiteKeys sk = SiteKeysList.FirstOrDefault(i => i.MasterModuleSN == aSiteKeys.MasterModuleSN);
                if (sk != null)
                {
                    sk.CoapMasterKey = aSiteKeys.CoapMasterKey;
                    sk.CredentialToken = aSiteKeys.CredentialToken;
                }
                else
                {
                    SiteKeysList.Add(aSiteKeys);
                }
            }
        }

        /// <summary>
        /// Same upsert as SaveRegistrationCode, but on three-part entries and, outside simulation,
        /// on secure storage. It returns false when anything throws, and true otherwise, including
        /// for a null argument.
        /// </summary>
        public bool SaveKeys(SiteKeys aSiteKeys)
        {
            try
            {
                if (aSiteKeys != null)
                {
                    string value = $"{aSiteKeys.MasterModuleSN}_{aSiteKeys.CoapMasterKey}_{aSiteKeys.CredentialToken}";

                    List<string> keys = null;

                    string strKeys = null;
                    if (App.Simulation)
                    {
                        strKeys = Preferences.Get(SECURE_KEYS, string.Empty);
                    }
                    else
                    {
                        strKeys = SecureStorage.GetAsync(SECURE_KEYS).Result;
                    }
                    if (!string.IsNullOrEmpty(strKeys))
                    {
                        keys = strKeys.Split('@').ToList<String>();
                    }
                    else
                    {
                        keys = new List<string>();
                    }

                    bool matched = false;
                    // Only the first entry whose serial matches is replaced; when none matches,
                    // the new entry is appended at the end.
                    for (int i = 0; i < keys.Count; i++)
                    {
                        List<string> data = keys[i].Split('_').ToList<String>();
                        if (data != null && data.Count >= 3) // site id _ ake, pem
                        {
                            if (data[0] == aSiteKeys.MasterModuleSN)
                            {
                                matched = true;
                                keys[i] = value;
                                break;
                            }
                        }
                    }
                    if (!matched)
                    {
                        keys.Add(value);
                    }

                    // Update the list
                    AddToSiteKeysList(aSiteKeys);

                    string strValues = string.Join("@", keys.ToArray());

                    if (App.Simulation)
                    {
                        Preferences.Set(SECURE_KEYS, strValues);
                    }
                    else
                    {
                        // Wait blocks until the write completes, so a failure in it reaches the
                        // catch and the method returns false.
                        SecureStorage.SetAsync(SECURE_KEYS, strValues).Wait();
                    }
                    CrossLoggingService.Current.Info("Credential secured storage updated::Site Id: {0}",
                        StringHelper.BytesToHex(GetBytes(aSiteKeys.MasterModuleSN), "-"));
                }
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("Secure Storage is not available: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors RemoveRegistrationCode for three-part key entries, reading and writing the store
        /// chosen by App.Simulation. An empty store returns true without touching SiteKeysList, and
        /// a store left with no entries is removed rather than saved.
        /// </summary>
        public bool RemoveCredentialKeys(byte[] aMasterModuleSN)
        {
            try
            {
                string masterModuleSN = GetString(aMasterModuleSN);

                List<string> keys = null;

                // Get the list of coap keys we've already stored
                string strKeys = null;
                if (App.Simulation)
                {
                    strKeys = Preferences.Get(SECURE_KEYS, string.Empty);
                }
                else
                {
                    strKeys = SecureStorage.GetAsync(SECURE_KEYS).Result;
                }
                if (!string.IsNullOrEmpty(strKeys))
                {
                    int found = -1;
                    keys = strKeys.Split('@').ToList<String>();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        List<string> data = keys[i].Split('_').ToList<String>();
                        if (data != null && data.Count >= 3) // site id _ ake, pem
                        {
                            if (data[0] == masterModuleSN)
                            {
                                found = i;
                                break;
                            }
                        }
                    }
                    if (found > -1)
                    {
                        keys.RemoveAt(found);
                    }
                }
                else
                {
                    return true;
                }

                if (keys.Count > 0)
                {
                    string strValues = string.Join("@", keys.ToArray());
                    if (App.Simulation)
                    {
                        Preferences.Set(SECURE_KEYS, strValues);
                    }
                    else
                    {
                        SecureStorage.SetAsync(SECURE_KEYS, strValues).Wait();
                    }
                }
                else
                {
                    // With no entries left, the key itself is removed from whichever store is in
                    // use.
                    if (App.Simulation)
                    {
                        Preferences.Remove(SECURE_KEYS);
                    }
                    else
                    {
                        SecureStorage.Remove(SECURE_KEYS);
                    }
                }

                SiteKeys sk = SiteKeysList.FirstOrDefault(i => i.MasterModuleSN == masterModuleSN);
                if (sk != null)
                {
                    SiteKeysList.Remove(sk);
                }

                CrossLoggingService.Current.Info("Credential secured storage removed::Site Id: {0}", 
                    StringHelper.BytesToHex(aMasterModuleSN, "-"));
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("Secure Storage is not available: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the stored key string from the store in use and clears SiteKeysList; errors are
        /// logged, not thrown.
        /// </summary>
        public void RemoveAllCredentialKeys()
        {
            try
            {
                if (App.Simulation)
                {
                    Preferences.Remove(SECURE_KEYS);
                }
                else
                {
                    SecureStorage.Remove(SECURE_KEYS);
                }
                // Runs after the store removal, so the list is cleared only when that removal did
                // not throw.
                SiteKeysList.Clear();
                CrossLoggingService.Current.Info("Credential secured storage remove all");
            }
            catch (Exception e)
            {
                CrossLoggingService.Current.Warn("Secure Storage is not available: {0}", e.Message);
            }
        }
    }
}
