using Xamarin.Forms;
using System;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Door event view model.
    /// </summary>
    public class DoorEventViewModel : BaseItemViewModel<DoorEvent>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.DoorEventViewModel"/> class.
        /// </summary>
        /// <param name="aItem">Door event item.</param>
        public DoorEventViewModel (DoorEvent aItem) : base (aItem) {
            Init ();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.DoorEventViewModel"/> class.
        /// </summary>
        public DoorEventViewModel () {
            Init ();
        }
        /// <summary>
        /// Base initialization.
        /// </summary>
        private void Init () {
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the name to display.
        /// </summary>
        /// <value>The name to display.</value>
        public string DisplayName {
            get {
                // Assumes BaseItem and its EventItem are set; the parameterless constructor may
                // leave them unset.
                return BaseItem.EventItem.DisplayName;
            }
        }
        /// <summary>
        /// Gets a value indicating whether detail is visible.
        /// </summary>
        /// <value><c>true</c> if detail visible; otherwise, <c>false</c>.</value>
        public bool DetailVisible {
            get {
                return BaseItem.EventItem.DetailVisible;
            }
        }
        /// <summary>
        /// Gets the detail to display.
        /// </summary>
        /// <value>The detail to display.</value>
        public string Detail {
            get {
                if (!string.IsNullOrEmpty (BaseItem.EventItem.DetailId))
                {
					// Only this one detail id is translated into a resource string; any other id
					// is shown as raw text.
					if (BaseItem.EventItem.DetailId == "InvalidCard")
					{
						return Resources.AppResources.InvalidCard;
					}
					else {
						return BaseItem.EventItem.DetailId;
					}
                }
                // Null when there is no detail id.
                return null;
            }
        }
        /// <summary>
        /// Gets the date.
        /// </summary>
        /// <value>The date.</value>
        public DateTime Date {
            get {
                return BaseItem.EventItem.Date;
            }
        }
        #endregion

        #region Public DoorEventViewModel methods

        /// <summary>
        /// Refresh all properties.
        /// </summary>
        public void Refresh () {
            // Raises change events for every displayed property, since each reads through to the
            // event item.
            RaisePropertyChanged (Member.Of (() => Date));
            RaisePropertyChanged (Member.Of (() => DisplayName));
            RaisePropertyChanged (Member.Of (() => Detail));
            RaisePropertyChanged (Member.Of (() => DetailVisible));
        }
        #endregion
    }
}
