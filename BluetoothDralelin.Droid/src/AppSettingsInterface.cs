/*
 * Opens Android system settings screens on behalf of shared Forms code, which reaches this class
 * through the dependency registration above. Both methods build an intent, start it from the
 * application context, and write any failure to the console instead of throwing.
 */
using System;
using Bluetooth.Dralelin.Helpers;
[assembly: Xamarin.Forms.Dependency(typeof(Bluetooth.Dralelin.Droid.AppSettingsInterface))]
namespace Bluetooth.Dralelin.Droid
{
    public class AppSettingsInterface : IAppSettingsHelper
    {
        //Open app setting activity
        public void OpenAppSettings()
        {
            try
            {
                Android.Content.Intent intent = new Android.Content.Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
                // Starting an activity from the application context rather than an activity
                // requires NewTask.
                intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                string packageName = "com.ralsano.bluetooth_dralelin";
                // Produces a "package:" URI, which the app-details settings screen uses to pick
                // the app shown.
                Android.Net.Uri uri = Android.Net.Uri.FromParts("package", packageName, null);
                intent.SetData(uri);
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Console.WriteLine("OpenAppSettings: {0}", ex.Message);
            }
        }

        //Open location setting activity
        public void OpenLocationSettings()
        {
            try
            {
                Android.Content.Intent intent = 
                    new Android.Content.Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Console.WriteLine("OpenLocationSettings: {0}", ex.Message);
            }
        }
    }
}
