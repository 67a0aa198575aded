// Stands in for Android.Provider.Settings (Mono.Android): the settings screens the app opens.
namespace Android.Provider
{
    public class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}
