// Stands in for the phone's NFC (Plugin.NFC): an adapter fed by CrossNFC.Present.
using System;

namespace Plugin.NFC
{
    /// <summary>
    /// IsAvailable and IsEnabled are fixed at true here, while Plugin.NFC reports whether the phone
    /// has an NFC adapter and whether it is switched on.
    /// </summary>
    internal class NFCImplementation : INFC
    {
        private readonly object mLock = new object();
        private bool mIsListening;
        private NfcConfiguration mConfiguration;

        public bool IsAvailable
        {
            get { return true; }
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        public event NdefMessageReceivedEventHandler OnMessageReceived;

        public void SetConfiguration(NfcConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public void StartListening()
        {
            lock (mLock)
            {
                mIsListening = true;
            }
        }

        public void StopListening()
        {
            lock (mLock)
            {
                mIsListening = false;
            }
        }

        internal bool Present(string aText)
        {
            lock (mLock)
            {
                if (!mIsListening)
                {
                    return false;
                }
            }

            var lRecord = new NFCNdefRecord();
            if (!string.IsNullOrEmpty(aText) && aText.Contains("://") && Uri.TryCreate(aText, UriKind.Absolute, out _))
            {
                lRecord.TypeFormat = NFCNdefTypeFormat.Uri;
                lRecord.Uri = aText;
            }
            else
            {
                lRecord.TypeFormat = NFCNdefTypeFormat.WellKnown;
                lRecord.Message = aText;
            }

            // Raised on the caller's thread, as the phone raises it on its UI thread.
            OnMessageReceived?.Invoke(new TagInfo(new[] { lRecord }));
            return true;
        }
    }
}
