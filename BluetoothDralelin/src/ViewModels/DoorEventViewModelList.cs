using System.Collections.Generic;
using Bluetooth.Dralelin.Database;

namespace Bluetooth.Dralelin.ViewModels
{
	/// <summary>
	/// Door event view model list.
	/// </summary>
    public class DoorEventViewModelList : BaseItemViewModelList<DoorEventViewModel, DoorEvent>
	{
		#region Properties

		/// <summary>
		/// Gets sort properties names.
		/// </summary>
		/// <value>The sort properties.</value>
		protected override List<string> SortProperties
		{
			get
			{
                DoorEventViewModel dummy = null;
                return new List<string>
				{
					Member.Of (() => dummy.DisplayName)
				};
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.DoorEventViewModelList"/> class.
		/// </summary>
        public DoorEventViewModelList () : base () {}
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.DoorEventViewModelList"/> class.
		/// </summary>
		/// <param name="aDoorEventViewModelList">Door event view model list.</param>
        public DoorEventViewModelList (List<DoorEventViewModel> aDoorEventViewModelList) : base (aDoorEventViewModelList) {}
		#endregion

		#region Public methods

        /// <summary>
        /// Adds specified item.
        /// </summary>
        /// <param name="aEventItem">Event item.</param>
        public void Add (EventItem aEventItem) {
            // Every added event starts in the default state, with no check for duplicates.
            var result = new DoorEvent (aEventItem);
            result.State = ItemStateEnum.Default;
            Add(new DoorEventViewModel(result));
        }
		#endregion
    }
}
