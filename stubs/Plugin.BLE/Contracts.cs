// Stands in for Plugin.BLE's Plugin.BLE.Abstractions.Contracts interfaces and enums, with the
// members the app calls, including the ones the published package lacks (location state, bonding,
// MAC address).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>State of the phone's Bluetooth.</summary>
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off
    }

    /// <summary>Scan mode (power against latency); kept, not used by the simulation.</summary>
    public enum ScanMode
    {
        Balanced,
        LowLatency
    }

    /// <summary>The phone's Bluetooth LE.</summary>
    public interface IBluetoothLE
    {
        BluetoothState State { get; }

        /// <summary>True when <see cref="State"/> is On.</summary>
        bool IsOn { get; }

        IAdapter Adapter { get; }

        /// <summary>Raised when <see cref="State"/> changes.</summary>
        event EventHandler<BluetoothStateChangedArgs> StateChanged;

        /// <summary>Whether the phone's location service is on (Android scans need it).</summary>
        bool IsLocationEnabled();

        /// <summary>Raised when the location service is turned on or off.</summary>
        event EventHandler<LocationStateChangedEventArgs> LocationStateChanged;
    }

    /// <summary>The Bluetooth LE adapter: scanning, connecting, bonding.</summary>
    public interface IAdapter
    {
        bool IsScanning { get; }

        /// <summary>Scan length in ms.</summary>
        int ScanTimeout { get; set; }

        ScanMode ScanMode { get; set; }

        /// <summary>Raised for every advertisement received while scanning.</summary>
        event EventHandler<DeviceEventArgs> DeviceAdvertised;

        /// <summary>Raised the first time a device is seen in a scan.</summary>
        event EventHandler<DeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// Scans for <see cref="ScanTimeout"/> ms, or until <see cref="StopScanningForDevicesAsync"/> or
        /// <paramref name="aCancellationToken"/>; the task completes when the scan ends. Only devices
        /// serving one of <paramref name="aServiceUuids"/> (when given) and passing
        /// <paramref name="aDeviceFilter"/> (when given) are reported. Does nothing when a scan is
        /// already running.
        /// </summary>
        Task StartScanningForDevicesAsync(Guid[] aServiceUuids = null, Func<IDevice, bool> aDeviceFilter = null, bool aAllowDuplicatesKey = false, CancellationToken aCancellationToken = default);

        Task StopScanningForDevicesAsync();

        /// <summary>Connects; throws when the connection fails, TaskCanceledException when the token is cancelled first.</summary>
        Task ConnectToDeviceAsync(IDevice aDevice, ConnectParameters aConnectParameters = default, CancellationToken aCancellationToken = default);

        Task DisconnectDeviceAsync(IDevice aDevice);

        /// <summary>The devices the phone is connected to or bonded with.</summary>
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] aServices = null);

        bool IsBonded(IDevice aDevice);

        /// <summary>The device's MAC address, "AA:BB:CC:DD:EE:FF".</summary>
        string MACAddress(IDevice aDevice);

        /// <summary>Asks the phone to bond with the device; true when asked.</summary>
        bool CreateBond(IDevice aDevice);

        /// <summary>Removes the phone's bond with the device; true when it was bonded.</summary>
        bool RemoveBond(IDevice aDevice);
    }

    /// <summary>A Bluetooth LE device.</summary>
    public interface IDevice
    {
        Guid Id { get; }

        /// <summary>Advertised name; may be null.</summary>
        string Name { get; }

        /// <summary>Signal strength of the last advertisement, dBm (negative).</summary>
        int Rssi { get; }

        DeviceState State { get; }

        IList<AdvertisementRecord> AdvertisementRecords { get; }

        /// <summary>The device's services; empty when not connected.</summary>
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken aCancellationToken = default);

        /// <summary>Requests a connection interval; true when connected.</summary>
        bool UpdateConnectionInterval(ConnectionInterval aInterval);
    }

    /// <summary>A GATT service of a device.</summary>
    public interface IService
    {
        Guid Id { get; }

        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    /// <summary>A GATT characteristic of a service.</summary>
    public interface ICharacteristic
    {
        Guid Id { get; }

        /// <summary>The id as text.</summary>
        string Uuid { get; }

        /// <summary>Last value read, written or notified.</summary>
        byte[] Value { get; }

        bool CanRead { get; }

        /// <summary>Whether the characteristic sends notifications.</summary>
        bool CanUpdate { get; }

        /// <summary>Raised on a notification while updates are started.</summary>
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Task<byte[]> ReadAsync(CancellationToken aCancellationToken = default);

        /// <summary>Writes; true when the device accepted the write.</summary>
        Task<bool> WriteAsync(byte[] aData, CancellationToken aCancellationToken = default);

        Task StartUpdatesAsync();

        Task StopUpdatesAsync();
    }
}
