namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Language view model.
    /// </summary>
    public class LanguageViewModel : BaseItemViewModel<Language>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LanguageViewModel"/> class.
        /// </summary>
        /// <param name="aItem">Language item</param>
        public LanguageViewModel (Language aItem) : base (aItem) {}
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LanguageViewModel"/> class.
        /// </summary>
        public LanguageViewModel () {}
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the name to display.
        /// </summary>
        /// <value>The name to display.</value>
        public string DisplayName {
            get {
                // Shows "?" in place of a missing name so the row is never blank.
                if (string.IsNullOrEmpty (BaseItem.LanguageName)) {
                    return "?";
                }
                return BaseItem.LanguageName;
            }
        }
        #endregion

        #region Public LanguageViewModel methods

        /// <summary>
        /// Refresh all properties.
        /// </summary>
        public void Refresh ()
        {
            RaisePropertyChanged (Member.Of (() => DisplayName));
        }
        #endregion
    }
}
