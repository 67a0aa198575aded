using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.Views;
using System.Text;
using Dralelin.BackgroundService;
using Xamarin.Essentials;
using Bluetooth.Dralelin.Resources;
using System.Threading;

namespace Bluetooth.Dralelin
{
	public partial class App : Application
	{
        private static SiteDatabase mDatabase;

		/// <summary>
		/// Ensures the one-time key cleanup in OnStart runs once per App instance.
		/// </summary>
		private bool mInitialized = false;

        public static SiteRegistrationCode SiteRegistrationCode { get; set; }

        public static bool DoShowAddUserRegistrationPage { get; set; }

        /// <summary>
        /// True when no site is registered or pending registration.
        /// </summary>
        public static bool BypassAuthentication { get; set; }

        private void InitMainPage()
        {
            if (MainPage == null)
            {
                // Only Android gets explicit bar colors. iOS keeps the defaults.
                if (Device.RuntimePlatform == Device.Android)
                {
                    MainPage = new NavigationPage(new MainPage())
                    {
                        BarBackgroundColor = Color.WhiteSmoke,
                        BarTextColor = Color.Black
                    };
                }
                else
                {
                    MainPage = new NavigationPage(new MainPage()); 
                }
            }
        }

        /// <summary>
        /// The culture is set before any page is built so resources load localized. The database is
        /// created before BypassAuthentication and the main page read it.
        /// </summary>
        public App()
        {
            InitializeComponent();
            
            // set culture for multilingual
            SetCulture();

            Device.SetFlags(new[] { "RadioButton_Experimental", "DragAndDrop_Experimental", "Shapes_Experimental" });

            // database
            InitializeDatabase();

            // init ble + NFC
            DralelinBle.LoadDralelinBle();
            DralelinNFC.LoadDralelinNFC();

            // init bypass authentication depending database content
            BypassAuthentication = !Database.IsAtLeastOneSiteRegisteredOrIsPendingRegistration();

            // init main page
            InitMainPage();

            // reset key for fingerprint/face or pin
            Preferences.Remove("Authentification");
        }

        /// <summary>
        /// Permissions are requested before the first scan. The scan timeout is in milliseconds, so
        /// 30000 is 30 s.
        /// </summary>
        protected override async void OnStart()
        {
            // request location
            if (Device.RuntimePlatform == Device.Android)
                await DralelinBle.Instance.GetLocationPermissionAsync();

            // speech
            await DralelinBle.Instance.GetSpeechPermissionAsync();

            // update DralelinBle
            await DralelinBle.Instance.UpdateBiometricAuthenticationType();

            // is simulation?
            if (Simulation && !mInitialized)
            {
                mInitialized = true;

                // remove all credential keys
                Database.RemoveAllCredentialKeys();

                // remove all reg codes
                Database.RemoveAllRegistrationCodes();

                // add device for testgui
                await DralelinBle.Instance.AddDeviceForTestGuiLayout();

                // show pinned doors
                DralelinBle.Instance.ShowSitesPinnedDoors();
            }
            else
            {
                // remove all simulated crypto keys
                if (!mInitialized)
                {
                    mInitialized = true;
                    // Outside simulation, simulated crypto keys stored under SECURE_KEYS are
                    // discarded.
                    Preferences.Remove(SiteDatabase.SECURE_KEYS);
                }

                // update key list
                Database.UpdateKeyList();
            }

            // start ble scan
            await DralelinBle.Instance.ScanForDevices(DralelinBle.Instance.ScanTimeout); // ble scan with timeout 30 sec default

            // bluetooth background service
            StartBackgroundService();

            // init value
            DralelinBle.Instance.InBackground = false;

            // start speech recognition timer
            DralelinBle.Instance.StartSpeechRecognitionTimer();

            // add user registration page?
            ShowAddUserRegistrationPage();
        }

        protected override void OnSleep()
        {
            // stop speech recognition timer
            DralelinBle.Instance.StopSpeechRecognitionTimer();

            // InBackground is set before scanning stops.
            DralelinBle.Instance.InBackground = true;
            OnSleepScan();
        }

        protected override void OnResume()
        {
            // available again
            DralelinBle.Instance.InBackground = false;

            // on resume
            OnResumeScan();

            // start speech recognition timer
            DralelinBle.Instance.StartSpeechRecognitionTimer();

            // add user registration page?
            ShowAddUserRegistrationPage();
        }

        private void SetCulture()
        {
            if (Preferences.ContainsKey("Culture"))
            {
                var culture = Preferences.Get("Culture", string.Empty);
                if (!string.IsNullOrEmpty(culture))
                {
                    // First picks the culture of the saved name. If none matches it throws, and the
                    // default culture is kept.
                    try
                    {
                        // get first culture item in list
                        CultureInfo cultureInfo = CultureInfo.GetCultures(CultureTypes.AllCultures).ToList().First(element => element.Name == culture);

                        // set culture to application level
                        Thread.CurrentThread.CurrentUICulture = cultureInfo;

                        // set culture to resources
                        AppResources.Culture = cultureInfo;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// mDatabase is assigned before the first await, so Database is non-null once this returns.
        /// InitializeAsync may still be running.
        /// </summary>
        private async void InitializeDatabase()
        {
            mDatabase = new SiteDatabase();

            // initialize database
            await mDatabase.InitializeAsync();
        }

        private async void OnResumeScan()
        {
            // update BLE
            await DralelinBle.Instance.UpdateBiometricAuthenticationType();

            // start ble scan
            await DralelinBle.Instance.ScanForDevices(DralelinBle.Instance.ScanTimeout); // ble scan with timeout 30 sec default

            // bluetooth background service
            StartBackgroundService();
        }

        private async void OnSleepScan()
        {
            // stop the ble scan
            await DralelinBle.Instance.StopScan(false); 

            // stop background service
            BackgroundAggregatorService.StopBackgroundService();
        }

        private void StartBackgroundService()
        {
            // This runs on every start and resume, after the first scan. A sleep that ended that
            // scan early has already stopped the service, so it is not started then.
            if (DralelinBle.Instance.InBackground)
                return;

            // The service gets interval 1 and the current scan timeout.
            BackgroundAggregatorService.Add<BluetoothBackgroundService>(() => new BluetoothBackgroundService(1, DralelinBle.Instance.ScanTimeout, null));
            BackgroundAggregatorService.StartBackgroundService();
        }

        public static SiteDatabase Database
        {
            get { return mDatabase; }
        }

        /// <summary>
        /// Only iOS shows the page this way. The code survives after the page opens, but the flag
        /// is cleared.
        /// </summary>
        private async void ShowAddUserRegistrationPage()
        {
            // show page only iOS
            if(Device.RuntimePlatform == Device.iOS && DoShowAddUserRegistrationPage && SiteRegistrationCode != null)
            {
                // The flag is cleared before the await so a resume during navigation cannot push
                // the page twice.
                DoShowAddUserRegistrationPage = false;
                await MainPage.Navigation.PushAsync(new AddUserRegistrationPage(SiteRegistrationCode));
            }
        }

        /// <summary>
        /// Expects a scheme containing "cdviatriumcredential" and a host containing "command".
        /// Those two checks ignore case, but "?register=" must match exactly. Any other URL is
        /// ignored silently.
        /// </summary>
        public async void ParseUrlSchemeAndNavigate(string aUrl)
        {
            try
            {
                if (!string.IsNullOrEmpty(aUrl) && aUrl.ToLower().Contains("cdviatriumcredential"))
                {
                    UriBuilder lBuilder = new UriBuilder(aUrl);

                    if (!string.IsNullOrEmpty(lBuilder.Host) && lBuilder.Host.ToLower().Contains("command") && !string.IsNullOrEmpty(lBuilder.Query) && lBuilder.Query.Contains("?register="))
                    {
                        // Query keeps its leading "?", so dropping 10 characters removes exactly
                        // "?register=" and leaves the code.
                        var regCode = lBuilder.Query.Remove(0, 10);
                        // 24 hex characters give 12 bytes. The first 8 characters are the 4-byte
                        // master module serial and the next 16 are the 8-byte registration code.
                        if (!string.IsNullOrEmpty(regCode) && regCode.Length == 24)
                        {

                            var masterModuleSNbytes = new byte[4];
                            var regCodeBytes = new byte[8];
                            var combined = new byte[12];

                            masterModuleSNbytes = StringHelper.HexToBytes("0x" + regCode.Substring(0, 8));
                            regCodeBytes = StringHelper.HexToBytes("0x" + regCode.Substring(8, 16));

                            // combined holds the 4 serial bytes at offsets 0–3, then the 8 code
                            // bytes at offsets 4–11.
                            System.Array.Copy(masterModuleSNbytes, 0, combined, 0, 4);
                            System.Array.Copy(regCodeBytes, 0, combined, 4, 8);

                            SiteRegistrationCode = new SiteRegistrationCode();
                            SiteRegistrationCode.MasterModuleSN = App.Database.GetString(masterModuleSNbytes);
                            SiteRegistrationCode.RegistrationCodeBytes = App.Database.GetString(regCodeBytes);
                            SiteRegistrationCode.SiteAndRegistrationCodeBytes = App.Database.GetString(combined);

                            // Nothing is shown here. ShowAddUserRegistrationPage pushes the page
                            // on the next start or resume.
                            DoShowAddUserRegistrationPage = true;
                        }
                    }
                }
            }
            catch(Exception exception)
            {
                // This is async void, so parse errors are shown to the user instead of being
                // thrown to the caller.
                await UserDialogs.Instance.AlertAsync(string.Format("Parsing url: {0} - Exception: {1} ", aUrl, exception.Message), "KRYPTO Mobile-PASS", AppResources.OK);
            }
        }

        public static bool Simulation { get; set; }
    }
}
