/*
 * Shows one site's readers, identified by a master module serial, as a list with pinned readers
 * first and lets the user reorder pinned readers by drag and drop, pin or unpin them, delete them
 * and open their door page. Drag and drop arrive as MessagingCenter messages from ReaderItem:
 * "DragReader" records the dragged reader's ID in mDragReaderID, and "DropReader" swaps it with
 * the drop target through UpdatePinnedDoors and ReorderDoorList, which save the new Positions.
 * After each change the reader list is reloaded from App.Database and the view is rebuilt by
 * ReorderPinnedDoorList. mChanged records any change so that Back restarts the scan and shows
 * pinned doors again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Bluetooth.Dralelin.Database;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Views
{
    public partial class SitePage : ContentPage
    {
        /// <summary>
        /// Null until UpdateSite finds a matching site; every handler checks it before filtering
        /// readers by its master module serial.
        /// </summary>
        private SiteItem mSiteItem;
        private readonly IUserDialogs mUserDialogs;
        /// <summary>
        /// -1 means no drag is pending. "DragReader" sets it and ReorderDoorList clears it, whether
        /// or not a swap happens.
        /// </summary>
        private int mDragReaderID = -1;
        /// <summary>
        /// Door sides are compared with EmptySN to tell whether a side holds no reader.
        /// </summary>
        private byte[] EmptySN = new byte[4];
        /// <summary>
        /// Set by a saved drop, a pin toggle or a delete; Back_Clicked reads it to decide whether
        /// to rescan.
        /// </summary>
        private bool mChanged;
        private bool ReorderingPinned { get; set; }

        public SitePage()
        {
            InitializeComponent();
            mUserDialogs = UserDialogs.Instance;
            // A drag of a reader from another site clears the pending ID, so a later drop in this
            // site cannot swap with it.
            MessagingCenter.Subscribe<ReaderItem, int>(this, "DragReader", (aReaderItem, aReaderID) =>
            {
                if (mSiteItem != null && mSiteItem.GetMasterModuleSN().SequenceEqual(aReaderItem.GetMasterModuleSN()))
                {
                    mDragReaderID = aReaderID;
                }
                else
                {
                    mDragReaderID = -1;
                }
            });
            // The list is reloaded and redrawn only when a swap was actually saved.
            MessagingCenter.Subscribe<ReaderItem, int>(this, "DropReader", async (aReaderItem, aReaderID) =>
            {
                if (await UpdatePinnedDoors(aReaderItem, aReaderID))
                {
                    mChanged = true;
                    App.Database.ReaderItemList = await App.Database.GetReadersAsync();
                    ReorderPinnedDoorList();
                }
            });
        }
        public SitePage(byte[] aMasterModuleSN) : this()
        {
            UpdateSite(aMasterModuleSN);
        }
        public void UpdateSite(byte[] aMasterModuleSN)
        {
            // If no site matches, mSiteItem becomes null and the title keeps its previous text.
            mSiteItem = App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (mSiteItem != null)
            {
                mTitleLabel.Text = mSiteItem.Name;
            }
        }
        /// <summary>
        /// Runs on a worker thread. It takes this site's pinned readers ordered by Position, swaps
        /// the dragged and dropped ones and saves every reader in the renumbered list. It returns
        /// false when the drop belongs to another site or no swap applies.
        /// </summary>
        private Task<bool> UpdatePinnedDoors(ReaderItem aReaderItem, int aReaderID)
        {
            return Task.Run(async () =>
            {
                if (mSiteItem != null && mSiteItem.GetMasterModuleSN().SequenceEqual(aReaderItem.GetMasterModuleSN()))
                {
                    var readersInSite = App.Database.ReaderItemList.Where(
                                            i => i.GetMasterModuleSN().SequenceEqual(mSiteItem.GetMasterModuleSN()) &&
                                            i.Pinned).OrderBy(x => x.Position).ToList();
                    // Example: pinned A(0), B(1), C(2); drag A onto C gives C(0), B(1), A(2), and
                    // all three are saved.
                    var readers = ReorderDoorList(aReaderID, readersInSite);
                    if (readers != null)
                    {
                        foreach (var reader in readers)
                        {
                            await App.Database.SaveItemAsync(reader);
                        }
                        return true;
                    }
                }
                return false;
            });
        }
        protected async override void OnAppearing()
        {
            // The reader list is refreshed from the database before the view is built from it.
            await App.Database.UpdateList(true);
            base.OnAppearing();
            ReorderPinnedDoorList();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // A page taken off the stack stops handling the drag and drop messages, so a later
            // site page's drop is not swapped again by it; one covered by the door page keeps them.
            if (!Navigation.NavigationStack.Contains(this))
            {
                MessagingCenter.Unsubscribe<ReaderItem, int>(this, "DragReader");
                MessagingCenter.Unsubscribe<ReaderItem, int>(this, "DropReader");
            }
        }

        async void mReaderImageButton_Clicked(object sender, EventArgs e)
        {
            var item = (ReaderItem)((ImageButton)sender).CommandParameter;
            // Pushing DoorPage leaves this page on the stack, so its message subscriptions stay
            // active.
            await Navigation.PushAsync(new DoorPage(item.GetReaderSN()));
        }
        async void Back_Clicked(object sender, EventArgs e)
        {
            // Every page that is not a CredentialPage, MainPage or SitePage is removed before this
            // page is popped.
            foreach (var page in Navigation.NavigationStack.ToList())
            {
                if (!(page is CredentialPage) && !(page is MainPage) && !(page is SitePage))
                {
                    Navigation.RemovePage(page);
                }
            }
            if (mChanged)
            {
                // The scan is restarted only after a drop, pin or delete has changed something.
                await DralelinBle.Instance.StopScan(true);
                DralelinBle.Instance.ShowSitesPinnedDoors();
            }
            await Navigation.PopAsync();
        }
        /// <summary>
        /// Swaps the two items in place and does nothing when either item is missing or both are at
        /// the same index. The higher index is removed first so the lower index still points at the
        /// right slot. Example: [A,B,C,D] swapping B and D: indices 1 and 3; remove 3, then 1 gives
        /// [A,C]; insert D at 1 gives [A,D,C]; insert B at 3 gives [A,D,C,B].
        /// </summary>
        public void Swap<T>(ObservableCollection<T> collection, T obj1, T obj2)
        {
            if (!collection.Contains(obj1) || !collection.Contains(obj2))
            {
                return;
            }

            var indexList = new System.Collections.Generic.List<int> { collection.IndexOf(obj1), collection.IndexOf(obj2) };
            if (indexList[0] == indexList[1])
            {
                return;
            }

            indexList.Sort();
            var ObjList = new System.Collections.Generic.List<T> { collection[indexList[0]], collection[indexList[1]] };

            collection.RemoveAt(indexList[1]);
            collection.RemoveAt(indexList[0]);

            collection.Insert(indexList[0], ObjList[1]);
            collection.Insert(indexList[1], ObjList[0]);
        }

        private System.Collections.Generic.List<ReaderItem> ReorderDoorList(int aReaderId, System.Collections.Generic.List<ReaderItem> aOriginalReaderList)
        {
            // A swap needs a pending drag, a valid drop ID and two different readers. Every other
            // path returns null.
            if (mDragReaderID != -1 && aReaderId != -1 && mDragReaderID != aReaderId)
            {
                var collectionOfReaders = new ObservableCollection<ReaderItem>(aOriginalReaderList);

                var readerToSwap = collectionOfReaders.FirstOrDefault(i => i.ID == mDragReaderID);
                var sameReader = collectionOfReaders.FirstOrDefault(i => i.ID == aReaderId);

                if (readerToSwap != null && sameReader != null)
                {
                    Swap(collectionOfReaders, readerToSwap, sameReader);
                    int position = 0;
                    foreach (var reader in collectionOfReaders)
                    {
                        // Positions are renumbered 0, 1, 2 and so on in list order, so any gaps
                        // left by unpinned readers are closed.
                        reader.Position = position;
                        position++;
                    }
                    mDragReaderID = -1;
                    return collectionOfReaders.ToList();
                }

            }
            mDragReaderID = -1;
            return null;
        }

        /// <summary>
        /// The pinned readers come first, ordered by Position, followed by the unpinned readers
        /// ordered by door name. This flag makes re-entrant calls return immediately.
        /// </summary>
        private void ReorderPinnedDoorList()
        {
            if (ReorderingPinned)
            {
                return;
            }

            ReorderingPinned = true;

            try
            {
                if (mSiteItem != null)
                {
                    var readerItemsInSite = App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(mSiteItem.GetMasterModuleSN()));

                    if (readerItemsInSite != null)
                    {
                        // Duplicate IDs are collapsed so that only the first occurrence of each ID
                        // is kept.
                        var readerListFiltered = readerItemsInSite.ToList().GroupBy(x => x.ID).Where(x => x.Count() >= 1).Select(x => x.First()).ToList();
                        var pinnedReaders = readerListFiltered.Where(x => x.Pinned).OrderBy(x => x.Position).ToList();
                        // Unpinned readers all carry Position int.MaxValue from PinDoor, so they
                        // are ordered by DoorName instead.
                        var unpinnedReaders = readerListFiltered.Where(x => !x.Pinned).OrderBy(x => x.DoorName).ToList();

                        var tempList = new System.Collections.Generic.List<ReaderItem>();
                        foreach (var item in pinnedReaders)
                        {
                            tempList.Add(item);
                        }

                        foreach (var item in unpinnedReaders)
                        {
                            tempList.Add(item);
                        }

                        // A new collection replaces ItemsSource on each call, so the list view
                        // redraws in the new order.
                        mReaderListView.ItemsSource = new ObservableCollection<ReaderItem>(tempList);
                    }
                }
            }
            finally
            {
                ReorderingPinned = false;
            }
        }
        /// <summary>
        /// Returns the count of pinned readers in the site, which places a newly pinned reader
        /// after them. For example, three pinned readers at 0 to 2 give 3. Without a site it
        /// returns int.MaxValue.
        /// </summary>
        private int GetNewReaderPosition()
        {
            if (mSiteItem != null)
            {
                var pinnedReaders = App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(mSiteItem.GetMasterModuleSN()) && i.Pinned);
                if (pinnedReaders != null)
                {
                    return pinnedReaders.ToList().Count;
                }
            }
            return int.MaxValue;
        }
        private async Task PinDoor(ReaderItem aReaderItem)
        {
            // Toggles the pin. Unpinning moves the reader to int.MaxValue, and pinning appends it
            // after the site's pinned readers.
            aReaderItem.Pinned = !aReaderItem.Pinned;
            if (!aReaderItem.Pinned)
            {
                aReaderItem.Position = int.MaxValue;
            }
            else
            {
                aReaderItem.Position = GetNewReaderPosition();
            }
            // SaveItemAsync returns the row count; an insert sets the new ID on the item itself.
            await App.Database.SaveItemAsync(aReaderItem);
            aReaderItem.RefreshView();

            // The cached reader list is reloaded so ReorderPinnedDoorList sees the saved Pinned
            // and Position values.
            App.Database.ReaderItemList = await App.Database.GetReadersAsync();
            ReorderPinnedDoorList();
        }

        async void mPinnedImageButton_Clicked(object sender, EventArgs e)
        {
            var item = (ReaderItem)((ImageButton)sender).CommandParameter;
            await PinDoor(item);
            mChanged = true;
        }

        async void mDeleteReader_Clicked(object sender, EventArgs e)
        {
            // The reader is looked up by serial in the cached database list, not by the clicked
            // instance.
            var readerItemToDelete = (sender as MenuItem).CommandParameter as ReaderItem;
            var readersCollection = mReaderListView.ItemsSource as ObservableCollection<ReaderItem>;

            var readerItem = App.Database.ReaderItemList.FirstOrDefault(i => i.GetReaderSN().SequenceEqual(readerItemToDelete.GetReaderSN()));

            if (readerItem != null)
            {
                // The door matches on the reader's module serial and ObjectID.
                var doorItem = App.Database.DoorItemList.FirstOrDefault(i => i.GetModuleSN().SequenceEqual(readerItem.GetModuleSN()) && i.ObjectID == readerItem.ObjectID);

                if (doorItem != null)
                {
                    // When this reader is the door's only side, the whole door record is deleted.
                    if (doorItem.GetReaderSNSideA().SequenceEqual(readerItem.GetReaderSN()) && doorItem.GetReaderSNSideB().SequenceEqual(EmptySN))
                    {
                        await App.Database.DeleteItemAsync(doorItem);
                    }
                    else if (doorItem.GetReaderSNSideB().SequenceEqual(readerItem.GetReaderSN()) && doorItem.GetReaderSNSideA().SequenceEqual(EmptySN))
                    {
                        await App.Database.DeleteItemAsync(doorItem);
                    }
                    else if (doorItem.GetReaderSNSideA().SequenceEqual(readerItem.GetReaderSN()) && !doorItem.GetReaderSNSideB().SequenceEqual(EmptySN))
                    {
                        // When the other side still holds a reader, only this side is cleared and
                        // the door is saved.
                        doorItem.ReaderSNSideA = new byte[4];
                        await App.Database.SaveItemAsync(doorItem);
                    }
                    else if (doorItem.GetReaderSNSideB().SequenceEqual(readerItem.GetReaderSN()) && !doorItem.GetReaderSNSideA().SequenceEqual(EmptySN))
                    {
                        doorItem.ReaderSNSideB = new byte[4];
                        await App.Database.SaveItemAsync(doorItem);
                    }
                }
                await App.Database.DeleteItemAsync(readerItem);
                mChanged = true;
            }
            // The clicked item is removed from the shown list even when no database record
            // matched. Door and reader lists are then reloaded before the view is rebuilt.
            readersCollection.Remove(readerItemToDelete);
            App.Database.DoorItemList = await App.Database.GetDoorsAsync();
            App.Database.ReaderItemList = await App.Database.GetReadersAsync();
            ReorderPinnedDoorList();
        }
    }
}
