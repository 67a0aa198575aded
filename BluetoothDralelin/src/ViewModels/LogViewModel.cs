using System;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Wraps one log line; any missing field shows as "?".
    /// </summary>
    public class LogViewModel : BaseItemViewModel<Log>
    {
        #region Public properties

        /// <summary>
        /// Gets the stamp.
        /// </summary>
        /// <value>The stamp.</value>
        public string Stamp {
            get {
                if (string.IsNullOrEmpty (BaseItem.Stamp)) {
                    return "?";
                }
                return BaseItem.Stamp;
            }
        }
        /// <summary>
        /// Gets the type of the log.
        /// </summary>
        /// <value>The type of the log.</value>
        public string LogType
		{
            get {
                if (string.IsNullOrEmpty (BaseItem.LogType)) {
                    return "?";
                }
                return BaseItem.LogType;
            }
        }
        /// <summary>
        /// Gets the color of the log type.
        /// </summary>
        /// <value>The color of the log type.</value>
        public Color LogTypeColor {
            get {
                // Level strings include a trailing colon and are compared in lower case; "?" and
                // unknown levels show grey.
                switch (LogType.ToLower()) {
                    case "trace:":
                        return Color.Green;
                    case "debug:":
                        return Color.Black;
                    case "info:":
                        return Color.FromHex("#2A80C7");
                    case "warn:":
                        return Color.Orange;
                    case "error:":
                        return Color.Red;
                    case "fatal:":
                        return Color.DarkRed;
                    default:
                        return Color.Gray;
				}
            }
        }
        /// <summary>
        /// Gets the log text.
        /// </summary>
        /// <value>The log text.</value>
        public string LogText {
            get {
                if (string.IsNullOrEmpty (BaseItem.LogText)) {
                    return "?";
                }
                return BaseItem.LogText;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LogViewModel"/> class.
        /// </summary>
        /// <param name="aItem">Log item</param>
        public LogViewModel (Log aItem) : base (aItem) {}
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Bluetooth.Dralelin.ViewModels.LogViewModel"/> class.
        /// </summary>
        public LogViewModel () {}
        #endregion

        #region Public LogViewModel methods

        /// <summary>
        /// Refresh all properties.
        /// </summary>
        public void Refresh ()
        {
            RaisePropertyChanged (Member.Of (() => Stamp));
            RaisePropertyChanged (Member.Of (() => LogType));
            RaisePropertyChanged (Member.Of (() => LogTypeColor));
            RaisePropertyChanged (Member.Of (() => LogText));
        }
        #endregion
    }
}
