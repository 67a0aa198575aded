// Stands in for the phone's microphone (Plugin.SpeechRecognition): entry point, and the hook through which
// the host's console or a test says what the microphone hears.
using Plugin.SpeechRecognition.Abstractions;

namespace Plugin.SpeechRecognition
{
    public static class CrossSpeechRecognition
    {
        private static readonly SpeechRecognizerImpl mCurrent = new SpeechRecognizerImpl();

        public static ISpeechRecognizer Current
        {
            get { return mCurrent; }
        }

        // Host/test hook: the microphone hears aText. Delivered (true) only while listening.
        public static bool Hear(string aText)
        {
            return mCurrent.Hear(aText);
        }
    }
}
