using System.Text;
using Bluetooth.Dralelin;
using Xunit;

namespace BluetoothDralelin.Tests
{
    public class DecoderTests
    {
        [Fact]
        public void HexRoundTripsAndAnEmptyTextGivesNoBytes()
        {
            Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, StringHelper.HexToBytes("01abFF"));
            Assert.Equal("01 AB FF", StringHelper.BytesToHex(new byte[] { 0x01, 0xAB, 0xFF }));
            Assert.Null(StringHelper.HexToBytes(""));
        }

        [Fact]
        public void NfcInitCommandGivesSiteKeyAndTokenAndRefusesAZeroSite()
        {
            byte[] site = null, key = null; string token = null;
            string init = "cdviatriumcredential://command?init=0A0B0C0D" + "00112233445566778899AABBCCDDEEFF" + "746F6B656E303031";
            Assert.True(NFCRecordUnserializer.UnserializeDralelinCommandInit(init, ref site, ref key, ref token));
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, site);
            Assert.Equal(0xFF, key[15]);
            Assert.Equal("746F6B656E303031", token);

            string zeroSite = "cdviatriumcredential://command?init=00000000" + "00112233445566778899AABBCCDDEEFF" + "746F6B656E303031";
            Assert.False(NFCRecordUnserializer.UnserializeDralelinCommandInit(zeroSite, ref site, ref key, ref token));
        }

        [Fact]
        public void NfcActionCommandSwapsTheSequenceNumberAndRefusesAShortPayload()
        {
            byte[] site = null, reader = null, seq = null;
            Assert.True(NFCRecordUnserializer.UnserializeDralelinCommandAction(
                "cdviatriumcredential://command?action=0A0B0C0D1122334401000000", ref site, ref reader, ref seq));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, reader);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x01 }, seq);
            Assert.False(NFCRecordUnserializer.UnserializeDralelinCommandAction(
                "cdviatriumcredential://command?action=0A0B0C0D11223344", ref site, ref reader, ref seq));
        }
    }
}
