/*
 * Pairs a Plugin.BLE device with the time its last advertisement was seen, as a BaseItem that
 * never reports changes.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Bluetooth.Dralelin
{
    public class AdvertisedDevice : BaseItem

    {
        public AdvertisedDevice() : base()
        {
        }
        /// <summary>
        /// Chains to the parameterless constructor so base setup runs before both properties are
        /// set; neither argument is checked for null.
        /// </summary>
        public AdvertisedDevice(IDevice aDevice, DateTime aLastAdvertisementTime) : this()
        {
            Device = aDevice;
            LastAdvertisementTime = aLastAdvertisementTime;
        }

        public DateTime LastAdvertisementTime { get; set; }
        public IDevice Device { get; set; }

        public override bool HasChanges { get { return false; } }
        public override void ResetState()
        {
            base.ResetState();
        }
        #region Equals and operator overrides

        public override bool Equals(object obj)
        {
            // Rejects any object that is not an AdvertisedDevice before deferring to the base
            // comparison.
            if (obj is AdvertisedDevice == false)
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
