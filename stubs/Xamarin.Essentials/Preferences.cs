// Stands in for Xamarin.Essentials.Preferences: the app's settings, kept in a file in the app
// data folder (see SettingsFile).
namespace Xamarin.Essentials
{
    /// <summary>
    /// Only string and bool values exist here, while Xamarin.Essentials also stores int, long,
    /// double, float and DateTime values.
    /// </summary>
    public static class Preferences
    {
        private static readonly SettingsFile mFile = new SettingsFile("xamarin.essentials.xml");

        public static bool ContainsKey(string aKey)
        {
            return mFile.ContainsKey(aKey);
        }

        public static string Get(string aKey, string aDefaultValue)
        {
            return mFile.GetString(aKey, aDefaultValue);
        }

        public static bool Get(string aKey, bool aDefaultValue)
        {
            return mFile.GetBoolean(aKey, aDefaultValue);
        }

        public static void Set(string aKey, string aValue)
        {
            mFile.SetString(aKey, aValue);
        }

        public static void Set(string aKey, bool aValue)
        {
            mFile.SetBoolean(aKey, aValue);
        }

        public static void Remove(string aKey)
        {
            mFile.Remove(aKey);
        }
    }
}
