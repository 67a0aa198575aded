// Stands in for the phone's NFC (Plugin.NFC): entry point, and the hook through which the host's console or a
// test presents a tag to the phone.
namespace Plugin.NFC
{
    public static class CrossNFC
    {
        private static readonly NFCImplementation mCurrent = new NFCImplementation();

        public static bool IsSupported
        {
            get { return true; }
        }

        public static INFC Current
        {
            get { return mCurrent; }
        }

        // The activity is not needed here: tags come from Present.
        public static void Init(object aActivity)
        {
        }

        // The intents reaching the activity here carry no tag: tags come from Present.
        public static void OnNewIntent(object aIntent)
        {
        }

        // Host/test hook: a tag holding one NDEF record is brought to the phone. The record is a URI when aText
        // looks like one, otherwise a text record. Delivered (true) only while listening.
        public static bool Present(string aText)
        {
            return mCurrent.Present(aText);
        }
    }
}
