using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Bluetooth.Dralelin.Database;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Site view model list: the sites the main page shows.
    /// </summary>
    public class SiteViewModelList : BaseItemViewModelList<SiteViewModel, Site>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.SiteViewModelList"/> class.
        /// </summary>
        public SiteViewModelList() : base()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Height of all the visible site cards together.
        /// </summary>
        public double AllSitesItemViewHeight
        {
            get { return this.Where(i => i.IsVisible).Sum(i => i.SiteItemViewHeight); }
        }

        #endregion

        #region Public SiteViewModelList methods

        /// <summary>
        /// Copies the stored thresholds of the reader into its door view models and refreshes them.
        /// </summary>
        /// <param name="aReaderItem">Saved reader.</param>
        public void Update(ReaderItem aReaderItem)
        {
            foreach (SiteViewModel site in this.ToList())
            {
                foreach (BluetoothDeviceViewModel device in site.DeviceViewModelList.Where(i => i.GetReaderSN().SequenceEqual(aReaderItem.GetReaderSN())))
                {
                    device.MinimumRssiQuality = aReaderItem.MinimumRssiQuality;
                    device.NFCMinimumRssiQuality = aReaderItem.NFCMinimumRssiQuality;
                    device.Refresh();
                }
            }
        }

        /// <summary>
        /// Finds the site whose door list holds the device.
        /// </summary>
        /// <param name="aDeviceId">Device identifier.</param>
        public SiteViewModel FindSite(Guid aDeviceId)
        {
            return this.FirstOrDefault(s => s.DeviceViewModelList.Any(d => d.BaseItem.Id == aDeviceId));
        }

        /// <summary>
        /// Finds the door view model of the device in any site.
        /// </summary>
        /// <param name="aDeviceId">Device identifier.</param>
        public BluetoothDeviceViewModel Find(Guid aDeviceId)
        {
            return this.SelectMany(s => s.DeviceViewModelList).FirstOrDefault(d => d.BaseItem.Id == aDeviceId);
        }

        /// <summary>
        /// Empties the door list and the advertised devices of every site.
        /// </summary>
        public void ClearDeviceLists()
        {
            foreach (SiteViewModel site in this)
            {
                site.DeviceViewModelList.Clear();
                site.AdvertisedDeviceList.Clear();
            }
        }

        #endregion

        #region Main thread notifications

        /// <summary>
        /// Sites are added from background tasks while the list is bound to the main page; the
        /// list changes at once, and the bound view hears of it on the main thread.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() => base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)));
            }
            else
            {
                base.OnCollectionChanged(e);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() => base.OnPropertyChanged(e));
            }
            else
            {
                base.OnPropertyChanged(e);
            }
        }

        #endregion
    }
}
