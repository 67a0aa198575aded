using System;
using System.Collections.Generic;
using System.Linq;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Log view model list.
    /// </summary>
    public class LogViewModelList : BaseItemViewModelList<LogViewModel, Log>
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
                // Log lines are sorted by their stamp as text, not as a time.
                LogViewModel dummy = null;
                return new List<string>
				{
                    Member.Of (() => dummy.Stamp)
				};
			}
		}

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LogViewModelList"/> class.
        /// </summary>
        public LogViewModelList () : base() {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LogViewModelList"/> class.
        /// </summary>
        /// <param name="aLogList">A log list.</param>
        public LogViewModelList (List<string> aLogList) : this () {
            // Empty lines are skipped; a null list throws.
            foreach (var item in aLogList) {
                if (!string.IsNullOrEmpty (item)) {
                    Add(new LogViewModel (new Log(item)));
                }
            }
        }
        #endregion

        #region Public LogViewModelList methods

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <returns>The search results.</returns>
        /// <param name="aQueryString">Query string.</param>
        public List<LogViewModel> GetSearchResults (string aQueryString) {
            var itemsSource = Items.ToList ();
            if (!string.IsNullOrEmpty (aQueryString)) {
                // The search matches stamp, level or text; the "?" placeholders can also match a
                // query of "?".
                var normalizedQuery = aQueryString?.ToUpper () ?? "";
                var queriedPosts = itemsSource.Where (
                    viewModel => (!string.IsNullOrEmpty (viewModel.Stamp) &&
                                viewModel.Stamp.ToUpper ().Contains (normalizedQuery)) ||
                                (!string.IsNullOrEmpty (viewModel.LogType) &&
                                viewModel.LogType.ToUpper ().Contains (normalizedQuery)) ||
                                (!string.IsNullOrEmpty (viewModel.LogText) &&
                                viewModel.LogText.ToUpper ().Contains (normalizedQuery)));
                if (queriedPosts != null) {
                    return queriedPosts.ToList();
                }
                return new List<LogViewModel> ();
            }
            // An empty query returns every log line.
            return itemsSource;
        }
        #endregion
    }
}
