/*
 * Checks the text and byte decoders one at a time: hex strings, the NFC init and action command
 * URIs, the Bluetooth advertised name, and the reader characteristic records for door and site.
 * Each test feeds a well-formed input and checks the decoded fields, then feeds a bad input and
 * expects the decoder to return false. The ref outputs are reused across both calls.
 */
using System.Text;
using Bluetooth.Dralelin;
using Plugin.BLE.Abstractions;
using Xunit;

namespace BluetoothDralelin.Tests
{
    public class DecoderTests
    {
        [Fact]
        public void HexRoundTripsAndAnEmptyTextGivesNoBytes()
        {
            // Case does not matter on input, while BytesToHex writes upper case with spaces;
            // spaces are accepted back on input as well.
            Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, StringHelper.HexToBytes("01abFF"));
            Assert.Equal("01 AB FF", StringHelper.BytesToHex(new byte[] { 0x01, 0xAB, 0xFF }));
            Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, StringHelper.HexToBytes("01 AB FF"));
            // An odd digit count still decodes: the trailing "F" becomes 0x0F.
            Assert.Equal(new byte[] { 0x01, 0xAB, 0x0F }, StringHelper.HexToBytes("01abF"));
            Assert.Null(StringHelper.HexToBytes(""));
        }

        [Fact]
        public void NfcInitCommandGivesSiteKeyAndTokenAndRefusesAZeroSite()
        {
            byte[] site = null, key = null; string token = null;
            // After the prefix come 8 hex digits of site and 32 of key (16 bytes); the rest is the
            // token, which is returned as the same text.
            string init = "cdviatriumcredential://command?init=0A0B0C0D" + "00112233445566778899AABBCCDDEEFF" + "7449A8C8BE042E27";
            Assert.True(NFCRecordUnserializer.UnserializeDralelinCommandInit(init, ref site, ref key, ref token));
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, site);
            // Checking key[15] shows that all 16 key bytes were read.
            Assert.Equal(0xFF, key[15]);
            Assert.Equal("7449A8C8BE042E27", token);

            string zeroSite = "cdviatriumcredential://command?init=00000000" + "00112233445566778899AABBCCDDEEFF" + "7449A8C8BE042E27";
            Assert.False(NFCRecordUnserializer.UnserializeDralelinCommandInit(zeroSite, ref site, ref key, ref token));
        }

        [Fact]
        public void NfcActionCommandSwapsTheSequenceNumberAndRefusesAShortPayload()
        {
            byte[] site = null, reader = null, seq = null;
            // Site, reader and sequence take 8 hex digits each.
            Assert.True(NFCRecordUnserializer.UnserializeDralelinCommandAction(
                "cdviatriumcredential://command?action=0A0B0C0D1122334401000000", ref site, ref reader, ref seq));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, reader);
            // The sequence's bytes come back reversed: "01000000" gives 00 00 00 01.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x01 }, seq);
            // A payload with only site and reader, and no sequence, is refused.
            Assert.False(NFCRecordUnserializer.UnserializeDralelinCommandAction(
                "cdviatriumcredential://command?action=0A0B0C0D11223344", ref site, ref reader, ref seq));
        }

        [Fact]
        public void AdvertisedNameGivesStatusSiteAndReaderAndRefusesAnEmptySite()
        {
            string lProduct = null; byte lStatus = 0; byte[] lSite = null, lReader = null;
            // "K1030A0B0C0DA0000001" splits into product "K1", status "03", site 0A0B0C0D and
            // reader A0000001.
            AdvertisementRecord lName = new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes("K1030A0B0C0DA0000001"));
            Assert.True(KxAdvertisementRecordUnserializer.Unserialize(lName, ref lProduct, ref lStatus, ref lSite, ref lReader));
            Assert.Equal("K1", lProduct);
            Assert.Equal(0x03, lStatus);
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, lSite);
            Assert.Equal(new byte[] { 0xA0, 0x00, 0x00, 0x01 }, lReader);

            AdvertisementRecord lNoSite = new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes("K10300000000A0000001"));
            Assert.False(KxAdvertisementRecordUnserializer.Unserialize(lNoSite, ref lProduct, ref lStatus, ref lSite, ref lReader));
        }

        [Fact]
        public void LabelsGiveSerialsSequenceAndTextsAndRefuseAnUnsetSerial()
        {
            ReaderCharacteristicData lData = new ReaderCharacteristicData();
            // The label starts at offset 8 and stops at the 0 byte.
            byte[] lDoor = { 0xA0, 0, 0, 1, 0x0A, 0x0B, 0x0C, 0x0D, (byte)'D', (byte)'o', (byte)'o', (byte)'r', 0 };
            Assert.True(CharacteristicRecordUnserialiser.UnserializeDoor(lDoor, ref lData));
            Assert.Equal("Door", lData.DoorLabel);

            // The bytes 0, 0, 0, 7 read as sequence 7, most significant byte first, and each label
            // is a length byte followed by its characters: 4 then "Site", 1 then "P".
            byte[] lSite = { 0x11, 0x22, 0x33, 0x44, 0x00, 0x04, 0x02, 0x01, 0, 0, 0, 7, 4, (byte)'S', (byte)'i', (byte)'t', (byte)'e', 1, (byte)'P' };
            Assert.True(CharacteristicRecordUnserialiser.UnserializeSite(lSite, ref lData));
            Assert.Equal(EntityTypeEnum.Door, lData.GetEntityType);
            Assert.Equal(7, lData.GetSequenceNumber);
            Assert.False(lData.IsDoorSideA);
            Assert.Equal("Site", lData.SiteLabel);
            Assert.Equal("P", lData.PartitionLabel);

            // A serial of FF FF FF FF is refused.
            byte[] lUnset = { 0xFF, 0xFF, 0xFF, 0xFF, 0, 4, 2, 0, 0, 0, 0, 7 };
            Assert.False(CharacteristicRecordUnserialiser.UnserializeSite(lUnset, ref lData));
        }
    }
}
