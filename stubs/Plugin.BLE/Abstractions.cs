// Stands in for Plugin.BLE's Plugin.BLE.Abstractions types: advertisement records, device state,
// connect parameters, connection interval.
using System;
using System.Text;

namespace Plugin.BLE.Abstractions
{
    /// <summary>Type of an advertisement record (Bluetooth "AD type" numbers).</summary>
    public enum AdvertisementRecordType
    {
        UuidsComplete128Bit = 0x07,
        ShortLocalName = 0x08,
        CompleteLocalName = 0x09,
        TxPowerLevel = 0x0A,
        /// <summary>Not an AD type: a pseudo record whose first data byte is non-zero when the device accepts connections.</summary>
        IsConnectable = 0xAA
    }

    /// <summary>One record of a device's advertisement.</summary>
    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType aType, byte[] aData)
        {
            Type = aType;
            Data = aData;
        }

        public AdvertisementRecordType Type { get; }

        public byte[] Data { get; }

        /// <summary>The type and the data bytes in hex, e.g. "TxPowerLevel: 0xF4".</summary>
        public override string ToString()
        {
            StringBuilder vHex = new StringBuilder();
            if (Data != null)
            {
                foreach (byte b in Data)
                {
                    vHex.Append(b.ToString("X2"));
                }
            }
            return string.Format("{0}: 0x{1}", Type, vHex);
        }
    }

    /// <summary>Connection state of a device.</summary>
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    /// <summary>Options of a connect; the simulated adapter keeps no use for them.</summary>
    public struct ConnectParameters
    {
        public ConnectParameters(bool aAutoConnect = false, bool aForceBleTransport = false)
        {
            AutoConnect = aAutoConnect;
            ForceBleTransport = aForceBleTransport;
        }

        public bool AutoConnect { get; }

        public bool ForceBleTransport { get; }
    }

    /// <summary>Requested connection interval (Android).</summary>
    public enum ConnectionInterval
    {
        Normal = 0,
        High = 1,
        Low = 2
    }

    /// <summary>A service name looked up by id.</summary>
    public struct KnownService
    {
        public KnownService(string aName, Guid aId)
        {
            Name = aName;
            Id = aId;
        }

        public string Name { get; }

        public Guid Id { get; }
    }

    /// <summary>A characteristic name looked up by id.</summary>
    public struct KnownCharacteristic
    {
        public KnownCharacteristic(string aName, Guid aId)
        {
            Name = aName;
            Id = aId;
        }

        public string Name { get; }

        public Guid Id { get; }
    }

    /// <summary>Names of a few standard services; any other id gets "Unknown Service".</summary>
    public static class KnownServices
    {
        public static KnownService Lookup(Guid aId)
        {
            switch (ShortId(aId))
            {
                case 0x1800:
                    return new KnownService("Generic Access", aId);
                case 0x1801:
                    return new KnownService("Generic Attribute", aId);
                case 0x180A:
                    return new KnownService("Device Information", aId);
                default:
                    return new KnownService("Unknown Service", aId);
            }
        }

        /// <summary>The 16-bit number of an id in the Bluetooth base UUID (0000xxxx-0000-1000-8000-00805f9b34fb), else -1.</summary>
        internal static int ShortId(Guid aId)
        {
            string vText = aId.ToString();
            if (vText.StartsWith("0000") && vText.EndsWith("-0000-1000-8000-00805f9b34fb"))
            {
                return Convert.ToInt32(vText.Substring(4, 4), 16);
            }
            return -1;
        }
    }

    /// <summary>Names of a few standard characteristics; any other id gets "Unknown Characteristic".</summary>
    public static class KnownCharacteristics
    {
        public static KnownCharacteristic Lookup(Guid aId)
        {
            switch (KnownServices.ShortId(aId))
            {
                case 0x2A00:
                    return new KnownCharacteristic("Device Name", aId);
                case 0x2A01:
                    return new KnownCharacteristic("Appearance", aId);
                default:
                    return new KnownCharacteristic("Unknown Characteristic", aId);
            }
        }
    }
}
