using System.Linq;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Resources;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Registration code view model: a site registration code still waiting for its credential.
    /// </summary>
    public class RegistrationCodeViewModel : BaseItemViewModel<SiteRegistrationCode>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.RegistrationCodeViewModel"/> class.
        /// </summary>
        /// <param name="aItem">Site registration code.</param>
        public RegistrationCodeViewModel(SiteRegistrationCode aItem) : base(aItem)
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The name of the registered site, or the site serial in hex while the site is not yet known.
        /// </summary>
        public string DisplayName
        {
            get
            {
                byte[] masterModuleSN = App.Database.GetBytes(BaseItem.MasterModuleSN);
                SiteItem site = App.Database.SiteItemList?.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(masterModuleSN));
                if (site != null)
                {
                    return site.Name;
                }
                return $"{AppResources.Site} {StringHelper.BytesToHex(masterModuleSN, "-")}";
            }
        }

        /// <summary>
        /// The code as the user enters it: site serial and registration code in hex.
        /// </summary>
        public string RegistrationCode
        {
            get { return StringHelper.BytesToHex(App.Database.GetBytes(BaseItem.SiteAndRegistrationCodeBytes), ""); }
        }

        #endregion

        #region Public RegistrationCodeViewModel methods

        /// <summary>
        /// Refresh all bound properties.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(Member.Of(() => DisplayName));
            RaisePropertyChanged(Member.Of(() => RegistrationCode));
        }

        #endregion
    }
}
