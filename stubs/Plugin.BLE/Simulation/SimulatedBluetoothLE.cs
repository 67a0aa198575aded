// Stands in for the phone's Bluetooth LE behind Plugin.BLE's IBluetoothLE: an in-memory Bluetooth
// whose state and location service the host or a test switches.
using System;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation
{
    /// <summary>
    /// The simulated phone's Bluetooth LE (<c>CrossBluetoothLE.Current</c>). Hooks for the host and
    /// tests: set <see cref="State"/> (Bluetooth on/off, raises <see cref="StateChanged"/>), set
    /// <see cref="LocationEnabled"/> (raises <see cref="LocationStateChanged"/>), and the devices in
    /// range on <see cref="Adapter"/>.
    /// </summary>
    public class SimulatedBluetoothLE : IBluetoothLE
    {
        private readonly object mLock = new object();
        private BluetoothState mState = BluetoothState.On;
        private bool mLocationEnabled = true;

        public SimulatedBluetoothLE()
        {
            Adapter = new SimulatedAdapter(this);
        }

        /// <summary>
        /// Bluetooth state; starts On. Setting another value raises <see cref="StateChanged"/> on the
        /// setting thread; leaving On ends a running scan and drops every connection.
        /// </summary>
        public BluetoothState State
        {
            get
            {
                lock (mLock)
                {
                    return mState;
                }
            }
            set
            {
                lock (mLock)
                {
                    if (mState == value)
                    {
                        return;
                    }
                    mState = value;
                }
                if (value != BluetoothState.On)
                {
                    Adapter.TurnedOff();
                }
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs(value));
            }
        }

        public bool IsOn => State == BluetoothState.On;

        /// <summary>The adapter, with the devices-in-range hooks.</summary>
        public SimulatedAdapter Adapter { get; }

        IAdapter IBluetoothLE.Adapter => Adapter;

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        /// <summary>
        /// Whether the phone's location service is on; starts true. Setting another value raises
        /// <see cref="LocationStateChanged"/> on the setting thread.
        /// </summary>
        public bool LocationEnabled
        {
            get
            {
                lock (mLock)
                {
                    return mLocationEnabled;
                }
            }
            set
            {
                lock (mLock)
                {
                    if (mLocationEnabled == value)
                    {
                        return;
                    }
                    mLocationEnabled = value;
                }
                LocationStateChanged?.Invoke(this, new LocationStateChangedEventArgs(value));
            }
        }

        public bool IsLocationEnabled()
        {
            return LocationEnabled;
        }

        public event EventHandler<LocationStateChangedEventArgs> LocationStateChanged;
    }
}
