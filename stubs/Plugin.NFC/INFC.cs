// Stands in for the phone's NFC (Plugin.NFC): the NFC adapter.
namespace Plugin.NFC
{
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    public interface INFC
    {
        bool IsAvailable { get; }

        bool IsEnabled { get; }

        // Raised with each tag read while listening.
        event NdefMessageReceivedEventHandler OnMessageReceived;

        void SetConfiguration(NfcConfiguration configuration);

        void StartListening();

        void StopListening();
    }
}
