/*
 * Holds the main page's state apart from the site list as bindable properties: the Bluetooth,
 * location, NFC, scan, registration-code, microphone and speech flags and texts, and the height
 * given to the site list. Each setter stores its value in a private field and then raises a change
 * notification through the base class. NoDevicesDetected and MicrophoneImage have no field of
 * their own. They are computed from the fields behind DevicesDetected and MicrophoneIsOnline, so
 * those two setters raise the computed properties as well. RefreshView raises every bound property
 * in one pass, so a view can re-read the whole state at once.
 */
using System;

namespace Bluetooth.Dralelin.ViewModels
{
    /// <summary>
    /// Main page view model: what the main page shows besides the site list.
    /// </summary>
    public class MainPageViewModel : BaseItemNotifyPropertyChangedViewModel
    {
        #region Private fields

        /// <summary>
        /// Read by both DevicesDetected and NoDevicesDetected, which always hold opposite values.
        /// </summary>
        bool mDevicesDetected;

        bool mBluetoothUnavailable;

        bool mLocationDisabled;

        bool mPendingRegistrationCodeIsVisible;

        /// <summary>
        /// Stored as given, with no range check, so zero or a negative height reaches the view
        /// unchanged.
        /// </summary>
        double mSiteListViewHeight;

        bool mScanContentIsVisible;

        bool mNFCNotAvailableLabelIsVisible;

        bool mNFCShowHelpIsVisible;

        bool mNoNFCShowHelpIsVisible;

        bool mScanningLabelIsVisible;

        bool mScanButtonIsVisible;

        string mNFCNotAvailableText;

        /// <summary>
        /// Starts true, so the NFC-not-available image shows until something sets it false; every
        /// other flag here starts false and each string starts null.
        /// </summary>
        bool mNFCNotAvailableImageIsVisible = true;

        bool mMicrophoneIsOnline;

        bool mMicrophoneIsVisible;

        string mSpeechText;

        bool mSpeechTextIsVisible;

        #endregion

        #region Events

        /// <summary>
        /// Raised when the page is asked to refresh.
        /// </summary>
        public event EventHandler OnRefreshHandler;

        #endregion

        #region Public properties

        public bool DevicesDetected
        {
            get { return mDevicesDetected; }
            set
            {
                // There is no equality check, so every assignment raises PropertyChanged, even one
                // that repeats the current value.
                mDevicesDetected = value;
                RaisePropertyChanged(Member.Of(() => DevicesDetected));
                // NoDevicesDetected has no setter and reads the same field, so it must be raised
                // here or a view bound to it keeps the old value; for example, setting true here
                // turns NoDevicesDetected from true to false.
                RaisePropertyChanged(Member.Of(() => NoDevicesDetected));
            }
        }

        public bool NoDevicesDetected
        {
            // Derived on each read, never stored, so it cannot drift out of step with
            // DevicesDetected.
            get { return !mDevicesDetected; }
        }

        public bool BluetoothUnavailable
        {
            get { return mBluetoothUnavailable; }
            set
            {
                mBluetoothUnavailable = value;
                RaisePropertyChanged(Member.Of(() => BluetoothUnavailable));
            }
        }

        public bool LocationDisabled
        {
            get { return mLocationDisabled; }
            set
            {
                mLocationDisabled = value;
                RaisePropertyChanged(Member.Of(() => LocationDisabled));
            }
        }

        public bool PendingRegistrationCodeIsVisible
        {
            get { return mPendingRegistrationCodeIsVisible; }
            set
            {
                mPendingRegistrationCodeIsVisible = value;
                RaisePropertyChanged(Member.Of(() => PendingRegistrationCodeIsVisible));
            }
        }

        /// <summary>
        /// Set from outside as a number of view units; this class does not compute it from the
        /// sites.
        /// </summary>
        public double SiteListViewHeight
        {
            get { return mSiteListViewHeight; }
            set
            {
                mSiteListViewHeight = value;
                RaisePropertyChanged(Member.Of(() => SiteListViewHeight));
            }
        }

        public bool ScanContentIsVisible
        {
            get { return mScanContentIsVisible; }
            set
            {
                mScanContentIsVisible = value;
                RaisePropertyChanged(Member.Of(() => ScanContentIsVisible));
            }
        }

        public bool NFCNotAvailableLabelIsVisible
        {
            get { return mNFCNotAvailableLabelIsVisible; }
            set
            {
                mNFCNotAvailableLabelIsVisible = value;
                RaisePropertyChanged(Member.Of(() => NFCNotAvailableLabelIsVisible));
            }
        }

        public bool NFCShowHelpIsVisible
        {
            get { return mNFCShowHelpIsVisible; }
            set
            {
                mNFCShowHelpIsVisible = value;
                RaisePropertyChanged(Member.Of(() => NFCShowHelpIsVisible));
            }
        }

        public bool NoNFCShowHelpIsVisible
        {
            get { return mNoNFCShowHelpIsVisible; }
            set
            {
                mNoNFCShowHelpIsVisible = value;
                RaisePropertyChanged(Member.Of(() => NoNFCShowHelpIsVisible));
            }
        }

        public bool ScanningLabelIsVisible
        {
            get { return mScanningLabelIsVisible; }
            set
            {
                mScanningLabelIsVisible = value;
                RaisePropertyChanged(Member.Of(() => ScanningLabelIsVisible));
            }
        }

        public bool ScanButtonIsVisible
        {
            get { return mScanButtonIsVisible; }
            set
            {
                mScanButtonIsVisible = value;
                RaisePropertyChanged(Member.Of(() => ScanButtonIsVisible));
            }
        }

        public string NFCNotAvailableText
        {
            get { return mNFCNotAvailableText; }
            set
            {
                mNFCNotAvailableText = value;
                RaisePropertyChanged(Member.Of(() => NFCNotAvailableText));
            }
        }

        public bool NFCNotAvailableImageIsVisible
        {
            get { return mNFCNotAvailableImageIsVisible; }
            set
            {
                mNFCNotAvailableImageIsVisible = value;
                RaisePropertyChanged(Member.Of(() => NFCNotAvailableImageIsVisible));
            }
        }

        /// <summary>
        /// Whether speech recognition is listening; not bound itself, it picks the microphone image.
        /// </summary>
        public bool MicrophoneIsOnline
        {
            get { return mMicrophoneIsOnline; }
            set
            {
                mMicrophoneIsOnline = value;
                // Only the derived MicrophoneImage is raised here; the image name changes with the
                // field, so raising it is what makes the view swap the picture.
                RaisePropertyChanged(Member.Of(() => MicrophoneImage));
            }
        }

        public bool MicrophoneIsVisible
        {
            get { return mMicrophoneIsVisible; }
            set
            {
                mMicrophoneIsVisible = value;
                // Showing the microphone is kept apart from its state, so a hidden microphone can
                // still be online or offline.
                RaisePropertyChanged(Member.Of(() => MicrophoneIsVisible));
            }
        }

        public string MicrophoneImage
        {
            get
            {
                // The image name is picked on each read: online gives voice.png and offline gives
                // voicebw.png, so the false default shows voicebw.png.
                if (mMicrophoneIsOnline)
                {
                    return "voice.png";
                }
                else
                {
                    return "voicebw.png";
                }
            }
        }

        public string SpeechText
        {
            get { return mSpeechText; }
            set
            {
                mSpeechText = value;
                RaisePropertyChanged(Member.Of(() => SpeechText));
            }
        }

        public bool SpeechTextIsVisible
        {
            get { return mSpeechTextIsVisible; }
            set
            {
                mSpeechTextIsVisible = value;
                RaisePropertyChanged(Member.Of(() => SpeechTextIsVisible));
            }
        }

        #endregion

        #region Public MainPageViewModel methods

        /// <summary>
        /// Refresh all bound properties.
        /// </summary>
        public void RefreshView()
        {
            // Raises every bound property whether or not it changed, so one call updates the view
            // after several fields were set. The list includes the derived NoDevicesDetected and
            // MicrophoneImage but not MicrophoneIsOnline, whose state reaches the view only
            // through MicrophoneImage. A property added to this class must be added here too, or
            // RefreshView will leave it stale.
            RaisePropertyChanged(Member.Of(() => DevicesDetected));
            RaisePropertyChanged(Member.Of(() => NoDevicesDetected));
            RaisePropertyChanged(Member.Of(() => BluetoothUnavailable));
            RaisePropertyChanged(Member.Of(() => LocationDisabled));
            RaisePropertyChanged(Member.Of(() => PendingRegistrationCodeIsVisible));
            RaisePropertyChanged(Member.Of(() => SiteListViewHeight));
            RaisePropertyChanged(Member.Of(() => ScanContentIsVisible));
            RaisePropertyChanged(Member.Of(() => NFCNotAvailableLabelIsVisible));
            RaisePropertyChanged(Member.Of(() => NFCShowHelpIsVisible));
            RaisePropertyChanged(Member.Of(() => NoNFCShowHelpIsVisible));
            RaisePropertyChanged(Member.Of(() => ScanningLabelIsVisible));
            RaisePropertyChanged(Member.Of(() => ScanButtonIsVisible));
            RaisePropertyChanged(Member.Of(() => NFCNotAvailableText));
            RaisePropertyChanged(Member.Of(() => NFCNotAvailableImageIsVisible));
            RaisePropertyChanged(Member.Of(() => MicrophoneIsVisible));
            RaisePropertyChanged(Member.Of(() => MicrophoneImage));
            RaisePropertyChanged(Member.Of(() => SpeechText));
            RaisePropertyChanged(Member.Of(() => SpeechTextIsVisible));
        }

        #endregion
    }
}
