#region Imports
using Dralelin.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xamarin.Forms;
#endregion

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// Communication Log.
    /// </summary>
    [DataContract]
    public class Log : BaseItem
    {
        #region Private Members
        /// <summary>
        /// Raw log text.
        /// </summary>
        private string mLogText;
        #endregion

        #region Constructors
        /// <summary>
        /// Default Constructor.
        /// </summary>
        public Log()
        {
           
        }

        /// <summary>
        /// Default Constructor.
        /// </summary>
        /// <param name="aLogText">Log Item as text string.</param>
        public Log(string aLogText)
        {
            // The raw line is kept privately. The public LogText holds only the parsed message
            // field.
            mLogText = aLogText;
            Parse(mLogText);
        }
        #endregion

        #region Accessor Methods
        /// <summary>
        /// Stamp for log.
        /// </summary>
		public string Stamp { get; set; }

        /// <summary>
        /// Type of log.
        /// </summary>
		public string LogType { get; set; }

        /// <summary>
        /// Actual log test.
        /// </summary>
		public string LogText { get; set; }

        /// <summary>
        /// Determines whether object has changes.
        /// </summary>
        public override bool HasChanges => false;
        #endregion

        #region Private Methods
        /// <summary>
        /// Trims the text.
        /// </summary>
        /// <returns>The text.</returns>
        /// <param name="atext">Atext.</param>
        private string TrimText(string atext)
        {
            // Null or empty text is returned unchanged.
            if (!string.IsNullOrEmpty(atext))
            {
                // Quotes and slashes are stripped from both ends only, and each "::" becomes a
                // line break. For example, "\"Door::Open\"" gives Door and Open on two lines.
                atext = atext.Trim('\"','/');
                atext = atext.Replace("::", Environment.NewLine);
            }

            return atext;
        }
        /// <summary>
        /// Parse log item.
        /// </summary>
        /// <param name="aLog">Raw log item.</param>
        private void Parse(string aLog)
        {
            if (!string.IsNullOrEmpty(aLog))
            {
                try
                {
                    // Empty fields are kept, so each value stays at the same index as its position
                    // in the line.
                    var itemArray = new List<string>(aLog.Split(new[] { "," }, StringSplitOptions.None));
                    // Lines with fewer than nine fields leave Stamp, LogType and LogText null.
                    if (itemArray.Count >= 9)
                    {
                        Stamp = TrimText(itemArray[0]);
                        // A colon is appended to the type, so a field INFO becomes "INFO:".
                        LogType = string.Format("{0}:",TrimText(itemArray[2]));
                        // The message sits in a different field on each platform: index 7 on iOS
                        // and index 9 on Android. Other platforms leave LogText null.
                        switch (Device.RuntimePlatform)
                        {
                            case "iOS":
                                LogText = TrimText(itemArray[7]);
                                break;
                            case Device.Android:
                                // Android needs a tenth field. A nine-field line still gets Stamp
                                // and LogType but no text.
                                if (itemArray.Count >= 10)
                                {
                                    LogText = TrimText(itemArray[9]);
                                }
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so the object is still created with
                    // whatever fields were set before the failure.
                    CrossLoggingService.Current.Error("Log Parse: {0}", e.Message);
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Resets object state.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();
        }

        /// <summary>
		/// Determines whether the specified object is a <see cref="Bluetooth.Dralelin.Log"/>.
		/// </summary>
		/// <returns><c>true</c> if the specified object is a <see cref="Bluetooth.Dralelin.Log"/>; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
        {
            if (!(obj is Log))
            {
                return false;
            }

           
            return base.Equals(obj);
        }

        /// <summary>
		/// Returns a hash code for this <see cref="Bluetooth.Dralelin.Log"/>.
		/// </summary>
		/// <returns>A hash code for this <see cref="Bluetooth.Dralelin.Log"/>.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
        #endregion
    }
}
