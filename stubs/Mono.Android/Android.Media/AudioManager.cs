// Stands in for Android.Media.AudioManager (Mono.Android). This machine has no phone sound
// streams, so a volume change does nothing.
using System;

namespace Android.Media
{
    public class AudioManager
    {
        internal AudioManager()
        {
        }

        public void AdjustStreamVolume(Stream aStreamType, Adjust aDirection, VolumeNotificationFlags aFlags)
        {
        }
    }

    public enum Stream
    {
        Notification = 5
    }

    public enum Adjust
    {
        Mute = -100,
        Unmute = 100
    }

    // The app passes no flag (0).
    [Flags]
    public enum VolumeNotificationFlags
    {
    }
}
