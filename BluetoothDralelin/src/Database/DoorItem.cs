/*
 * Maps one door record to the SQLite table "DoorItem": a name, the master module and module serial
 * numbers, an object id, and a partition name with a reader serial number for each of sides A and
 * B. Serial numbers are stored as byte arrays. The getter methods always hand callers a 4-byte
 * array, even when the stored value is null or has another length.
 */
using System.ComponentModel;
using SQLite;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Database
{
    [SQLite.Table("DoorItem")]
    public class DoorItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [MaxLength(32)]
        public string Name { get; set; }

        [DefaultValue(0)]
        public int NameVersion { get; set; }

        /// <summary>
        /// The initializer gives four zero bytes, but the setter accepts any array, including null.
        /// </summary>
        public byte[] MasterModuleSN { get; set; } = new byte[4];
        public byte[] ModuleSN { get; set; } = new byte[4];

        // Special "not found value" that we'll key off of in our lists
        public byte ObjectID { get; set; } = 0xff;

        [MaxLength(32)]
        public string PartitionNameA { get; set; }
        public byte[] ReaderSNSideA { get; set; } = new byte[4];
        [MaxLength(32)]
        public string PartitionNameB { get; set; }
        public byte[] ReaderSNSideB { get; set; } = new byte[4];


        /// <summary>
        /// A null or 3-byte value yields a new zeroed 4-byte array, so writing to that result
        /// leaves this item unchanged. A valid 4-byte value is returned as the same array, so
        /// writing to it changes this item.
        /// </summary>
        public byte[] GetMasterModuleSN()
        {
            if ((MasterModuleSN != null) && (MasterModuleSN.Length == 4))
                return MasterModuleSN;
            else
                return new byte[4];
        }

        public byte[] GetModuleSN()
        {
            if ((ModuleSN != null) && (ModuleSN.Length == 4))
                return ModuleSN;
            else
                return new byte[4];
        }

        public byte[] GetReaderSNSideA()
        {
            if ((ReaderSNSideA != null) && (ReaderSNSideA.Length == 4))
                return ReaderSNSideA;
            else
                return new byte[4];
        }

        public byte[] GetReaderSNSideB()
        {
            if ((ReaderSNSideB != null) && (ReaderSNSideB.Length == 4))
                return ReaderSNSideB;
            else
                return new byte[4];
        }
    }
}
