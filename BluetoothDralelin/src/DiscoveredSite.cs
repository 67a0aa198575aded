/*
 * Records the serial numbers and device Guid of a discovered site. The getters return the stored
 * array only when it is exactly 4 bytes long, and otherwise a new array of four zeros.
 */
namespace Bluetooth.Dralelin
{
    using System;

    public class DiscoveredSite
    {
        public DiscoveredSite(byte[] aMasterModuleSN, byte[] aReaderSN, Guid aDeviceId)
        {
            MasterModuleSN = aMasterModuleSN;
            ReaderSN = aReaderSN;
            DeviceId = aDeviceId;
        }

        public byte[] MasterModuleSN { get; set; }
        public byte[] ReaderSN { get; set; }
        public Guid DeviceId { get; set; }

        /// <summary>
        /// Joins the master module serial bytes as hex with "-" through StringHelper.BytesToHex.
        /// </summary>
        public string Name { get { return string.Format("Site {0}", StringHelper.BytesToHex(MasterModuleSN, "-")); } }

        public byte[] GetMasterModuleSN()
        {
            if (MasterModuleSN != null && MasterModuleSN.Length == 4)
                return MasterModuleSN;
            return new byte[4] { 0x00, 0x00, 0x00, 0x00 };
        }

        public byte[] GetReaderSN()
        {
            if (ReaderSN != null && ReaderSN.Length == 4)
                return ReaderSN;
            return new byte[4] { 0x00, 0x00, 0x00, 0x00 };
        }
    }
}
