/*
 * Lets the user choose the app's UI language. When the page is built, it gathers every culture for
 * which the AppResources resource manager finds its own resource set and shows them in a picker.
 * If a culture preference is stored, it preselects the entry matching AppResources.Culture.
 * Choosing an entry sets the thread UI culture and AppResources.Culture and saves the culture name
 * under "Culture". The mLoadingLanguages flag stops the picker's change event from doing this
 * while the list is being filled and preselected.
 */
using System;
using System.Linq;
using System.Globalization;
using Xamarin.Forms;
using Bluetooth.Dralelin.ViewModels;
using System.Resources;
using Bluetooth.Dralelin.Resources;
using System.Threading;

namespace Bluetooth.Dralelin.Views
{
    public partial class LanguagePage : ContentPage
    {
        #region Data Members
        /// <summary>
        /// True while LoadLanguages fills and preselects the picker, so SelectedIndexChanged
        /// ignores those programmatic selection changes.
        /// </summary>
        bool mLoadingLanguages;
        LanguageViewModelList mLanguageViewModels;
        #endregion
        #region Constructors
        /// <summary>
        /// LanguagePage
        /// </summary>
        public LanguagePage()
        {
            InitializeComponent();

            // Created before LoadLanguages, which appends to it and binds it as the picker's
            // source; the selection handler also checks indexes against its count.
            mLanguageViewModels = new LanguageViewModelList();
            LoadLanguages();
        }
        #endregion
        #region Methods
        #region Events
        private async void Back_Clicked(object sender, EventArgs e)
        {
            DralelinBle.Instance.StopSpeechRecognitionTimer();
            await Navigation.PopAsync();
        }
        private void mLanguagePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (mLoadingLanguages)
                return;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var picker = (CustomContols.CustomPicker)sender;
                    // An index of -1 means nothing is selected, and the count check keeps the
                    // ItemsSource lookup within the list that was loaded.
                    if (picker.SelectedIndex != -1 && picker.SelectedIndex < mLanguageViewModels.Count)
                    {
                        LanguageViewModel languageVM = (LanguageViewModel)picker.ItemsSource[picker.SelectedIndex];
                        // The culture of the chosen name is taken; First throws when none matches
                        // and the catch below logs it.
                        CultureInfo cultureInfo = CultureInfo.GetCultures(CultureTypes.AllCultures).ToList().First((element) => element.Name == languageVM.BaseItem.ResxId);

                        if (cultureInfo == null)
                            return;

                        // Setting both the thread culture and AppResources.Culture makes later
                        // resource lookups use the chosen language; the saved name, for example
                        // "fr-FR", is the same ResxId shown in the list.
                        Thread.CurrentThread.CurrentUICulture = cultureInfo;
                        AppResources.Culture = cultureInfo;
                        Xamarin.Essentials.Preferences.Set("Culture", languageVM.BaseItem.ResxId);
                        global::Dralelin.Logging.CrossLoggingService.Current.Info("Default Language changed::To: {0}",  cultureInfo.DisplayName); 
                    }
                }
                catch (Exception ex)
                {
                    global::Dralelin.Logging.CrossLoggingService.Current.Error("Selected Language: {0}", ex.Message); 
                }
            }); 
        }
        #endregion
        /// <summary>
        /// LoadLanguages
        /// </summary>
        private void LoadLanguages()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
            mLoadingLanguages = true;
            try
            {
                ResourceManager resourceManager = new ResourceManager(typeof(AppResources));
                foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    // With tryParents false, a culture counts only if it has its own resource set;
                    // the empty-name check leaves out the invariant culture.
                    if (resourceManager.GetResourceSet(cultureInfo, true, false) != null && !string.IsNullOrEmpty(cultureInfo.Name))
                        mLanguageViewModels.Add(new LanguageViewModel(new Language(cultureInfo.Name, cultureInfo.NativeName)));
                }

                mLanguagePicker.ItemsSource = mLanguageViewModels;
                // Preselection runs only once a culture preference has been saved, and it matches
                // AppResources.Culture.Name rather than the stored string.
                if (!string.IsNullOrEmpty( Xamarin.Essentials.Preferences.Get("Culture", "") ))
                {
                    LanguageViewModel language = mLanguageViewModels.FirstOrDefault(i => i.BaseItem.ResxId == AppResources.Culture.Name);
                    if (language == null)
                    {
                        // Falls back to the neutral prefix, so "de-AT" with no entry of its own
                        // selects "de" if that is listed.
                        var parts = AppResources.Culture.Name.Split('-');
                        if(parts != null && parts.Length > 0)
                            language = mLanguageViewModels.FirstOrDefault(i => i.BaseItem.ResxId == parts[0]);
                    }
                    if (language != null)
                        mLanguagePicker.SelectedItem = language;

                }

            }
            catch (Exception ex)
            {
                global::Dralelin.Logging.CrossLoggingService.Current.Error("Load Languages: {0}", ex.Message); 
                // Any entries added before the failure stay bound to the picker.
                mLanguagePicker.ItemsSource = mLanguageViewModels;
            }
            // Cleared after the try block, even when an exception was logged, so later user
            // selections are handled.
            mLoadingLanguages = false;
            });
        }
        #endregion
    }
}
