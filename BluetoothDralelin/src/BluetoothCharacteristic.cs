/*
 * Wraps a Plugin.BLE characteristic as a serializable BaseItem whose Id is taken from that
 * characteristic; it never reports changes.
 */
using System.Collections.Generic;
using Plugin.BLE.Abstractions.Contracts;
using System.Runtime.Serialization;

namespace Bluetooth.Dralelin
{
    [DataContract]
    public class BluetoothCharacteristic : BaseItem
    {
        /// <summary>
        /// Set only by the wrapping constructor, since Characteristic has no setter; otherwise
        /// null.
        /// </summary>
        ICharacteristic mCharacteristic;

        public BluetoothCharacteristic() : base()
        {}

        /// <summary>
        /// Reads aCharacteristic.Id, so a null argument throws NullReferenceException.
        /// </summary>
        public BluetoothCharacteristic(ICharacteristic aCharacteristic) : this()
        {
            mCharacteristic = aCharacteristic;
            Id = aCharacteristic.Id;
        }

        public ICharacteristic Characteristic { get { return mCharacteristic; } }
        public IReadOnlyList<ICharacteristic> Characteristics { get; set; }
        public override bool HasChanges { get { return false; } }
        public override void ResetState()
        {
            base.ResetState();
        }
        #region Equals and operator overrides

        /// <summary>
        /// Only BluetoothCharacteristic instances pass to the base comparison; GetHashCode also
        /// defers to base.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BluetoothCharacteristic == false)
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
