#region Imports
using System.Runtime.Serialization;
#endregion

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// Application language text.
    /// </summary>
    [DataContract]
    public class Language : BaseItem
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Language() 
        {   

        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="aResxId">Resource id.</param>
        /// <param name="aLanguageName">Language name/translation.</param>
        public Language(string aResxId, string aLanguageName)
        {
            // Both values are stored as given, and null is accepted for either.
            ResxId = aResxId;
            LanguageName = aLanguageName;
        }

        /// <summary>
        /// Resx text.
        /// </summary>
		public string ResxId { get; set; }

        /// <summary>
        /// Language name.
        /// </summary>
		public string LanguageName { get; set; }

        /// <summary>
        /// Determines whether object has changes.
        /// </summary>
        public override bool HasChanges => false;

        /// <summary>
        /// Resets object state.
        /// </summary>
        public override void ResetState()
        {
            // Only delegates to the base, so ResxId and LanguageName keep their values.
            base.ResetState();
        }

        /// <summary>
		/// Determines whether the specified object is a <see cref="Bluetooth.Dralelin.Language"/>.
		/// </summary>
		/// <returns><c>true</c> if the specified object is a <see cref="Bluetooth.Dralelin.Language"/>; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
        {
            // Equality is by Id, as for every BaseItem.
            if (!(obj is Language))
            {
                return false;
            }

            return base.Equals(obj);
        }

        /// <summary>
		/// Returns a hash code for this <see cref="Bluetooth.Dralelin.Language"/>.
		/// </summary>
		/// <returns>A hash code for this <see cref="Bluetooth.Dralelin.Language"/>.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
    }
}
