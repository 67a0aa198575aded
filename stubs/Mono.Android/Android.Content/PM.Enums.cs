// Stands in for Android.Content.PM (Mono.Android): the enums MainActivity names.
using System;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum LaunchMode
    {
        SingleTask = 2
    }
}
