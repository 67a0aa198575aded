// Stands in for Android.Nfc.NfcAdapter (Mono.Android): the intent actions MainActivity filters.
namespace Android.Nfc
{
    public class NfcAdapter
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
    }
}
