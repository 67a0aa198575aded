// Stands in for the phone's NFC (Plugin.NFC): the texts the phone's NFC sheet shows.
namespace Plugin.NFC
{
    public class NfcConfiguration
    {
        public UserDefinedMessages Messages { get; set; }
    }

    public class UserDefinedMessages
    {
        public string NFCDialogAlertMessage { get; set; }
    }
}
