/*
 * Maps one event record to the SQLite table "EventItem": master module and reader serial numbers,
 * a display name of at most 128 characters, a detail id with a visibility flag, and a date.
 */
using System;
using SQLite;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Database
{
    [SQLite.Table("EventItem")]
    public class EventItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public byte[] MasterModuleSN { get; set; } = new byte[4];
        public byte[] ReaderSN { get; set; } = new byte[4];

        [MaxLength(128)]
        public string DisplayName { get; set; }

        public string DetailId { get; set; }
        public bool DetailVisible { get; set; }

        public System.DateTime Date { get; set; }

        /// <summary>
        /// Returns the stored array only when it holds exactly 4 bytes; otherwise it returns a new
        /// zeroed 4-byte array.
        /// </summary>
        public byte[] GetMasterModuleSN()
        {
            if ((MasterModuleSN != null) && (MasterModuleSN.Length == 4))
                return MasterModuleSN;
            else
                return new byte[4];
        }

        public byte[] GetReaderSN()
        {
            if ((ReaderSN != null) && (ReaderSN.Length == 4))
                return ReaderSN;
            else
                return new byte[4];
        }
    }
}
