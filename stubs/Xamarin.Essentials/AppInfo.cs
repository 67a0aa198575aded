// Stands in for Xamarin.Essentials.AppInfo: the app's version as the phone reads it from
// BluetoothDralelin.Droid/Properties/AndroidManifest.xml (versionName "1.0", versionCode "1").
using System;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string VersionString
        {
            get { return "1.0"; }
        }

        public static Version Version
        {
            get { return new Version(VersionString); }
        }

        public static string BuildString
        {
            get { return "1"; }
        }
    }
}
