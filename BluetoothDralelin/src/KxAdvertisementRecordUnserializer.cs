/*
 * Parses a BLE advertisement's complete local name into a product ID, reader status, site ID and
 * reader ID. A null record or any other record type returns false and leaves the ref outputs
 * untouched. For a local name, the outputs are first reset to defaults and then filled from a
 * 20-character name. The result is true only if both IDs are neither all 0x00 nor all 0xFF.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using System.Text;
    using System.Linq;

    using Plugin.BLE.Abstractions;

    internal class KxAdvertisementRecordUnserializer
    {
        /* Advertised name, 20 characters:
            Product ID [2]      "K" followed by a digit
            Module Status [2]   hex
            Site ID [8]         hex
            Reader ID [8]       hex
        */

        public static bool Unserialize(AdvertisementRecord aAdvertisementRecord,ref string aProductID, ref byte aReaderStatus, ref byte[] aSiteID, ref byte[] aReaderID)
        {
            if (aAdvertisementRecord == null)
                return false;

            if (aAdvertisementRecord.Type == Plugin.BLE.Abstractions.AdvertisementRecordType.CompleteLocalName)
            {
                bool result = false;

                aReaderStatus = 0x00;
                aProductID = "";
                aSiteID = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
                aReaderID = new byte[4] { 0x00, 0x00, 0x00, 0x00 };

                byte[] EmptySerialNumber = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
                byte[] InvalidSerialNumber = new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF };

                if (aAdvertisementRecord.Data != null)
                {
                    try
                    {
                        string advString = Encoding.UTF8.GetString(aAdvertisementRecord.Data);
                        if (!string.IsNullOrEmpty(advString))
                        {
                            // The name must be 20 UTF-16 chars after UTF-8 decoding, start with
                            // "K" and have a digit second, as in "K1" + "0A" + "0012ABCD" +
                            // "00003F01". Status comes from chars 2-3, the site from 4-11 and the
                            // reader from 12-19.
                            if ((advString.Length == 20) && (advString.IndexOf("K") == 0) && (Char.IsDigit(advString, 1) == true))
                            {
                                aProductID = advString.Substring(0, 2);

                                // Each hex slice gets a "0x" prefix before
                                // StringHelper.HexToBytes, giving "0x0A" for the status, and only
                                // the first resulting byte is used.
                                string status = "0x";
                                status += advString.Substring(2, 2);
                                var readerStatus = StringHelper.HexToBytes(status);
                                if (readerStatus != null && readerStatus.Length > 0)
                                    aReaderStatus = readerStatus[0];
                                    
                                status = "0x";
                                status += advString.Substring(4, 8);
                                aSiteID = StringHelper.HexToBytes(status);

                                status = "0x";
                                status += advString.Substring(12, 8);
                                aReaderID = StringHelper.HexToBytes(status);

                                if (aSiteID.SequenceEqual(EmptySerialNumber) ||
                                     aReaderID.SequenceEqual(EmptySerialNumber) ||
                                     aSiteID.SequenceEqual(InvalidSerialNumber) ||
                                     aReaderID.SequenceEqual(InvalidSerialNumber))
                                {
                                    result = false;
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Any exception leaves result false, but outputs assigned before it, such as
                // aSiteID, keep their new values.
                return result;
            }

            return false;
        }
    }
}
