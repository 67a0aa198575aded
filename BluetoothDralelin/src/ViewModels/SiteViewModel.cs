using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Plugin.Fingerprint.Abstractions;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Site view model: one card of the main page, holding the doors (readers) of one site.
    /// </summary>
    public class SiteViewModel : BaseItemViewModel<Site>
    {
        #region Private fields

        /// <summary>
        /// Height of the card header (site name and event button) with the frame padding.
        /// </summary>
        private const double mHeaderViewHeight = 56;

        /// <summary>
        /// Height of one door row of the device list (open button, padding and margins).
        /// </summary>
        private const double mDeviceItemViewHeight = 88;

        private readonly BluetoothDeviceViewModelList mDeviceViewModelList;

        private readonly List<AdvertisedDevice> mAdvertisedDeviceList = new List<AdvertisedDevice>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.SiteViewModel"/> class.
        /// </summary>
        /// <param name="aSite">Site.</param>
        /// <param name="aBiometricAuthenticationType">Biometric authentication type given to the site's doors.</param>
        public SiteViewModel(Site aSite, AuthenticationType aBiometricAuthenticationType) : base(aSite)
        {
            mDeviceViewModelList = new BluetoothDeviceViewModelList(aBiometricAuthenticationType);
            mDeviceViewModelList.CollectionChanged += DeviceViewModelList_CollectionChanged;
        }

        /// <summary>
        /// The card's visibility and heights follow its doors, so they are raised again whenever a
        /// door is added or removed.
        /// </summary>
        void DeviceViewModelList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The doors of the site shown in the card.
        /// </summary>
        public BluetoothDeviceViewModelList DeviceViewModelList
        {
            get { return mDeviceViewModelList; }
        }

        /// <summary>
        /// The site's readers heard advertising, with the time of their last advertisement.
        /// </summary>
        public List<AdvertisedDevice> AdvertisedDeviceList
        {
            get { return mAdvertisedDeviceList; }
        }

        /// <summary>
        /// Read live from the site item, so a renamed site shows after Refresh.
        /// </summary>
        public string DisplayName
        {
            get { return BaseItem.SiteItem.Name; }
        }

        /// <summary>
        /// A site is shown while at least one of its doors is visible.
        /// </summary>
        public bool IsVisible
        {
            get { return mDeviceViewModelList.Any(i => i.IsVisible); }
        }

        /// <summary>
        /// Height of the nested door list: one row per visible door.
        /// </summary>
        public double DeviceListViewHeight
        {
            get { return mDeviceViewModelList.Count(i => i.IsVisible) * mDeviceItemViewHeight; }
        }

        /// <summary>
        /// Height of the whole card: the header plus the door list.
        /// </summary>
        public double SiteItemViewHeight
        {
            get { return mHeaderViewHeight + DeviceListViewHeight; }
        }

        #endregion

        #region Public SiteViewModel methods

        /// <summary>
        /// Refresh all bound properties.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(Member.Of(() => DisplayName));
            RaisePropertyChanged(Member.Of(() => IsVisible));
            RaisePropertyChanged(Member.Of(() => DeviceListViewHeight));
            RaisePropertyChanged(Member.Of(() => SiteItemViewHeight));
        }

        #endregion
    }
}
