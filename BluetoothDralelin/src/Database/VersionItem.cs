/*
 * SQLite table row that stores one version number under an auto-incrementing integer key.
 */
using System;
using SQLite;

namespace Bluetooth.Dralelin.Database
{
    [Table("VersionItem")]
    public class VersionItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public double Version { get; set; }
    }
}
