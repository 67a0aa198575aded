// Stands in for Xamarin.Essentials.Platform (Android): the activity hooks MainActivity calls.
// Nothing here waits for the activity or for permission answers, so both do nothing.
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity aActivity, Bundle aBundle)
        {
        }

        public static void OnRequestPermissionsResult(int aRequestCode, string[] aPermissions, Permission[] aGrantResults)
        {
        }
    }
}
