// Stands in for Plugin.BLE's Plugin.BLE.Abstractions.EventArgs types (plus the location-state
// event args the app uses, which the published package lacks).
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState aNewState)
        {
            NewState = aNewState;
        }

        public BluetoothState NewState { get; }
    }

    public class LocationStateChangedEventArgs : System.EventArgs
    {
        public LocationStateChangedEventArgs(bool aNewState)
        {
            NewState = aNewState;
        }

        /// <summary>True when the location service is now on.</summary>
        public bool NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice aDevice)
        {
            Device = aDevice;
        }

        public IDevice Device { get; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic aCharacteristic)
        {
            Characteristic = aCharacteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
