// Stands in for Xamarin.Essentials.SecureStorage. The phone encrypts these values with a key of
// its key store; this machine has none, so they are kept as they are, in their own file in the
// app data folder (see SettingsFile). The tasks are complete on return, as callers block on them.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly SettingsFile mFile = new SettingsFile("xamarin.essentials.securestorage.xml");

        public static Task<string> GetAsync(string aKey)
        {
            return Task.FromResult(mFile.GetString(aKey, null));
        }

        public static Task SetAsync(string aKey, string aValue)
        {
            mFile.SetString(aKey, aValue);
            return Task.CompletedTask;
        }

        public static bool Remove(string aKey)
        {
            return mFile.Remove(aKey);
        }
    }
}
