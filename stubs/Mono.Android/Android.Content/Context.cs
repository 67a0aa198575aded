// Stands in for Android.Content.Context (Mono.Android): the phone's context. Here the system
// services and the activities it would open are objects and lines in this process.
using System;

namespace Android.Content
{
    public abstract class Context
    {
        public const string AudioService = "audio";

        public virtual object GetSystemService(string aName)
        {
            if (aName == AudioService)
                return new Android.Media.AudioManager();
            return null;
        }

        // No other app runs here: the line says what the phone would open.
        public virtual void StartActivity(Intent aIntent)
        {
            Console.WriteLine("StartActivity: the phone opens {0}", aIntent);
        }
    }
}
