using System;
using System.Collections.Generic;
using System.Linq;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Language view model list.
    /// </summary>
    public class LanguageViewModelList : BaseItemViewModelList<LanguageViewModel, Language>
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
                LanguageViewModel dummy = null;
                return new List<string> {
                    Member.Of (() => dummy.DisplayName)
                };
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LanguageViewModelList"/> class.
        /// </summary>
        public LanguageViewModelList () : base() {
        }
        #endregion

        #region Public LanguageViewModeList methods

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <returns>The search results.</returns>
        /// <param name="aQueryString">Query string.</param>
        public List<LanguageViewModel> GetSearchResults (string aQueryString) {
            var itemsSource = Items.ToList ();
            if (!string.IsNullOrEmpty (aQueryString)) {
                // The null check is already done above, so the ?? fallback never applies.
                var normalizedQuery = aQueryString?.ToUpper () ?? "";
                var queriedPosts = itemsSource.Where (
                    viewModel => (!string.IsNullOrEmpty (viewModel.DisplayName) &&
                                viewModel.DisplayName.ToUpper ().Contains (normalizedQuery)));
                // Where never returns null, so the empty-list branch never runs.
                if (queriedPosts != null) {
                    return queriedPosts.ToList();
                }
                return new List<LanguageViewModel> ();
            }
            // An empty or null query returns every language.
            return itemsSource;
        }
        #endregion
    }
}
