using System;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;

using Acr.UserDialogs;

using Dralelin.BackgroundService.Android;

using Bluetooth.Dralelin.Resources;

using Plugin.Fingerprint;
using Plugin.NFC;

using Rg.Plugins.Popup;

using Xamarin.Essentials;
using Xamarin.Forms;

using Java.Util;

namespace Bluetooth.Dralelin.Droid
{
    // SingleTask sends links that arrive while the app runs to OnNewIntent instead of a new
    // instance. The listed config changes keep rotation from re-running OnCreate.
    [Activity(Label = "Dralelin BT", Icon = "@mipmap/icon", Theme = "@style/MainTheme.Splash", MainLauncher = true, NoHistory = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { Intent.ActionView },
        DataScheme = "https",
        DataHost = "ralsano.ca",
        DataPathPrefix = "/dralelin.credential",
        AutoVerify = true,
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [IntentFilter(new[] { Intent.ActionView },
        DataScheme = "http",
        DataHost = "ralsano.ca",
        DataPathPrefix = "/dralelin.credential",
        AutoVerify = true,
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [IntentFilter(new[] { Android.Nfc.NfcAdapter.ActionNdefDiscovered },
        Categories = new[] { Android.Content.Intent.CategoryDefault },
        DataMimeType = "text/plain")]
    [IntentFilter(new[] { Android.Nfc.NfcAdapter.ActionTagDiscovered })]
    [IntentFilter(new[] { Intent.ActionView },
                DataScheme = "cdviatriumcredential",
                DataHost = "command",
                Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [IntentFilter(new[] { Android.Nfc.NfcAdapter.ActionNdefDiscovered },
                Categories = new[] { Android.Content.Intent.CategoryDefault },
                DataScheme = "cdviatriumcredential")]
    [IntentFilter(new[] { Android.Nfc.NfcAdapter.ActionTagDiscovered })]

    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Replaces the splash theme before base.OnCreate inflates any views, or the splash
            // theme would stay.
            SetTheme(Resource.Style.MainTheme);

            // The fingerprint plugin calls this whenever it needs the current activity.
            CrossFingerprint.SetCurrentActivityResolver(() => this);

            // These must be set before base.OnCreate, which reads them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            // Mute the notification volume
            AudioManager audioManager = (AudioManager)(GetSystemService(Context.AudioService));
            // This changes the device-wide notification stream, not just this app's. OnDestroy
            // undoes it with Unmute.
            if (audioManager != null)
                audioManager.AdjustStreamVolume(Stream.Notification, Adjust.Mute, 0);

            Popup.Init(this);
            CrossNFC.Init(this);
            global::Dralelin.BackgroundService.Android.BackgroundTask.Init(this);

            // Essentials and Forms must be initialised before the App is constructed, because App
            // builds Forms pages.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Set preferred language for the ressource
            SetLanguage();

            UserDialogs.Init(this);

            // SetLanguage runs before this, so resources read in the App constructor already use
            // the chosen culture.
            var appInstance = new App();

            // Process the intent on initial login (if the App is not already running)
            ProcessIntent(appInstance);

            // The launch link is handled before loading. Links that arrive later come through
            // OnNewIntent.
            LoadApplication(appInstance);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnumAttribute] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        // Handles only the custom command scheme of the launching intent. The scheme is compared
        // case-insensitively. Empty URLs are ignored.
        private void ProcessIntent(App aApp)
        {
            if (Intent != null && Intent.Action == Intent.ActionView && Intent.Scheme != null && Intent.Scheme.ToLower().Equals("cdviatriumcredential") && Intent.Data != null)
            {
                // This scheme manage direct command for BtDralelin.
                string vCommandUrl = Intent.Data.ToString();

                if(!string.IsNullOrEmpty(vCommandUrl))
                {
                    aApp.ParseUrlSchemeAndNavigate(vCommandUrl);
                }
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Called when the app comes into the foreground
            // Start doing the app-specific operations.
            Console.WriteLine("OnResume called, App is active.");

            // Start listening for NFC tag when activity resume.
            if (CrossNFC.IsSupported && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
                // Listening only while resumed keeps tag dispatch tied to the visible activity.
                // OnPause checks the same conditions before stopping.
                CrossNFC.Current.StartListening();
            }
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            // Called after the app has been stopped and is being restarted.
            // Update the app. The app is now in the foreground.
            Console.WriteLine("OnRestart called, App is active.");
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Called when the app goes out of the foreground.
            // Stop doing app-specific operations. The app is now inactive.
            Console.WriteLine("OnPause called, App is inactive.");

            // Stop listening for NFC tag when activity is pause.
            if (CrossNFC.IsSupported && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
                CrossNFC.Current.StopListening();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Called when the app is no longer visible to the user.
            // Stop doing app-specific operations. The app is now inactive.
            Console.WriteLine("OnStop called, App is inactive.");
        }

        protected override void OnDestroy()
        {
            // Called before the activity is destroyed by the system.
            Console.WriteLine("OnDestroy called.");
            // Unmute the notification volume
            AudioManager audioManager = (AudioManager)(GetSystemService(Context.AudioService));
            if (audioManager != null)
                audioManager.AdjustStreamVolume(Stream.Notification, Adjust.Unmute, 0);

            base.OnDestroy();
        }


        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Every new intent goes to the NFC plugin first, whether or not it is a command link.
            CrossNFC.OnNewIntent(intent);

            // The App is already loaded here, so the running instance is taken from
            // Application.Current.
            if (intent.Action == Intent.ActionView && intent.Scheme != null && intent.Scheme.ToLower().Equals("cdviatriumcredential") && intent.Data != null)
            {
                // This scheme manage direct command for BtDralelin.
                string vCommandUrl = intent.Data.ToString();

                if (!string.IsNullOrEmpty(vCommandUrl))
                {
                    ((App)Xamarin.Forms.Application.Current).ParseUrlSchemeAndNavigate(vCommandUrl);
                }
            }
        }

        // "fr_CA" becomes "fr-CA". If that culture cannot be built, for example "zh-CN-#Hans", the
        // two-letter code "zh" is used instead.
        public CultureInfo GetPreferredLanguage()
        {
            // Get the user preferred Language
            Locale androidPreferredLanguage = Locale.Default;
            string languageString = "en";
            //Take the Android native language
            string acceptLanguage = androidPreferredLanguage.ToString().Replace("_", "-");
            // define a fallback language
            languageString = acceptLanguage.Substring(0, 2);
            try
            {
                return new CultureInfo(acceptLanguage);
            }
            catch
            {
                // If not available get the language without the country code
                return new CultureInfo(languageString);
            }
        }

        //Set the new Culture to the current thread
        public void SetLanguage()
        {
            var cultureInfo = GetPreferredLanguage();
            // Only the current thread gets this culture. Other threads keep their own.
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

            // Resource lookups use this culture explicitly, whatever the calling thread's culture
            // is.
            AppResources.Culture = cultureInfo;
        }
    }

}
