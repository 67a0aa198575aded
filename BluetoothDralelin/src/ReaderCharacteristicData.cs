/*
 * Holds the fields decoded from a reader's characteristics. The arrays are preallocated at fixed
 * sizes because UnserializeSite copies into them in place. The getters read ObjectType and
 * SequenceNumber with BitConverter in platform byte order.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using Plugin.BLE.Abstractions;

    public class ReaderCharacteristicData
    {
        public byte[] ReaderSN = new byte[4];
        public byte[] MasterModuleSN = new byte[4];

        public byte[] ModuleSN = new byte[4];
        public byte[] ObjectType = new byte[2];
        public EntityTypeEnum GetEntityType { get { return (EntityTypeEnum)System.BitConverter.ToUInt16(this.ObjectType, 0); } }
        public UInt16 GetObjectType { get { return (System.BitConverter.ToUInt16(this.ObjectType, 0)); } }
        public byte ObjectID = 0xFF;
        public byte[] SequenceNumber = new byte[4];
        /// <summary>
        /// The UInt32 is widened to long, so the sequence number never reads negative.
        /// </summary>
        public long GetSequenceNumber { get { return (System.BitConverter.ToUInt32(this.SequenceNumber, 0)); } }

        public byte DoorSide = 0x00;

        /// <summary>
        /// Only 0x00 is side A, and every other value counts as side B.
        /// </summary>
        public bool IsDoorSideA { get { return (this.DoorSide == 0x00) ? true : false; } }
        public bool IsDoorSideB { get { return (this.DoorSide == 0x00) ? false : true; } }

        public string GetDoorSide { get { return (this.DoorSide == 0x00) ? "A" : "B"; } }

        public string DoorLabel;
        public string SiteLabel;
        public string PartitionLabel;
    }
}
