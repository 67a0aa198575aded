/*
 * Holds the SQLite database file name, the flags used to open it and its full path on the device,
 * plus string constants for other settings.
 */
using Microsoft.Win32.SafeHandles;
using SQLite;
using System;
using System.IO;
using Xamarin.Essentials;

namespace Bluetooth.Dralelin.Database
{
	public class DatabaseConstants
	{
        public const string DatabaseFilename = "Sites.db3";
        /// <summary>
        /// Create makes the file if it is absent, ReadWrite allows writes, and SharedCache lets
        /// connections in one process share a cache.
        /// </summary>
        public const SQLiteOpenFlags Flags = SQLiteOpenFlags.Create |
                                             SQLiteOpenFlags.ReadWrite |
                                             SQLiteOpenFlags.SharedCache;
        /// <summary>
        /// Recomputed on each read, giving the app data directory joined with "Sites.db3".
        /// </summary>
        public static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, DatabaseFilename);

        public const string SECURE_PASSWORD = "DralelinBlePassword";
        public const string SECURE_PASSWORD_HINT = "DralelinBlePasswordHint";
        public static string SHOW_PINNED_DOORS_ONLY = "ShowPinnedDoorsOnly";
    }
}
