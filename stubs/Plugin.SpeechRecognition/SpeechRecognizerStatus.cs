// Stands in for the phone's microphone (Plugin.SpeechRecognition): the answer to a permission request.
namespace Plugin.SpeechRecognition.Abstractions
{
    public enum SpeechRecognizerStatus
    {
        Available,
        NotSupported,
        PermissionDenied,
        Disabled
    }
}
