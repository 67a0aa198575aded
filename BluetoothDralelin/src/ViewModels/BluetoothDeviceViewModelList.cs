/*
 * Keeps the list of discovered Bluetooth device view models, with at most one entry per device id
 * on add, and runs search, ordering and visibility passes over it. The Add overloads first look
 * for an entry whose BaseItem.Id matches. If none exists, they wrap the IDevice, or a bare Guid,
 * in a BluetoothDevice and a view model that carries the list's biometric authentication type.
 * OrderByRssi and VisibilityByRssi work on a snapshot copy of Items and return null when nothing
 * needs to change. Callers should therefore apply the returned list only when it is not null. The
 * constructor captures the current SynchronizationContext through Init.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Fingerprint.Abstractions;
using Dralelin.Logging;
using System.Threading;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Bluetooth device view model list.
    /// </summary>
    public class BluetoothDeviceViewModelList : BaseItemViewModelList<BluetoothDeviceViewModel, BluetoothDevice>, INotifyPropertyChanged
    {
        #region Private fields

        /// <summary>
        /// UI thread context.
        /// </summary>
        private SynchronizationContext syncContext;

        /// <summary>
        /// Gets sort properties names.
        /// </summary>
        /// <value>The sort properties.</value>
        protected override List<string> SortProperties
        {
            // The dummy local is only referenced inside the lambda passed to Member.Of, which
            // names DisplayName as the single sort key.
            get
            {
                BluetoothDeviceViewModel dummy = null;
                return new List<string> {
                    Member.Of (() => dummy.DisplayName)
                };
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Biometric authentication type.
        /// </summary>
        /// <value>The type of the biometric authentication.</value>
        public AuthenticationType BiometricAuthenticationType { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.BluetoothDeviceViewModelList"/> class.
        /// </summary>
        /// <param name="aAuthenticationType">Biometric Authentication Type</param>
        public BluetoothDeviceViewModelList(AuthenticationType aAuthenticationType) : base() {
            // Base initialization.
            Init(aAuthenticationType);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.BluetoothDeviceViewModelList"/> class.
        /// </summary>
        public BluetoothDeviceViewModelList (List<BluetoothDeviceViewModel> aBluetoothDeviceViewModelList, AuthenticationType aAuthenticationType) : base (aBluetoothDeviceViewModelList) {
            // Base initialization.
            Init(aAuthenticationType);
        }
        /// <summary>
        /// Base initialization.
        /// </summary>
        private void Init (AuthenticationType aAuthenticationType) {
            // Captured on the thread that constructs the list, and null if that thread has no
            // synchronization context.
            syncContext = SynchronizationContext.Current;
            BiometricAuthenticationType = aAuthenticationType;
        }
        #endregion

        #region Public BluetoothDeviceViewModelList methods

        /// <summary>
        /// Adds the specified device if it is not yet in list.
        /// </summary>
        /// <param name="aDevice">Device to add.</param>
        public void Add (IDevice aDevice) {
            // Lookup is by id only, so an existing entry for the same device is left as it is and
            // is not refreshed.
            var device = this.FirstOrDefault(e => e.BaseItem.Id == aDevice.Id);
            if (device == null) {
                Add(new BluetoothDeviceViewModel(new BluetoothDevice(aDevice)));
            }
        }
        /// <summary>
        /// Adds the specified aDeviceID.
        /// </summary>
        /// <returns>Added view model.</returns>
        /// <param name="aDeviceID">Device identifier.</param>
        /// <param name="aDevice">Device.</param>
        /// <param name="aIsConnectable">Is connectable.</param>
        /// <param name="aDoorName">Door name.</param>
        /// <param name="aProductId">Product identifier.</param>
        /// <param name="aMasterModuleSN">Master module S.</param>
        /// <param name="aModuleSN">Module S.</param>
        /// <param name="aObjectID">Object I.</param>
        /// <param name="aReaderSN">Reader S.</param>
        /// <param name="aReaderStatus">Reader status.</param>
        /// <param name="aMinimumRssiQuality">Minimum rssi quality.</param>
        /// <param name="aNFCMinimumRssiQuality">NFC minimum signal quality.</param>
        /// <param name="aLogInfo">Log information.</param>
        public BluetoothDeviceViewModel Add (Guid aDeviceID, IDevice aDevice, bool aIsConnectable, string aDoorName, string aProductId, byte[] aMasterModuleSN, byte[] aModuleSN, byte aObjectID, byte[] aReaderSN, byte aReaderStatus, int aMinimumRssiQuality, int aNFCMinimumRssiQuality, string aLogInfo) {
            // If an entry with this id already exists, it is returned unchanged and all the other
            // arguments are ignored.
            var device = this.FirstOrDefault (e => e.BaseItem.Id == aDeviceID);
            if (device == null) {
                BluetoothDeviceViewModel result = null;
                if (aDevice != null) {
                    result = new BluetoothDeviceViewModel (new BluetoothDevice (aDevice));
                } else {
                    result = new BluetoothDeviceViewModel (new BluetoothDevice (aDeviceID));
                }
                result.IsConnectable = aIsConnectable;
                result.DoorName = aDoorName;
                result.ProductId = aProductId;
                result.MasterModuleSN = aMasterModuleSN;
                result.ModuleSN = aModuleSN;
                result.ObjectID = aObjectID;
                result.ReaderSN = aReaderSN;
                result.ReaderStatus = aReaderStatus;
                result.MinimumRssiQuality = aMinimumRssiQuality;
                result.NFCMinimumRssiQuality = aNFCMinimumRssiQuality;
                // The list-wide authentication type is copied onto each new item at creation, so
                // changing the property later does not reach items already added.
                result.BiometricAuthenticationType = BiometricAuthenticationType;
                // Logging happens only for a live device with extra log info; aLogInfo is appended
                // directly after the state value in the message.
                if ((aDevice != null) && (!string.IsNullOrEmpty (aLogInfo))) {
                    CrossLoggingService.Current.Info ("Discovered: ::Id: {0}::Name: {1}::Signal Strength: {2}%::State: {3}{4}::Site Id: {5}::Reader Id: {6}::Reader Status: {7}",
                                                      aDevice.Id,
                                                      aDevice.Name,
                                                      result.RssiQuality,
                                                      aDevice.State,
                                                      aLogInfo,
                                                      StringHelper.BytesToHex (aMasterModuleSN, " "),
                                                      StringHelper.BytesToHex (aReaderSN, " "),
                                                      aReaderStatus.ToString ("X2"));
                }
                // If adding to the list throws, the caller gets null instead of an exception, even
                // though the view model was already built.
                try {
                    Add(result);
                    return result;
                } catch (Exception) {
                    return null;
                }
            } else {
                return device;
            }
        }
        /// <summary>
        /// Update state of specified device.
        /// </summary>
        /// <param name="aDevice">Device.</param>
        public void UpdateState (IDevice aDevice) {
            // Only refreshes an existing entry; a device that is not in the list is ignored and
            // not added.
            var device = this.FirstOrDefault (e => e.BaseItem.Id == aDevice.Id);
            if (device != null) {
                device.Refresh();
            }
        }
        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <returns>The search results.</returns>
        /// <param name="aQueryString">Query string.</param>
        public List<BluetoothDeviceViewModel> GetSearchResults (string aQueryString) {
            // Works on a copy, so the returned list is independent of later changes to Items.
            var itemsSource = this.Items.ToList ();
            if (!string.IsNullOrEmpty (aQueryString)) {
                // Query and fields are both upper-cased, so matching is a case-insensitive
                // substring test on any of the four fields; for example "door" matches a
                // DisplayName of "Front Door".
                var normalizedQuery = aQueryString?.ToUpper () ?? "";
                var queriedPosts = itemsSource.Where(viewModel =>
                                                 (!string.IsNullOrEmpty (viewModel.DeviceId) && viewModel.DeviceId.ToUpper ().Contains (normalizedQuery)) ||
                                                 (!string.IsNullOrEmpty (viewModel.DisplayName) && viewModel.DisplayName.ToUpper ().Contains (normalizedQuery)) ||
                                                 (!string.IsNullOrEmpty (viewModel.State) && viewModel.State.ToUpper ().Contains (normalizedQuery)) ||
                                                 (!string.IsNullOrEmpty (viewModel.RSSI) && viewModel.RSSI.ToUpper ().Contains (normalizedQuery)));
                if (queriedPosts != null) {
                    return queriedPosts.ToList ();
                }
                return new List<BluetoothDeviceViewModel> ();
            }
            // A null or empty query returns every item in its current order.
            return itemsSource;
        }
        /// <summary>
        /// Order by RSSI.
        /// </summary>
        public List<BluetoothDeviceViewModel> OrderByRssi () {
            try {
                var sorted = false;
                var itemsSource = this.Items.ToList ();
                // Groups by device id and keeps the first view model of each group, so duplicates
                // collapse to their earliest occurrence.
                var distinctSource = itemsSource.GroupBy (x => x.BaseItem.Id)
                                                .Where (x => x.Count () >= 1).Select (x => x.First ()).ToList ();
                // When duplicates were present, the deduplicated list is always returned, whatever
                // its order.
                if (itemsSource.Count != distinctSource.Count) { sorted = true;	}
                // Pinned doors come first, ordered by their DoorPosition.
                var pinnedDoors = distinctSource.Where (x => x.PinnedDoor).OrderBy (x => x.DoorPosition).ToList ();
                // The second OrderByDescending becomes the primary key, and because LINQ ordering
                // is stable the RSSI order survives as the tie-break. For example, A (rssi -50,
                // not advertising), B (-70) and C (-60) give C, B, A. Unpinned items whose
                // BaseItem.Device is null are dropped here.
                var unpinnedDoors = distinctSource.Where (x => !x.PinnedDoor && (x.BaseItem.Device != null)).OrderByDescending (x => x.BaseItem.Device.Rssi).OrderByDescending (x => !x.DeviceNotAdvertising).ToList ();
                var sortedList = new List<BluetoothDeviceViewModel> ();
                foreach (var item in pinnedDoors) { sortedList.Add (item); }
                foreach (var item in unpinnedDoors) { sortedList.Add (item); }
                // Null when no item qualifies for either group.
                if (sortedList.Count == 0) {
                    return null;
                } else {
                    if (sorted) {
                        return sortedList;
                    } else if (sortedList.Count == Count) {
                        var count = 0;
                        foreach (var item in distinctSource) {
                            // Position-by-position comparison against the current order; any
                            // mismatch means the list needs reordering.
                            if (sortedList[count].Id != item.Id) {
                                sorted = true;
                            }
                            count++;
                        }
                        if (sorted) {
                            return sortedList;
                        }
                    }
                }
            } catch (Exception) { }
            // Null means either that no reorder is needed or that an exception was swallowed.
            return null;
        }
        /// <summary>
        /// Visibilities the by RSSI.
        /// </summary>
        /// <returns>The by RSSI.</returns>
        /// <param name="aAdvertisedDeviceList">A advertised device list.</param> 
        /// <param name="aDoNotShowDeviceNotAdvertising">A do not show device not advertising.</param>
        public List<BluetoothDeviceViewModel> VisibilityByRssi (List<AdvertisedDevice> aAdvertisedDeviceList, bool aDoNotShowDeviceNotAdvertising) {
            // Flags are changed in place on the shared view models; the returned list only signals
            // that at least one flag changed.
            try {
                var itemsSource = Items.ToList();
                var changed = false;
                foreach (var item in itemsSource) {
                    // Pinned doors are always made visible. Only their DeviceNotAdvertising flag
                    // moves: it is set when quality falls below the minimum, and cleared only when
                    // quality is back up and the device is in the advertised list.
                    if (item.PinnedDoor) {
                        if (!item.IsVisible) {
                            item.IsVisible = true;
                            changed = true;
                        }
                        if ((item.RssiQuality < item.MinimumRssiQuality) && (!item.DeviceNotAdvertising)) {
                            item.DeviceNotAdvertising = true;
                            changed = true;
                        } else if ((item.RssiQuality >= item.MinimumRssiQuality) && (item.DeviceNotAdvertising) && (aAdvertisedDeviceList.FirstOrDefault(i => (item.BaseItem.Device != null) && (i.Device.Id == item.BaseItem.Device.Id)) != null)) {
                            item.DeviceNotAdvertising = false;
                            changed = true;
                        }
                    } else if (aDoNotShowDeviceNotAdvertising) {
                        // In hide mode, an item absent from the advertised list is hidden and
                        // flagged. The IsVisible/!DeviceNotAdvertising test stops an already
                        // hidden and flagged item from counting as a change again. Items that are
                        // present are not touched in this branch.
                        if (aAdvertisedDeviceList.FirstOrDefault(i => (item.BaseItem.Device != null) && (i.Device.Id == item.BaseItem.Device.Id)) == null && (item.IsVisible || !item.DeviceNotAdvertising)) {
                            item.IsVisible = false;
                            item.DeviceNotAdvertising = true;
                            changed = true;
                        }
                    } else {
                        // The lambda checks BaseItem.Device for null first, so an item without a
                        // device never counts as advertised.
                        if (aAdvertisedDeviceList.FirstOrDefault(i => (item.BaseItem.Device != null) && (i.Device.Id == item.BaseItem.Device.Id)) != null) {
                            // A hidden item becomes visible once RssiQuality reaches
                            // MinimumRssiQuality.
                            if (!item.IsVisible && (item.RssiQuality >= item.MinimumRssiQuality)) {
                                item.IsVisible = true;
                                item.DeviceNotAdvertising = false;
                                changed = true;
                            } else if ((item.IsVisible && (item.RssiQuality < item.MinimumRssiQuality))) {
                                item.DeviceNotAdvertising = true;
                                changed = true;
                            } else if (item.IsVisible && item.DeviceNotAdvertising && (item.RssiQuality >= item.MinimumRssiQuality)) {
                                item.DeviceNotAdvertising = false;
                                changed = true;
                            }
                        } else {
                            // Absent items follow the same threshold rules. The two ifs cannot
                            // both fire, because the first requires quality at or above the
                            // minimum and the second requires it below.
                            if (!item.IsVisible && (item.RssiQuality >= item.MinimumRssiQuality)) {
                                item.IsVisible = true;
                                item.DeviceNotAdvertising = false;
                                changed = true;
                            }
                            if (item.IsVisible && (item.RssiQuality < item.MinimumRssiQuality)) {
                                item.DeviceNotAdvertising = true;
                                changed = true;
                            }
                        }
                    }
                }
                // The snapshot is returned only if some flag changed; otherwise, or after a
                // swallowed exception, the result is null.
                if (changed) {
					return itemsSource;
                }
            } catch (Exception) {
            }
            return null;
        }
        #endregion
    }
}
