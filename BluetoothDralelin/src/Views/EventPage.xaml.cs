/*
 * Shows the stored door events for one master module, newest first. The second constructor records
 * the module's serial bytes. Each time the page appears, the list is rebuilt from App.Database by
 * matching those bytes. Each row refreshes itself as it scrolls into view, and Back pops the page.
 */
using Plugin.BLE.Abstractions;
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventPage : ContentPage
    {
        /// <summary>
        /// Serial bytes compared element by element against each event's master module serial.
        /// </summary>
        byte[] mMasterModuleSN;
        ViewModels.DoorEventViewModelList mDoorEventViewModelList;

		public EventPage()
		{
			InitializeComponent();
            mDoorEventViewModelList = new ViewModels.DoorEventViewModelList();
		}

        public EventPage(byte[] aMasterModuleSN) : this()
        {
            mMasterModuleSN = aMasterModuleSN;
        }

        private async void Back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The source is detached before clearing, then rebound once the list is refilled.
            mEventlistView.ItemsSource = null;
            mDoorEventViewModelList.Clear();

            // The lazy query runs only when the loop below enumerates it.
            var lEventItemList = App.Database.EventItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(mMasterModuleSN));
            if (lEventItemList != null)
            {
                foreach (var lItem in lEventItemList.OrderByDescending(i => i.Date).ToList())
                {
                    mDoorEventViewModelList.Add(lItem);
                }
                mEventlistView.ItemsSource = mDoorEventViewModelList;
            }
        }

        /// <summary>
        /// Rows are refreshed as they come into view, not when the list is built.
        /// </summary>
        private void mEventlistView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (e.Item is ViewModels.DoorEventViewModel)
            {
                (e.Item as ViewModels.DoorEventViewModel).Refresh();
            }
        }
    }
}
