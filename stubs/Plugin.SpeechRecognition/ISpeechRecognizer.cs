// Stands in for the phone's microphone (Plugin.SpeechRecognition): the speech recognizer.
using System;
using System.Threading.Tasks;

namespace Plugin.SpeechRecognition.Abstractions
{
    public interface ISpeechRecognizer
    {
        bool IsSupported { get; }

        bool IsListening { get; }

        // Raised with the text heard, while listening.
        event EventHandler<string> SpeechRecognized;

        // Raised with the new listening status when it changes.
        event EventHandler<bool> ListeningStatusChanged;

        Task<SpeechRecognizerStatus> RequestPermission();

        // Listens (continuously) until StopListening.
        void StartListening();

        void StopListening();
    }
}
