/*
 * Wraps a Plugin.BLE device, or just its Guid, as a serializable BaseItem. Id comes from the
 * device or the given Guid. The device and its services can be attached later through settable
 * properties.
 */
using System;
using System.Collections.Generic;
using Plugin.BLE.Abstractions.Contracts;
using System.Runtime.Serialization;

namespace Bluetooth.Dralelin
{
    [DataContract]
    public class BluetoothDevice : BaseItem
    {
        IDevice mdevice;

        public BluetoothDevice() : base()
        {
            mdevice = null;
        }

        /// <summary>
        /// Builds a placeholder known only by its Guid; Device stays null until assigned.
        /// </summary>
        public BluetoothDevice(Guid aDeviceID) : this()
        {
            mdevice = null;
            Id = aDeviceID;
        }

        /// <summary>
        /// Dereferences aDevice for its Id, so null throws; setting Device later does not update
        /// Id.
        /// </summary>
        public BluetoothDevice(IDevice aDevice) : this()
        {
            mdevice = aDevice;
            Id = aDevice.Id;
        }

        public IDevice Device { 
            get { return mdevice; }
            set { mdevice = value; }
        }
        public IReadOnlyList<IService> Services { get; set; }
        public override bool HasChanges { get { return false; } }
        public override void ResetState()
        {
            base.ResetState();
        }
        #region Equals and operator overrides

        public override bool Equals(object obj)
        {
            if (obj is BluetoothDevice == false)
                return false;


            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion Equals and operator overrides
    }

}
