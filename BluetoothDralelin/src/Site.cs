#region Imports
using System.Runtime.Serialization;
using Bluetooth.Dralelin.Database;
#endregion

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// Wrapper for door site.
    /// </summary>
    [DataContract]
    public class Site : BaseItem
    {
        /// <summary>
        /// Wrapped database site; stays null when built with the parameterless constructor.
        /// </summary>
        private SiteItem mSiteItem;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Site()
        {
           
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="aSiteItem"></param>
        public Site(SiteItem aSiteItem)
        {
            mSiteItem = aSiteItem;
        }

		/// <summary>
		/// Site item.
		/// </summary>
		public SiteItem SiteItem
        {
            // There is no setter, so the site can only be supplied through the constructor.
            get { return mSiteItem; }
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
		/// Determines whether the specified object is a <see cref="Bluetooth.Dralelin.Site"/>.
		/// </summary>
		/// <returns><c>true</c> if the specified object is a <see cref="Bluetooth.Dralelin.Site"/>; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
        {
            // Equality is by Id, as for every BaseItem.
            if (!(obj is Site))
            {
                return false;
            }

            return base.Equals(obj);
        }

        /// <summary>
		/// Returns a hash code for this <see cref="Bluetooth.Dralelin.Site"/>.
		/// </summary>
		/// <returns>A hash code for this <see cref="Bluetooth.Dralelin.Site"/>.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
    }
}
