/*
 * Wraps a BaseItem subclass for a view model. The wrapped item is either a fresh T marked IsNew
 * or, for an existing item, a Clone<T> whose State is reset to Default, so assignments to its
 * properties do not reach the caller's object. The BaseItem setter never stores null and puts a
 * new item in its place, so Id and HasChanges can read it directly. The indexer checks that a
 * named property exists and reports no error. The protected helpers convert numbers and TimeSpans
 * to and from display strings, with empty strings mapping to 0 or null.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;



    public class BaseItemViewModel<T> : BaseItemNotifyPropertyChangedViewModel where T : BaseItem,  new()
    {
        public Guid Id { get { return this.BaseItem.Id; } }

        private T m_baseItem = null;
        public virtual T BaseItem
        {
            get { return m_baseItem; }
            set
            {
                if (value != null)
                    m_baseItem = value;
                else
                    this.CreateBaseEntity();

                // This is raised with an empty name rather than one property name, since swapping
                // the item can change every wrapped value.
                RaisePropertyChanged(string.Empty);
            }
        }


        public BaseItemViewModel()
        {
            this.CreateBaseEntity();
        }

        public virtual bool HasChanges { get { return this.BaseItem.HasChanges; } }

        protected BaseItemViewModel(T aBaseEntity)
        {
            if (aBaseEntity == null)
            {
                this.CreateBaseEntity();
                return;
            }

            // A new item is taken as it is and shared with the caller. An existing one is cloned,
            // so its State resets to Default while the caller's instance keeps its own State.
            if (aBaseEntity.State == ItemStateEnum.IsNew)
            {
                this.BaseItem = aBaseEntity;
            }
            else
            {
                this.CloneAndSet(aBaseEntity);
            }
        }

        public virtual void CreateBaseEntity()
        {
            // This needs T's public parameterless constructor, which also gives the item a new Id
            // through BaseItem's constructor. It writes the field directly, so unlike the setter
            // it raises no property-changed notification.
            this.m_baseItem = new T();
            this.m_baseItem.State = ItemStateEnum.IsNew;
        }

        public virtual void CloneAndSet(T aBaseEntity)
        {
            this.BaseItem = aBaseEntity.Clone<T>();
        }

        private string mError;
        public virtual string Error
        {
            get { return this.mError; }
            protected set { this.mError = value; }
        }

        public virtual string this[string aColumnName]
        {
            get
            {
                // Searches the public properties of the runtime type for an exact, case-sensitive
                // name match.
                PropertyInfo lPropertyInfo = this.GetType().GetProperties().FirstOrDefault(a => a.Name == aColumnName);

                if (lPropertyInfo == null)
                {
                    throw new ArgumentException(string.Format("The validation subsystem should have found the Property {0}, but didn't", aColumnName));
                }

                // No rule is checked here: a known property always clears Error and returns null.
                this.Error = null;
                return this.Error;
            }
        }

        protected string ConvertNumericalToString(byte aValue, bool aIsUnsigned)
        {
            if (aIsUnsigned)
                return Convert.ToUInt16(aValue).ToString();
            else
                return Convert.ToInt16(aValue).ToString();
        }

        protected string ConvertNumericalToString(Byte? aValue, bool aIsUnsigned)
        {
            if(aValue.HasValue)
            {
                if (aIsUnsigned)
                    return Convert.ToUInt16(aValue.Value).ToString();
                else
                    return Convert.ToInt16(aValue.Value).ToString();
            }
            // Null gives an empty string, unlike TimeSpanToString(TimeSpan?), which gives null.
            return string.Empty;
        }

        /// <summary>
        /// Converting a negative short to UInt16 throws OverflowException, so -1 with aIsUnsigned
        /// set throws, while -1 with it unset prints "-1".
        /// </summary>
        protected string ConvertNumericalToString(short aValue, bool aIsUnsigned)
        {
            if (aIsUnsigned)
                return Convert.ToUInt16(aValue).ToString();
            else
                return Convert.ToInt16(aValue).ToString();
        }

        protected string ConvertNumericalToString(short? aValue, bool aIsUnsigned)
        {
            if (aValue.HasValue)
            {
                if (aIsUnsigned)
                    return Convert.ToUInt16(aValue.Value).ToString();
                else
                    return Convert.ToInt16(aValue.Value).ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// As with short, a negative int such as -5 throws OverflowException on the unsigned path.
        /// </summary>
        protected string ConvertNumericalToString(int aValue, bool aIsUnsigned)
        {
            if (aIsUnsigned)
                return Convert.ToUInt32(aValue).ToString();
            else
                return Convert.ToInt32(aValue).ToString();
        }

        protected string ConvertNumericalToString(int? aValue, bool aIsUnsigned)
        {
            if (aValue.HasValue)
            {
                if (aIsUnsigned)
                    return Convert.ToUInt32(aValue.Value).ToString();
                else
                    return Convert.ToInt32(aValue.Value).ToString();
            }
            return string.Empty;
        }

        protected string ConvertNumericalToString(long aValue, bool aIsUnsigned)
        {
            if (aIsUnsigned)
                return Convert.ToUInt64(aValue).ToString();
            else
                return Convert.ToInt64(aValue).ToString();
        }

        protected string ConvertNumericalToString(long? aValue, bool aIsUnsigned)
        {
            if (aValue.HasValue)
            {
                if (aIsUnsigned)
                    return Convert.ToUInt64(aValue.Value).ToString();
                else
                    return Convert.ToInt64(aValue.Value).ToString();
            }
            return string.Empty;
        }

        protected byte ConvertFromUnsignedStringToByte(string aString, bool aIsUnsigned)
        {
            // Null or empty text yields 0, and non-numeric text makes Parse throw FormatException.
            if (string.IsNullOrEmpty(aString))
                return 0;

            // Either path must end in a value from 0 to 255. "300" or "-1" throws
            // OverflowException in Convert.ToByte, and on the unsigned path "-1" already fails in
            // UInt16.Parse.
            if (aIsUnsigned)
                return Convert.ToByte(UInt16.Parse(aString));
            else
                return Convert.ToByte(Int16.Parse(aString));
        }

        protected Byte? ConvertFromUnsignedStringToNullableByte(string aString, bool aIsUnsigned)
        {
            // Empty input means no value, so this overload returns null instead of 0.
            if (string.IsNullOrEmpty(aString))
                return null;

            if (aIsUnsigned)
                return Convert.ToByte(UInt16.Parse(aString));
            else
                return Convert.ToByte(Int16.Parse(aString));
        }

        protected short ConvertFromUnsignedStringToInt16(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return 0;

            // Unsigned text is parsed as UInt16 and then narrowed, so "40000" passes the parse but
            // throws OverflowException, as it exceeds Int16.MaxValue (32767).
            if (aIsUnsigned)
                return Convert.ToInt16(UInt16.Parse(aString));
            else
                return Int16.Parse(aString);
        }


        protected short? ConvertFromUnsignedStringToNullableInt16(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return null;

            if (aIsUnsigned)
                return Convert.ToInt16(UInt16.Parse(aString));
            else
                return Int16.Parse(aString);
        }


        protected int ConvertFromUnsignedStringToInt32(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return 0;

            // Text above Int32.MaxValue, such as "3000000000", parses as UInt32 but throws
            // OverflowException on conversion.
            if (aIsUnsigned)
                return Convert.ToInt32(UInt32.Parse(aString));
            else
                return Int32.Parse(aString);
        }

        protected int? ConvertFromUnsignedStringToNullableInt32(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return null;

            if (aIsUnsigned)
                return Convert.ToInt32(UInt32.Parse(aString));
            else
                return Int32.Parse(aString);
        }

        protected long ConvertFromUnsignedStringToInt64(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return 0;

            // Likewise, UInt64 text above Int64.MaxValue throws on conversion.
            if (aIsUnsigned)
                return Convert.ToInt64(UInt64.Parse(aString));
            else
                return Int64.Parse(aString);
        }

        protected long? ConvertFromUnsignedStringToNullableInt64(string aString, bool aIsUnsigned)
        {
            if (string.IsNullOrEmpty(aString))
                return null;

            if (aIsUnsigned)
                return Convert.ToInt64(UInt64.Parse(aString));
            else
                return Int64.Parse(aString);
        }

        protected string TimeSpanToString(TimeSpan aTimeSpan)
        {
            string timeString;

            // With whole days the result is "dd:hh:mm", so 1 day 2 h 5 min gives "01:02:05".
            // Otherwise it is "hh:mm", so 3 h 7 min gives "03:07". Seconds are dropped, and "00"
            // pads to two digits without capping, so 120 days prints "120".
            if (aTimeSpan.Days > 0)
                timeString = aTimeSpan.Days.ToString("00") + ":" + aTimeSpan.Hours.ToString("00") + ":" + aTimeSpan.Minutes.ToString("00");
            else
                timeString = aTimeSpan.Hours.ToString("00") + ":" + aTimeSpan.Minutes.ToString("00");

            return timeString;
        }

        protected string TimeSpanToString(TimeSpan? aTimeSpan)
        {
            if (aTimeSpan.HasValue)
            {
                return this.TimeSpanToString(aTimeSpan.Value);
            }

            return null;
        }
    }
}
