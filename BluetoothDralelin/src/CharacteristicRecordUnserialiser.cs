/*
 * Decodes reader characteristic payloads into a ReaderCharacteristicData. A door record holds two
 * 4-byte serial numbers followed by a label. A site record holds a module serial, an object type
 * and ID, a door side, a sequence number and up to two length-prefixed labels. Both methods return
 * false for input that is too short or for a serial of all 0x00 or all 0xFF bytes, and fields
 * copied before a failed check stay in aData.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using System.Linq;
    using System.Text;

    public class CharacteristicRecordUnserialiser
    {
        public static string UnserializeUTF8ToUnicode(byte[] aByteArray)
        {
            if (aByteArray != null)
            {
                byte[] utf16Bytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, aByteArray);
                char[] utf16Chars = new char[Encoding.Unicode.GetCharCount(utf16Bytes, 0, utf16Bytes.Length)];
                Encoding.Unicode.GetChars(utf16Bytes, 0, utf16Bytes.Length, utf16Chars, 0);

                string resultString = new string(utf16Chars);

                // Text stops at the first NUL, so zero-padded fields are trimmed: bytes
                // 'A','B',0,0 give "AB". An empty array gives an empty string.
                int IndexEndChar = resultString.IndexOf('\x0000');
                if (IndexEndChar != -1)
                    return resultString.Substring(0, IndexEndChar);
                else
                    return resultString;
            }

            return null;
        }

        public static bool UnserializeDoor(byte[] aRxBytes, ref ReaderCharacteristicData aData)
        {
            if (aRxBytes == null || aData == null)
                return false;

            if (aRxBytes != null && aRxBytes.Length >= 8)
            {
                byte[] RxReaderSN = new byte[4];
                byte[] RxMasterModuleSN = new byte[4];
                byte[] EmptySerialNumber = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
                byte[] InvalidSerialNumber = new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF };

                // In the layout, bytes 0-3 are the reader serial, bytes 4-7 the master module
                // serial, and byte 8 onward the door label.
                Array.Copy(aRxBytes, 0, RxReaderSN, 0, RxReaderSN.Length);
                Array.Copy(aRxBytes, 4, RxMasterModuleSN, 0, RxMasterModuleSN.Length);

                // These are stored before validation, so a rejected record still leaves its
                // serials in aData.
                aData.ReaderSN = RxReaderSN;
                aData.MasterModuleSN = RxMasterModuleSN;

                if ((aData.MasterModuleSN.SequenceEqual(EmptySerialNumber)) ||
                   (aData.ReaderSN.SequenceEqual(EmptySerialNumber)) ||
                   (aData.MasterModuleSN.SequenceEqual(InvalidSerialNumber)) ||
                   (aData.ReaderSN.SequenceEqual(InvalidSerialNumber)))
                {
                    return false;
                }

                if (aRxBytes.Length >= 8)
                {
                    byte[] RxReaderLabel = new byte[aRxBytes.Length - 8];
                    Array.Copy(aRxBytes, 8, RxReaderLabel, 0, RxReaderLabel.Length);
                    aData.DoorLabel = UnserializeUTF8ToUnicode(RxReaderLabel);
                }

                return true;
            }

            return false;
        }

        public static bool UnserializeSite(byte[] aRxBytes, ref ReaderCharacteristicData aData)
        {
            if (aRxBytes == null || aData == null)
                return false;

            if (aRxBytes != null && aRxBytes.Length >= 12)
            {
                byte[] EmptySerialNumber = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
                byte[] InvalidSerialNumber = new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF };

                // This copies as many bytes as the existing ModuleSN array holds (4 as allocated).
                // Bytes 4-5 are the object type, byte 6 the object ID, byte 7 the door side, and
                // bytes 8-11 the sequence number.
                Array.Copy(aRxBytes, 0, aData.ModuleSN, 0, aData.ModuleSN.Length);

                if ((aData.ModuleSN.SequenceEqual(EmptySerialNumber)) ||
                    (aData.ModuleSN.SequenceEqual(InvalidSerialNumber)))
                {
                    return false;
                }

                Array.Copy(aRxBytes, 4, aData.ObjectType, 0, aData.ObjectType.Length);
                // The received order is reversed, so on a little-endian platform a received
                // 0x01,0x02 is read by BitConverter as 0x0102.
                Array.Reverse(aData.ObjectType, 0, aData.ObjectType.Length);

                aData.ObjectID = aRxBytes[6];
                aData.DoorSide = aRxBytes[7];

                Array.Copy(aRxBytes, 8, aData.SequenceNumber, 0, aData.SequenceNumber.Length);
                Array.Reverse(aData.SequenceNumber);

                if (aRxBytes.Length > 12)
                {
                    // Byte 12 holds the site label length L, the label starts at byte 13, and the
                    // partition label's length byte is at 13+L. With L = 2, the label is bytes
                    // 13-14 and the next length is byte 15.
                    uint readPos = 12;
                    byte SiteLabelLenFromUart = aRxBytes[readPos];
                    // A zero length or one that runs past the buffer leaves SiteLabel as it was.
                    if (SiteLabelLenFromUart > 0 && aRxBytes.Length >= readPos + 1 + SiteLabelLenFromUart)
                    {
                        byte[] RxSiteLabel = new byte[SiteLabelLenFromUart];
                        Array.Copy(aRxBytes, readPos + 1, RxSiteLabel, 0, RxSiteLabel.Length);
                        aData.SiteLabel = UnserializeUTF8ToUnicode(RxSiteLabel);
                    }

                    // The position advances by L even when an overrunning label was skipped.
                    uint nextPos = readPos + SiteLabelLenFromUart + 1;
                    if (aRxBytes.Length > nextPos)
                    {
                        byte RxAuxSiteLabelLenFromUart = aRxBytes[nextPos];
                        if (RxAuxSiteLabelLenFromUart > 0 && aRxBytes.Length >= nextPos + 1 + RxAuxSiteLabelLenFromUart)
                        {
                            byte[] aux = new byte[RxAuxSiteLabelLenFromUart];
                            Array.Copy(aRxBytes, nextPos + 1, aux, 0, aux.Length);
                            aData.PartitionLabel = UnserializeUTF8ToUnicode(aux);
                        }
                    }
                }

                return true;
            }

            return false;
        }
    }
}
