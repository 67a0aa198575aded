#region Imports
using System.Text;
using System;
#endregion

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// String helper class.
    /// </summary>
    public static class StringHelper
    {
        #region Static Methods
        /// <summary>
        /// Index suffixes.
        /// </summary>
        public static readonly string[] SizeSuffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Byte Array to Hex.
        /// </summary>
        /// <param name="aBytes">Byte Array</param>
        /// <param name="aSeparator">Optional hex separator.(Default space)</param>
        /// <returns>Hex string.</returns>
        public static string BytesToHex(byte[] aBytes, string aSeparator = " ")
        {
            // Capacity is only an initial hint; each byte adds two digits plus the separator. An
            // empty array yields an empty string, and a null one throws.
            var builder = new StringBuilder(aBytes.Length);
            for (int i = 0; i < aBytes.Length; i++)
            {
                // The separator goes between bytes only, so {0x0A, 0xFF} gives "0A FF".
                if (i == aBytes.Length - 1)
                {
                    builder.Append(aBytes[i].ToString("X2"));
                }
                else
                {
                    builder.Append(aBytes[i].ToString("X2") + aSeparator);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hex string to Byte array.
        /// </summary>
        /// <param name="aString"></param>
        /// <returns></returns>
        public static byte[] HexToBytes(string aString)
        {
            int numberChars; byte[] bytes = null;

            // Null or empty input returns null rather than an empty array.
            if (string.IsNullOrEmpty(aString))
            {
                return bytes;
            }

            //Prefix hex string with 0x if missing.
            String newString;
            // Input without 0x gets the prefix, so "0A1B" becomes "0x0A1B" and then the bytes 0x0A
            // and 0x1B; space-separated input, as BytesToHex gives, is read three characters a byte.
            if (!aString.Contains("0x") && !aString.Contains(" "))
            {
                newString = String.Format("0x{0}", aString);
            }
            else
            {
                newString = aString;
            }

            if (newString.LastIndexOf("0x")== -1)
            {
                if ((newString.Length % 3) != 0)
                {
                    numberChars = (newString.Length / 3) + 1;
                }
                else
                {
                    numberChars = newString.Length / 3;
                }

                bytes = new byte[numberChars];
                for (int i = 0; i < numberChars; i++)
                {
                    bytes[i] = Convert.ToByte(newString.Substring(i * 3, Math.Min(2, newString.Length - i * 3)), 16);
                }
            }
            else
            {
                // The two leading characters are dropped, and the rest is read as two hex digits
                // per byte; an odd last digit makes a byte of its own.
                string hexString = newString.Substring(2);
                if ((hexString.Length % 2) != 0)
                {
                    numberChars = (hexString.Length / 2) + 1;
                }
                else
                {
                    numberChars = hexString.Length / 2;
                }

                bytes = new byte[numberChars];
                for (int i = 0; i < numberChars; i++)
                {
                    bytes[i] = Convert.ToByte(hexString.Substring(i * 2, Math.Min(2, hexString.Length - i * 2)), 16);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Converts int to file size indication.
        /// </summary>
        /// <returns>String of bytes.</returns>
        /// <param name="value">Value.</param>
        /// <param name="decimalPlaces">Decimal places.</param>
        public static string SizeSuffix(long value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            // Negative sizes reuse the positive path and add a minus sign.
            if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }
            // Zero is handled here because Math.Log of zero is negative infinity. With one decimal
            // place it prints "0.0 B".
            if (value == 0) { return string.Format("{0:n" + decimalPlaces.ToString() + "} B", 0); }

            // mag is 0 for bytes, 1 for KB, 2, for MB, etc.
            int mag = (int)Math.Log(value, 1024);

            // divide by 1024 ^ mag
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            // make adjustment when the value is large enough 
            // that it would round up to 1000 or more
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                // For example, 1,048,000 bytes gives mag 1 and 1023.4 KB, which would show four
                // digits. Moving up one unit gives "1.0 MB".
                mag += 1;
                adjustedSize /= 1024;
            }

            // The n format uses the current culture, so group and decimal separators vary by
            // locale.
            return string.Format("{0:n" + decimalPlaces.ToString() + "} {1}", adjustedSize, StringHelper.SizeSuffixes[mag]);
        }
        /// <summary>
        /// Converts the unlocking trigger type.
        /// </summary>
        /// <returns>The unlocking trigger text.</returns>
        /// <param name="aUnlockingTriggerType">An unlocking trigger type.</param>
        public static string GetUnlockingTriggerType(int aUnlockingTriggerType)
        {
            // Any value not matched below, including one outside the enum, returns an empty
            // string.
            switch ((DoorUnlockingTriggerType)(aUnlockingTriggerType))
            {
                case DoorUnlockingTriggerType.Touch:
                    return "Touch";

                case DoorUnlockingTriggerType.NFC:
                    return "NFC";

                case DoorUnlockingTriggerType.Automatic:
                    return "Automatic";

                case DoorUnlockingTriggerType.Biometric:
                    return "Biometric";

                case DoorUnlockingTriggerType.Voice:
                    return "Voice";

                default:
                    return string.Empty;
            }
        }
        #endregion
    }
}
