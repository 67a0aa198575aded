#region Imports
using System.Runtime.Serialization;
using Bluetooth.Dralelin.Database;
#endregion

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// Wrapper for door event.
    /// </summary>
    [DataContract]
    public class DoorEvent : BaseItem
    {
        /// <summary>
        /// Wrapped database event; stays null when built with the parameterless constructor.
        /// </summary>
        private EventItem mEventItem;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DoorEvent()
        {
           
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="aEventItem"></param>
        public DoorEvent(EventItem aEventItem)
        {
            mEventItem = aEventItem;
        }
        /// <summary>
        /// Event item.
        /// </summary>
        public EventItem EventItem
        {
            // There is no setter, so the wrapped event can only be supplied through the
            // constructor.
            get { return mEventItem; }
        }
        /// <summary>
        /// Determines whether object has changes.
        /// </summary>
        public override bool HasChanges => false;

        /// <summary>
        /// Resets object state.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();
        }

        /// <summary>
		/// Determines whether the specified object is a <see cref="Bluetooth.Dralelin.DoorEvent"/>.
		/// </summary>
		/// <returns><c>true</c> if the specified object is a <see cref="Bluetooth.Dralelin.DoorEvent"/>; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
        {
            // Equality is by Id, as for every BaseItem.
            if (!(obj is DoorEvent))
            {
                return false;
            }


            return base.Equals(obj);
        }

        /// <summary>
		/// Returns a hash code for this <see cref="Bluetooth.Dralelin.DoorEvent"/>.
		/// </summary>
		/// <returns>A hash code for this <see cref="Bluetooth.Dralelin.DoorEvent"/>.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
    }
}
