/*
 * Adds the voice and biometric unlocking triggers to DralelinBle, along with the permission
 * requests they rely on. A repeating one-second timer asks AvailableForOpeningDoor for a
 * voice-trigger door and turns the speech recognizer on or off from the answer.
 * OnSpeechEnabledHandler is raised on the main thread only when the enabled state changes, or on a
 * restart. Recognized text and listening changes from the recognizer are passed on to pages on the
 * main thread. The timer and the recognizer subscriptions are created from the constructor and
 * removed in Dispose, and listening stays off until GetSpeechPermissionAsync has marked speech as
 * available.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Plugin.SpeechRecognition;
using Plugin.SpeechRecognition.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Bluetooth.Dralelin
{
    //*********************************************************
    // DralelinBle: unlocking triggers (voice, biometric) and permissions
    //*********************************************************
    public partial class DralelinBle : IDisposable
    {
        #region Fields

        // Checks every second whether a door with the voice trigger is in reach, and listens only then.
        private System.Timers.Timer mSpeechRecognitionTimer;
        /// <summary>
        /// False until GetSpeechPermissionAsync finds both the permission granted and the
        /// recognizer available; it is reset to false when that check throws.
        /// </summary>
        private bool mSpeechIsAvailable;
        /// <summary>
        /// The last state raised through OnSpeechEnabledHandler, kept so UpdateSpeechRecognition
        /// raises the event only when the state changes.
        /// </summary>
        private bool mSpeechEnabled;

        #endregion

        #region Properties

        /// <summary>
        /// Heard text containing one of these opens the door available for the voice trigger.
        /// </summary>
        public List<string> DoorCommandList { get; } = new List<string>
        {
            "open door",
            "Open door",
            "ouvrir la porte",
            "Ouvrir la porte"
        };

        #endregion

        #region Permissions

        //*********************************************************
        // GetLocationPermissionAsync
        //*********************************************************
        public async Task GetLocationPermissionAsync()
        {
            try
            {
                var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                // The result is only logged; nothing here depends on it.
                mlogger.Info("Location permission: {0}", status);
            }
            catch (Exception ex)
            {
                TimeStampDebug("GetLocationPermissionAsync exception: " + ex.Message);
            }
        }

        //*********************************************************
        // GetSpeechPermissionAsync
        //*********************************************************
        public async Task GetSpeechPermissionAsync()
        {
            try
            {
                var status = await Permissions.RequestAsync<Permissions.Speech>();
                // Both the platform speech permission and the recognizer's own permission are
                // asked for, and speech counts as available only when the first is Granted and the
                // second is Available.
                var recognizerStatus = await CrossSpeechRecognition.Current.RequestPermission();
                mSpeechIsAvailable = status == PermissionStatus.Granted && recognizerStatus == SpeechRecognizerStatus.Available;
                mlogger.Info("Speech permission: {0}::Recognizer: {1}", status, recognizerStatus);
            }
            catch (Exception ex)
            {
                mSpeechIsAvailable = false;
                TimeStampDebug("GetSpeechPermissionAsync exception: " + ex.Message);
            }
        }

        #endregion

        #region Biometric

        //*********************************************************
        // UpdateBiometricAuthenticationType
        //*********************************************************
        public async Task UpdateBiometricAuthenticationType()
        {
            try
            {
                // When biometrics are unavailable, or either call throws, the type falls back to
                // None, so the property always holds a usable value.
                if (await CrossFingerprint.Current.IsAvailableAsync())
                {
                    BiometricAuthenticationType = await CrossFingerprint.Current.GetAuthenticationTypeAsync();
                }
                else
                {
                    BiometricAuthenticationType = AuthenticationType.None;
                }
            }
            catch (Exception ex)
            {
                BiometricAuthenticationType = AuthenticationType.None;
                TimeStampDebug("UpdateBiometricAuthenticationType exception: " + ex.Message);
            }
        }

        #endregion

        #region Speech

        //*********************************************************
        // InitSpeechRecognition
        //*********************************************************
        private void InitSpeechRecognition()
        {
            // Repeats every 1000 ms once started; it does not tick until
            // StartSpeechRecognitionTimer is called.
            mSpeechRecognitionTimer = new System.Timers.Timer(1000) { AutoReset = true };
            mSpeechRecognitionTimer.Elapsed += OnSpeechRecognitionTimerElapsed;

            // Handlers on the shared recognizer; DisposeSpeechRecognition removes them.
            CrossSpeechRecognition.Current.SpeechRecognized += OnSpeechRecognized;
            CrossSpeechRecognition.Current.ListeningStatusChanged += OnSpeechListeningStatusChanged;
        }

        //*********************************************************
        // DisposeSpeechRecognition
        //*********************************************************
        private void DisposeSpeechRecognition()
        {
            CrossSpeechRecognition.Current.SpeechRecognized -= OnSpeechRecognized;
            CrossSpeechRecognition.Current.ListeningStatusChanged -= OnSpeechListeningStatusChanged;

            mSpeechRecognitionTimer.Elapsed -= OnSpeechRecognitionTimerElapsed;
            mSpeechRecognitionTimer.Dispose();
        }

        //*********************************************************
        // StartSpeechRecognitionTimer
        //*********************************************************
        public void StartSpeechRecognitionTimer()
        {
            mSpeechRecognitionTimer.Start();
        }

        //*********************************************************
        // StopSpeechRecognitionTimer
        //*********************************************************
        public void StopSpeechRecognitionTimer()
        {
            mSpeechRecognitionTimer.Stop();
            // Stopping the timer alone would leave the recognizer as it was, so this call forces
            // the disabled path, which stops listening and raises false if the state was enabled.
            UpdateSpeechRecognition(false);
        }

        //*********************************************************
        // RestartSpeechRecognitionTimer
        //*********************************************************
        public void RestartSpeechRecognitionTimer()
        {
            // only a running timer is restarted; the next tick starts a new listening session, so
            // old texts are dropped
            if (mSpeechRecognitionTimer.Enabled)
            {
                mSpeechRecognitionTimer.Stop();
                if (CrossSpeechRecognition.Current.IsListening)
                {
                    CrossSpeechRecognition.Current.StopListening();
                }
                mSpeechRecognitionTimer.Start();

                // a page that subscribed since the last change (MainPage on appearing) gets the
                // current state; the tick raises it only when it changes
                bool enabled = mSpeechEnabled;
                // The state is copied into a local, so the main-thread callback raises the value
                // current at this call.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSpeechEnabledHandler?.Invoke(enabled);
                });
            }
        }

        //*********************************************************
        // OnSpeechRecognitionTimerElapsed
        //*********************************************************
        private void OnSpeechRecognitionTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // On each tick, speech is wanted exactly when some visible, advertising voice-trigger
            // door has enough signal.
            UpdateSpeechRecognition(AvailableForOpeningDoor(DoorUnlockingTriggerType.Voice) != null);
        }

        //*********************************************************
        // UpdateSpeechRecognition
        //*********************************************************
        private void UpdateSpeechRecognition(bool aEnabled)
        {
            try
            {
                // Every condition must hold. For example, a voice door in reach while InBackground
                // is true gives false, so listening stops.
                bool enabled = aEnabled && mSpeechIsAvailable && !InBackground && CrossSpeechRecognition.Current.IsSupported;
                if (enabled != mSpeechEnabled)
                {
                    mSpeechEnabled = enabled;
                    // Timer ticks run off the main thread, so page handlers are invoked through
                    // BeginInvokeOnMainThread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        OnSpeechEnabledHandler?.Invoke(enabled);
                    });
                }

                // Listening is started or stopped only when it differs from the wanted state, so
                // repeated ticks with the same result leave the session running.
                if (enabled && !CrossSpeechRecognition.Current.IsListening)
                {
                    CrossSpeechRecognition.Current.StartListening();
                }
                else if (!enabled && CrossSpeechRecognition.Current.IsListening)
                {
                    CrossSpeechRecognition.Current.StopListening();
                }
            }
            catch (Exception ex)
            {
                TimeStampDebug("UpdateSpeechRecognition exception: " + ex.Message);
            }
        }

        //*********************************************************
        // OnSpeechRecognized
        //*********************************************************
        private void OnSpeechRecognized(object sender, string aText)
        {
            // Passes the recognizer's text to pages on the main thread, unfiltered.
            Device.BeginInvokeOnMainThread(() =>
            {
                OnSpeechTextHandler?.Invoke(aText);
            });
        }

        //*********************************************************
        // OnSpeechListeningStatusChanged
        //*********************************************************
        private void OnSpeechListeningStatusChanged(object sender, bool aIsListening)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                OnSpeechIsListeningHandler?.Invoke(aIsListening);
            });
        }

        //*********************************************************
        // OpenDoorOnVoiceCommand
        //*********************************************************
        public async Task OpenDoorOnVoiceCommand()
        {
            // The door is looked up again when the command arrives, so a door that went out of
            // reach since the last tick is not opened.
            var door = AvailableForOpeningDoor(DoorUnlockingTriggerType.Voice);
            if (door != null)
            {
                await OpenDoor(door);
            }
        }

        #endregion
    }
}
