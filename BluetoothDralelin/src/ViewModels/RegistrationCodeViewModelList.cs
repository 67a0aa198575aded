using Bluetooth.Dralelin.Database;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Registration code view model list.
    /// </summary>
    public class RegistrationCodeViewModelList : BaseItemViewModelList<RegistrationCodeViewModel, SiteRegistrationCode>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.RegistrationCodeViewModelList"/> class.
        /// </summary>
        public RegistrationCodeViewModelList() : base()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds specified registration code.
        /// </summary>
        /// <param name="aSiteRegistrationCode">Site registration code.</param>
        public void Add(SiteRegistrationCode aSiteRegistrationCode)
        {
            Add(new RegistrationCodeViewModel(aSiteRegistrationCode));
        }

        #endregion
    }
}
