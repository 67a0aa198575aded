// Stands in for the phone's Bluetooth LE adapter behind Plugin.BLE's IAdapter: scans, connects and
// bonds with the simulated devices the host or a test puts in range.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation
{
    /// <summary>
    /// The simulated adapter. Hooks: <see cref="AddDevice"/> / <see cref="RemoveDevice"/> put a
    /// device in or out of range (its Rssi, bond and connect failure are set on the device).
    /// While a scan runs, every device in range that passes the scan's filters is advertised at once
    /// and then every <see cref="AdvertisingInterval"/> ms (<see cref="DeviceAdvertised"/>, plus
    /// <see cref="DeviceDiscovered"/> the first time in that scan), and a device added during the
    /// scan is advertised at once; events are raised on thread-pool threads.
    /// </summary>
    public class SimulatedAdapter : IAdapter
    {
        /// <summary>Time between two advertisements of a device, ms.</summary>
        public const int AdvertisingInterval = 1000;

        /// <summary>Time a connect takes, ms.</summary>
        public const int ConnectDelay = 100;

        private readonly object mLock = new object();
        private readonly SimulatedBluetoothLE mBluetooth;
        private readonly List<SimulatedDevice> mDevicesInRange = new List<SimulatedDevice>();
        private readonly List<SimulatedDevice> mKnownDevices = new List<SimulatedDevice>();
        private readonly HashSet<SimulatedDevice> mDiscovered = new HashSet<SimulatedDevice>();
        // Set while a scan runs; completing it ends the scan.
        private TaskCompletionSource<bool> mScanStop;
        private Guid[] mScanServiceUuids;
        private Func<IDevice, bool> mScanDeviceFilter;

        internal SimulatedAdapter(SimulatedBluetoothLE aBluetooth)
        {
            mBluetooth = aBluetooth;
        }

        /// <summary>The devices now in range.</summary>
        public IReadOnlyList<SimulatedDevice> DevicesInRange
        {
            get
            {
                lock (mLock)
                {
                    return mDevicesInRange.ToArray();
                }
            }
        }

        /// <summary>Puts a device in range; advertises it at once when a scan runs.</summary>
        public void AddDevice(SimulatedDevice aDevice)
        {
            bool vScanning;
            lock (mLock)
            {
                if (mDevicesInRange.Contains(aDevice))
                {
                    return;
                }
                mDevicesInRange.Add(aDevice);
                if (!mKnownDevices.Contains(aDevice))
                {
                    mKnownDevices.Add(aDevice);
                }
                aDevice.InRange = true;
                vScanning = mScanStop != null;
            }
            if (vScanning)
            {
                Task.Run(() => Advertise(aDevice));
            }
        }

        /// <summary>Takes a device out of range; its connection, if any, is lost.</summary>
        public void RemoveDevice(SimulatedDevice aDevice)
        {
            lock (mLock)
            {
                mDevicesInRange.Remove(aDevice);
                aDevice.InRange = false;
            }
            aDevice.State = DeviceState.Disconnected;
        }

        public bool IsScanning
        {
            get
            {
                lock (mLock)
                {
                    return mScanStop != null;
                }
            }
        }

        public int ScanTimeout { get; set; } = 10000;

        public ScanMode ScanMode { get; set; }

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// Scans until <see cref="ScanTimeout"/> ms have passed, <see cref="StopScanningForDevicesAsync"/>
        /// is called or the token is cancelled; the task then completes (no exception). Nothing
        /// happens when Bluetooth is off, a scan already runs or the token is already cancelled.
        /// A device passes the service filter when one of its services has one of the given ids.
        /// <paramref name="aAllowDuplicatesKey"/> is not used: every advertisement is reported.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] aServiceUuids = null, Func<IDevice, bool> aDeviceFilter = null, bool aAllowDuplicatesKey = false, CancellationToken aCancellationToken = default)
        {
            TaskCompletionSource<bool> vStop = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (mLock)
            {
                if (mScanStop != null || !mBluetooth.IsOn || aCancellationToken.IsCancellationRequested)
                {
                    return;
                }
                mScanStop = vStop;
                mScanServiceUuids = aServiceUuids;
                mScanDeviceFilter = aDeviceFilter;
                mDiscovered.Clear();
            }
            try
            {
                using (aCancellationToken.Register(() => vStop.TrySetResult(true)))
                {
                    Task vTimeout = Task.Delay(ScanTimeout);
                    while (true)
                    {
                        foreach (SimulatedDevice vDevice in DevicesInRange)
                        {
                            Advertise(vDevice);
                        }
                        Task vNext = Task.Delay(AdvertisingInterval);
                        Task vDone = await Task.WhenAny(vStop.Task, vTimeout, vNext).ConfigureAwait(false);
                        if (vDone != vNext)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                lock (mLock)
                {
                    if (mScanStop == vStop)
                    {
                        mScanStop = null;
                    }
                }
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            TaskCompletionSource<bool> vStop;
            lock (mLock)
            {
                vStop = mScanStop;
                mScanStop = null;
            }
            vStop?.TrySetResult(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connects after <see cref="ConnectDelay"/> ms. Throws Exception("GattCallback error: 133")
        /// when Bluetooth is off, the device is out of range or its FailConnect is set, and
        /// TaskCanceledException when the token is cancelled first.
        /// </summary>
        public async Task ConnectToDeviceAsync(IDevice aDevice, ConnectParameters aConnectParameters = default, CancellationToken aCancellationToken = default)
        {
            SimulatedDevice vDevice = (SimulatedDevice)aDevice;
            if (vDevice.State == DeviceState.Connected)
            {
                return;
            }
            vDevice.State = DeviceState.Connecting;
            try
            {
                await Task.Delay(ConnectDelay, aCancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                vDevice.State = DeviceState.Disconnected;
                throw;
            }
            if (!mBluetooth.IsOn || !vDevice.InRange || vDevice.FailConnect)
            {
                vDevice.State = DeviceState.Disconnected;
                throw new Exception("GattCallback error: 133");
            }
            vDevice.State = DeviceState.Connected;
        }

        public Task DisconnectDeviceAsync(IDevice aDevice)
        {
            ((SimulatedDevice)aDevice).State = DeviceState.Disconnected;
            return Task.CompletedTask;
        }

        /// <summary>Devices ever put in range that are connected or bonded (and serve one of the services, when given).</summary>
        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] aServices = null)
        {
            lock (mLock)
            {
                return mKnownDevices
                    .Where(d => (d.IsBonded || d.State == DeviceState.Connected) && Serves(d, aServices))
                    .Cast<IDevice>()
                    .ToList();
            }
        }

        public bool IsBonded(IDevice aDevice)
        {
            return ((SimulatedDevice)aDevice).IsBonded;
        }

        public string MACAddress(IDevice aDevice)
        {
            return ((SimulatedDevice)aDevice).MacAddress;
        }

        /// <summary>Bonds at once (the phone's pairing prompt is taken as accepted).</summary>
        public bool CreateBond(IDevice aDevice)
        {
            ((SimulatedDevice)aDevice).IsBonded = true;
            return true;
        }

        public bool RemoveBond(IDevice aDevice)
        {
            SimulatedDevice vDevice = (SimulatedDevice)aDevice;
            bool vWasBonded = vDevice.IsBonded;
            vDevice.IsBonded = false;
            return vWasBonded;
        }

        // Bluetooth left the On state: the scan ends and every connection drops.
        internal void TurnedOff()
        {
            StopScanningForDevicesAsync();
            foreach (SimulatedDevice vDevice in DevicesInRange)
            {
                vDevice.State = DeviceState.Disconnected;
            }
        }

        private void Advertise(SimulatedDevice aDevice)
        {
            Guid[] vServiceUuids;
            Func<IDevice, bool> vDeviceFilter;
            lock (mLock)
            {
                if (mScanStop == null || !aDevice.InRange)
                {
                    return;
                }
                vServiceUuids = mScanServiceUuids;
                vDeviceFilter = mScanDeviceFilter;
            }
            if (!Serves(aDevice, vServiceUuids) || (vDeviceFilter != null && !vDeviceFilter(aDevice)))
            {
                return;
            }
            bool vFirstTime;
            lock (mLock)
            {
                vFirstTime = mDiscovered.Add(aDevice);
            }
            DeviceEventArgs vArgs = new DeviceEventArgs(aDevice);
            DeviceAdvertised?.Invoke(this, vArgs);
            if (vFirstTime)
            {
                DeviceDiscovered?.Invoke(this, vArgs);
            }
        }

        private static bool Serves(SimulatedDevice aDevice, Guid[] aServiceUuids)
        {
            return aServiceUuids == null || aServiceUuids.Length == 0
                || aDevice.Services.Any(s => aServiceUuids.Contains(s.Id));
        }
    }
}
