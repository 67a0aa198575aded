// Stands in for the phone's microphone (Plugin.SpeechRecognition): a recognizer fed by CrossSpeechRecognition.Hear.
using System;
using System.Threading.Tasks;
using Plugin.SpeechRecognition.Abstractions;

namespace Plugin.SpeechRecognition
{
    internal class SpeechRecognizerImpl : ISpeechRecognizer
    {
        private readonly object mLock = new object();
        private bool mIsListening;

        public bool IsSupported
        {
            get { return true; }
        }

        public bool IsListening
        {
            get { lock (mLock) { return mIsListening; } }
        }

        public event EventHandler<string> SpeechRecognized;

        public event EventHandler<bool> ListeningStatusChanged;

        /// <summary>
        /// This gives Available at once, without asking, while the library asks the user for speech
        /// permission and can answer otherwise.
        /// </summary>
        public Task<SpeechRecognizerStatus> RequestPermission()
        {
            return Task.FromResult(SpeechRecognizerStatus.Available);
        }

        public void StartListening()
        {
            SetListening(true);
        }

        public void StopListening()
        {
            SetListening(false);
        }

        internal bool Hear(string aText)
        {
            if (IsListening == false)
            {
                return false;
            }
            SpeechRecognized?.Invoke(this, aText);
            return true;
        }

        private void SetListening(bool aIsListening)
        {
            lock (mLock)
            {
                if (mIsListening == aIsListening)
                {
                    return;
                }
                mIsListening = aIsListening;
            }
            ListeningStatusChanged?.Invoke(this, aIsListening);
        }
    }
}
