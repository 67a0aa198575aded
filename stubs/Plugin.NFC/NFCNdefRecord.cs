// Stands in for the phone's NFC (Plugin.NFC): an NDEF record of a tag.
namespace Plugin.NFC
{
    public enum NFCNdefTypeFormat
    {
        WellKnown = 0x01,
        Uri = 0x03
    }

    public class NFCNdefRecord
    {
        public NFCNdefTypeFormat TypeFormat { get; set; }

        // The URI of a URI record.
        public string Uri { get; set; }

        // The text of a text record.
        public string Message { get; set; }
    }
}
