// Stands in for a Bluetooth LE device seen through Plugin.BLE's IDevice, IService and
// ICharacteristic: an in-memory device whose services and characteristics answer through
// callbacks the simulated reader supplies.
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
    /// A simulated device. Put it in range with <see cref="SimulatedAdapter.AddDevice"/>. Hooks:
    /// <see cref="Rssi"/> (the signal of its next advertisements), <see cref="AdvertisementRecords"/>
    /// and <see cref="Services"/> (its advertisement and GATT table; the service ids are also what a
    /// scan's service filter matches), <see cref="FailConnect"/> (connects fail with GATT error 133),
    /// <see cref="IsBonded"/>.
    /// </summary>
    public class SimulatedDevice : IDevice
    {
        private volatile DeviceState mState = DeviceState.Disconnected;
        private volatile int mRssi;

        public SimulatedDevice(Guid aId, string aName, int aRssi, IEnumerable<AdvertisementRecord> aAdvertisementRecords, IEnumerable<SimulatedService> aServices)
        {
            Id = aId;
            Name = aName;
            mRssi = aRssi;
            AdvertisementRecords = new List<AdvertisementRecord>(aAdvertisementRecords ?? Enumerable.Empty<AdvertisementRecord>());
            Services = new List<SimulatedService>(aServices ?? Enumerable.Empty<SimulatedService>());
        }

        public Guid Id { get; }

        public string Name { get; }

        /// <summary>Signal strength, dBm (negative); settable by the host or a test.</summary>
        public int Rssi
        {
            get => mRssi;
            set => mRssi = value;
        }

        /// <summary>Connection state; moved by the adapter's connect and disconnect and by leaving range.</summary>
        public DeviceState State
        {
            get => mState;
            internal set => mState = value;
        }

        public IList<AdvertisementRecord> AdvertisementRecords { get; }

        /// <summary>The device's GATT services.</summary>
        public IList<SimulatedService> Services { get; }

        /// <summary>When set, connects fail with Exception("GattCallback error: 133").</summary>
        public bool FailConnect { get; set; }

        /// <summary>Whether the phone is bonded with the device.</summary>
        public bool IsBonded { get; set; }

        /// <summary>The last connection interval requested while connected.</summary>
        public ConnectionInterval ConnectionInterval { get; private set; }

        /// <summary>MAC address made of the last 6 bytes of <see cref="Id"/>, "AA:BB:CC:DD:EE:FF".</summary>
        public string MacAddress
        {
            get
            {
                string vHex = Id.ToString("N").Substring(20).ToUpperInvariant();
                return string.Join(":", Enumerable.Range(0, 6).Select(i => vHex.Substring(i * 2, 2)));
            }
        }

        internal bool InRange { get; set; }

        /// <summary>The services when connected, else an empty list; the token is not used.</summary>
        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken aCancellationToken = default)
        {
            IReadOnlyList<IService> vServices = State == DeviceState.Connected
                ? Services.Cast<IService>().ToList()
                : new List<IService>();
            return Task.FromResult(vServices);
        }

        public bool UpdateConnectionInterval(ConnectionInterval aInterval)
        {
            if (State != DeviceState.Connected)
            {
                return false;
            }
            ConnectionInterval = aInterval;
            return true;
        }
    }

    /// <summary>A simulated GATT service.</summary>
    public class SimulatedService : IService
    {
        public SimulatedService(Guid aId, params SimulatedCharacteristic[] aCharacteristics)
        {
            Id = aId;
            Characteristics = new List<SimulatedCharacteristic>(aCharacteristics);
        }

        public Guid Id { get; }

        public IList<SimulatedCharacteristic> Characteristics { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            IReadOnlyList<ICharacteristic> vCharacteristics = Characteristics.Cast<ICharacteristic>().ToList();
            return Task.FromResult(vCharacteristics);
        }
    }

    /// <summary>
    /// A simulated GATT characteristic. Reads call the read callback; writes call the write
    /// callback (its result is WriteAsync's result). The device sends a notification with
    /// <see cref="Notify"/>: it sets <see cref="Value"/> and raises <see cref="ValueUpdated"/> at
    /// once when updates are started, else when they next start (a new write drops a notification
    /// still waiting). So a write callback may reply with Notify. Events are raised on the calling
    /// thread. The connection state of the device is not checked.
    /// </summary>
    public class SimulatedCharacteristic : ICharacteristic
    {
        private readonly object mLock = new object();
        private readonly Func<byte[]> mRead;
        private readonly Func<byte[], bool> mWrite;
        private byte[] mValue;
        private bool mUpdating;
        private bool mNotificationWaiting;

        /// <param name="aId">Characteristic id.</param>
        /// <param name="aRead">Gives the value on a read; null when the characteristic cannot be read.</param>
        /// <param name="aWrite">Takes a written value, returns whether it is accepted; null when it cannot be written.</param>
        /// <param name="aCanUpdate">Whether it sends notifications.</param>
        public SimulatedCharacteristic(Guid aId, Func<byte[]> aRead = null, Func<byte[], bool> aWrite = null, bool aCanUpdate = false)
        {
            Id = aId;
            mRead = aRead;
            mWrite = aWrite;
            CanUpdate = aCanUpdate;
        }

        public Guid Id { get; }

        public string Uuid => Id.ToString();

        public byte[] Value
        {
            get
            {
                lock (mLock)
                {
                    return mValue;
                }
            }
        }

        public bool CanRead => mRead != null;

        public bool CanUpdate { get; }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task<byte[]> ReadAsync(CancellationToken aCancellationToken = default)
        {
            if (aCancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<byte[]>(aCancellationToken);
            }
            if (mRead == null)
            {
                return Task.FromException<byte[]>(new InvalidOperationException("Characteristic does not support read."));
            }
            try
            {
                byte[] vValue = mRead();
                lock (mLock)
                {
                    mValue = vValue;
                }
                return Task.FromResult(vValue);
            }
            catch (Exception vException)
            {
                return Task.FromException<byte[]>(vException);
            }
        }

        /// <summary>Sets <see cref="Value"/> to the data, then calls the write callback.</summary>
        public Task<bool> WriteAsync(byte[] aData, CancellationToken aCancellationToken = default)
        {
            if (aCancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<bool>(aCancellationToken);
            }
            if (mWrite == null)
            {
                return Task.FromException<bool>(new InvalidOperationException("Characteristic does not support write."));
            }
            lock (mLock)
            {
                mValue = aData;
                mNotificationWaiting = false;
            }
            try
            {
                return Task.FromResult(mWrite(aData));
            }
            catch (Exception vException)
            {
                return Task.FromException<bool>(vException);
            }
        }

        public Task StartUpdatesAsync()
        {
            if (!CanUpdate)
            {
                return Task.FromException(new InvalidOperationException("Characteristic does not support update."));
            }
            bool vRaise;
            lock (mLock)
            {
                mUpdating = true;
                vRaise = mNotificationWaiting;
                mNotificationWaiting = false;
            }
            if (vRaise)
            {
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            lock (mLock)
            {
                mUpdating = false;
            }
            return Task.CompletedTask;
        }

        /// <summary>The device notifies a new value (see the class remarks).</summary>
        public void Notify(byte[] aValue)
        {
            bool vRaise;
            lock (mLock)
            {
                mValue = aValue;
                vRaise = mUpdating;
                mNotificationWaiting = !mUpdating;
            }
            if (vRaise)
            {
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
