using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Bluetooth.Dralelin.Resources;
using Xunit;

namespace BluetoothDralelin.Tests
{
    // The reader jobs (issue 9), each run through the started app with simulated readers: a site
    // is registered by its typed code, its doors are listed with their signal bars, and a door is
    // opened by a tap. The error replies of the readers: 400 (wrong code), 402 (no licence) and
    // 403 (a credential the reader refuses).
    public class ReaderTests
    {
        private const string KxHeadOfficeCode = "0A0B0C0D1122334455667788";
        private const string KxWarehouseCode = "0E0F1011AABBCCDDEEFF0011";
        private const string KxWrongHeadOfficeCode = "0A0B0C0D0000000000000000";
        private const string KxShopCode = "0F0E0D0C99887766554433FF";

        private static string Readers
        {
            get { return Path.Combine(AppContext.BaseDirectory, "readers.sample.json"); }
        }

        // A readers file of the test's own, in a temporary folder.
        private static string ReadersFile(string aJson)
        {
            string lFile = Path.Combine(Directory.CreateTempSubdirectory("dralelin-readers").FullName, "readers.json");
            File.WriteAllText(lFile, aJson);
            return lFile;
        }

        private static string Reader(string aName, int aId, int aRssi, string aSite, string aModule, string aSerial, string aDoor, string aSiteLabel,
            string aCode, string aMasterKey, string aToken, bool aInRange = true)
        {
            return "{ \"Name\": \"" + aName + "\", \"DeviceId\": \"6f1c0001-0000-4000-8000-00000000009" + aId + "\", \"Rssi\": " + aRssi
                + ", \"InRange\": " + (aInRange ? "true" : "false")
                + ", \"Site\": \"" + aSite + "\", \"Module\": \"" + aModule + "\", \"ObjectId\": 1, \"ReaderSerial\": \"" + aSerial + "\""
                + ", \"Door\": \"" + aDoor + "\", \"SiteLabel\": \"" + aSiteLabel + "\", \"Partition\": \"\", \"Sequence\": 5"
                + ", \"RegistrationCode\": \"" + aCode + "\", \"MasterKey\": \"" + aMasterKey + "\", \"Token\": \"" + aToken + "\", \"Licences\": 5 }";
        }

        // Everything shown from now on (the screens and what the readers printed), looking again and
        // again until aDone holds for the last screen or aSeconds have passed.
        private static string Until(AppSession aApp, Func<string, bool> aDone, int aSeconds = 15)
        {
            StringBuilder lSeen = new StringBuilder(aApp.Screen);
            Stopwatch lClock = Stopwatch.StartNew();
            while (!aDone(aApp.Screen) && lClock.Elapsed.TotalSeconds < aSeconds)
                lSeen.AppendLine().Append(aApp.Run("screen"));
            return lSeen.ToString();
        }

        private static string Until(AppSession aApp, string aText, int aSeconds = 15)
        {
            return Until(aApp, s => s.Contains(aText), aSeconds);
        }

        // The signal bars shown in the row of aDoor ('#' lit, '-' not), or null.
        private static string BarsOf(string aScreen, string aDoor)
        {
            string[] lLines = aScreen.Split('\n').Select(l => l.Trim()).ToArray();
            for (int i = Array.FindIndex(lLines, l => l.StartsWith("\"" + aDoor + "\"", StringComparison.Ordinal)) + 1; i > 0 && i < lLines.Length && !lLines[i].StartsWith("- item"); i++)
            {
                if (lLines[i].StartsWith("bars "))
                    return lLines[i].Substring(5);
            }
            return null;
        }

        // "tap aName n": the view called aName in the row showing aLabel, where it comes before the label.
        private static string InRow(string aScreen, string aName, string aLabel)
        {
            int lEnd = aScreen.IndexOf(aLabel, StringComparison.Ordinal);
            int lNumber = 0;
            for (int i = aScreen.IndexOf(aName, StringComparison.Ordinal); i >= 0 && i < lEnd; i = aScreen.IndexOf(aName, i + 1, StringComparison.Ordinal))
                lNumber++;
            return "tap " + aName + " " + lNumber;
        }

        // The code typed on the registration page shown at first start.
        private static void TypeCode(AppSession aApp, string aCode)
        {
            Assert.Contains("(RegistrationTypePage)", Until(aApp, "(RegistrationTypePage)", 5));
            Assert.Contains("(AddUserRegistrationPage)", aApp.Run("tap Add manually"));
            aApp.Run("type mRegistrationCodeEntry " + aCode, "tap mSaveButton");
        }

        // First start: the Head office code typed; MainPage then lists the site's door aDoor.
        private static void RegisterHeadOffice(AppSession aApp, string aDoor = "Front door")
        {
            TypeCode(aApp, KxHeadOfficeCode);
            string lMain = Until(aApp, s => s.Contains("(MainPage)") && s.Contains("\"" + aDoor + "\""));
            Assert.Contains("\"Head office\"", lMain);
        }

        [Fact]
        public void ScanListsTheRegisteredSiteWithSignalBarsAndNotASiteWithoutKeys()
        {
            using (AppSession lApp = new AppSession(Readers))
            {
                RegisterHeadOffice(lApp);
                Until(lApp, s => BarsOf(s, "Front door") != null && BarsOf(s, "Back door") != null);
                string lScreen = lApp.Run("wait 2");

                // front at -55 dBm, back at -75 dBm
                Assert.Equal("#####", BarsOf(lScreen, "Front door"));
                Assert.Equal("###--", BarsOf(lScreen, "Back door"));
                // the garage's reader is in range, but the phone holds no keys for its site
                Assert.DoesNotContain("Warehouse", lScreen);
                Assert.DoesNotContain("Garage", lScreen);

                lApp.Run("near back -45");
                Until(lApp, s => BarsOf(s, "Back door") == "#####", 8);
                Assert.Equal("#####", BarsOf(lApp.Screen, "Back door"));
            }
        }

        [Fact]
        public void TheSiteWithTheStrongestSignalIsListedFirst()
        {
            string lReaders = ReadersFile("[" + Reader("front", 1, -75, "0A0B0C0D", "11223344", "A0000001", "Front door", "Head office",
                    KxHeadOfficeCode, "00112233445566778899AABBCCDDEEFF", "TOKEN00000000001") + ","
                + Reader("shop", 2, -55, "0F0E0D0C", "22334455", "C0000001", "Shop door", "Shop",
                    KxShopCode, "0102030405060708090A0B0C0D0E0F10", "TOKEN00000000003") + "]");
            using (AppSession lApp = new AppSession(lReaders))
            {
                RegisterHeadOffice(lApp);

                // the second site's code, added from "My credentials"
                lApp.Run("tap mCredentialImageButton", "finger ok");
                Assert.Contains("(CredentialPage)", Until(lApp, "(CredentialPage)", 5));
                lApp.Run("tap Add", "tap Add manually", "type mRegistrationCodeEntry " + KxShopCode, "tap mSaveButton");
                Until(lApp, s => !s.Contains("(AddUserRegistrationPage)"), 5);
                if (lApp.Screen.Contains("(CredentialPage)"))
                    lApp.Run("back");

                Until(lApp, s => s.Contains("\"Shop door\"") && s.Contains("\"Front door\"")
                    && s.IndexOf("\"Shop\"", StringComparison.Ordinal) < s.IndexOf("\"Head office\"", StringComparison.Ordinal), 10);
                string lScreen = lApp.Screen;
                Assert.Contains("\"Shop door\"", lScreen);
                Assert.Contains("\"Front door\"", lScreen);
                Assert.True(lScreen.IndexOf("\"Shop\"", StringComparison.Ordinal) < lScreen.IndexOf("\"Head office\"", StringComparison.Ordinal), lScreen);

                lApp.Run("near front -40");
                Until(lApp, s => s.Contains("\"Shop\"")
                    && s.IndexOf("\"Head office\"", StringComparison.Ordinal) < s.IndexOf("\"Shop\"", StringComparison.Ordinal), 10);
                lScreen = lApp.Screen;
                Assert.Contains("\"Shop door\"", lScreen);
                Assert.True(lScreen.IndexOf("\"Head office\"", StringComparison.Ordinal) < lScreen.IndexOf("\"Shop\"", StringComparison.Ordinal), lScreen);
            }
        }

        [Fact]
        public void APinnedDoorStaysListedWhenItsReaderIsOutOfRange()
        {
            string lData;
            using (AppSession lApp = new AppSession(Readers))
            {
                lData = lApp.DataFolder;
                RegisterHeadOffice(lApp);

                // the front door pinned on its site's page, from "My credentials"
                lApp.Run("tap mCredentialImageButton", "finger ok");
                Assert.Contains("(CredentialPage)", Until(lApp, "(CredentialPage)", 5));
                string lSitePage = lApp.Run("tap settings_blue.png");
                Assert.Contains("(SitePage)", lSitePage);
                lSitePage = lApp.Run(InRow(lSitePage, "unpin.png", "\"Front door\""));
                string[] lRows = lSitePage.Split('\n');
                int lFront = Array.FindIndex(lRows, l => l.Trim().StartsWith("\"Front door\"", StringComparison.Ordinal));
                Assert.True(lFront > 0 && lRows[lFront - 1].Contains("[pin.png]"), lSitePage);
                lApp.Run("back", "back");
                Assert.Contains("[pin.png]", Until(lApp, s => s.Contains("(MainPage)") && s.Contains("[pin.png]"), 8));

                lApp.Run("away front", "wait 4");
                Assert.Contains("\"Front door\"", lApp.Run("screen"));
            }

            // started again with the front reader out of range from the start
            string lReaders = ReadersFile(File.ReadAllText(Readers).Replace("\"Name\": \"front\",", "\"Name\": \"front\", \"InRange\": false,"));
            using (AppSession lApp = new AppSession(lReaders, null, lData))
            {
                Until(lApp, s => s.Contains("\"Front door\"") && s.Contains("\"Back door\""));
                string lScreen = lApp.Run("wait 2");
                Assert.True(lScreen.Contains("\"Front door\""), lScreen);
                Assert.Null(BarsOf(lScreen, "Front door"));
                Assert.Contains("[touchbw.png]", lScreen);
                Assert.Equal(1, lScreen.Split("\"Head office\"").Length - 1);
            }
        }

        [Fact]
        public void WithBluetoothOffBluetoothUnavailableShows()
        {
            using (AppSession lApp = new AppSession(Readers))
            {
                RegisterHeadOffice(lApp);
                Assert.DoesNotContain(AppResources.BluetoothUnavailableLabel, lApp.Screen);

                lApp.Run("bluetooth off");
                Until(lApp, AppResources.BluetoothUnavailableLabel, 5);
                string lScreen = lApp.Screen;
                Assert.Contains(AppResources.BluetoothUnavailableLabel, lScreen);
                Assert.DoesNotContain("\"Front door\"", lScreen);

                lApp.Run("bluetooth on");
                Until(lApp, s => !s.Contains(AppResources.BluetoothUnavailableLabel), 5);
                Assert.DoesNotContain(AppResources.BluetoothUnavailableLabel, lApp.Screen);
            }
        }

        [Fact]
        public void ATypedCodeIsRegisteredWhenItsReaderIsInRange()
        {
            string lData;
            using (AppSession lApp = new AppSession(Readers))
            {
                lData = lApp.DataFolder;
                TypeCode(lApp, KxHeadOfficeCode);
                string lSeen = Until(lApp, "\"Head office\"");
                Assert.Contains(AppResources.PendingRegistrationCode, lSeen);

                // the keys saved, the code is no longer pending and the site is shown
                Until(lApp, s => !s.Contains(AppResources.PendingRegistrationCode), 8);
                Assert.DoesNotContain(AppResources.PendingRegistrationCode, lApp.Screen);
                Assert.Contains("\"Head office\"", lApp.Screen);
            }

            // started again: registered, so MainPage lists the site at once
            using (AppSession lApp = new AppSession(Readers, null, lData))
            {
                string lScreen = Until(lApp, "\"Front door\"");
                Assert.DoesNotContain("(RegistrationTypePage)", lScreen);
                Assert.Contains("\"Head office\"", lApp.Screen);
                Assert.DoesNotContain(AppResources.PendingRegistrationCode, lApp.Screen);
            }
        }

        [Fact]
        public void AWrongCodeOrNoLicenceOpensTheErrorPageWithItsMessage()
        {
            // 400: the reader refuses the registration code
            using (AppSession lApp = new AppSession(Readers))
            {
                TypeCode(lApp, KxWrongHeadOfficeCode);
                Until(lApp, "(AuthenticationErrorPage)");
                string lScreen = lApp.Screen;
                Assert.Contains("(AuthenticationErrorPage)", lScreen);
                Assert.Contains(AppResources.RegistrationCodeValidationError, lScreen);
                Assert.Contains("(MainPage)", lApp.Run("tap OK"));
                Assert.DoesNotContain("\"Head office\"", lApp.Run("wait 2"));
            }

            // 402: the garage's site has no licence left
            using (AppSession lApp = new AppSession(Readers))
            {
                TypeCode(lApp, KxWarehouseCode);
                Until(lApp, "(AuthenticationErrorPage)");
                string lScreen = lApp.Screen;
                Assert.Contains("(AuthenticationErrorPage)", lScreen);
                Assert.Contains(AppResources.LicenseNotAvailable, lScreen);
                Assert.Contains("(MainPage)", lApp.Run("tap OK"));
                Assert.DoesNotContain("Warehouse", lApp.Run("wait 2"));
            }
        }

        [Fact]
        public void TappingADoorOpensItAndTheReaderRecordsTheOpening()
        {
            using (AppSession lApp = new AppSession(Readers))
            {
                RegisterHeadOffice(lApp);
                Until(lApp, s => BarsOf(s, "Front door") != null, 5);

                string lSeen = lApp.Run("tap Front door") + Until(lApp, "[unlock.png]", 10);
                Assert.Contains("(spinner)", lSeen);
                Assert.True(lSeen.IndexOf("(spinner)", StringComparison.Ordinal) < lSeen.IndexOf("[unlock.png]", StringComparison.Ordinal));
                Assert.Contains("Reader front: door \"Front door\" opened", lSeen);
                Assert.DoesNotContain("[fail.png]", lSeen);
                Assert.DoesNotContain("Reader back:", lSeen);
            }
        }

        [Fact]
        public void ADoorWhoseReaderRefusesTheCredentialShowsTheFailImage()
        {
            // the side door's reader holds another master key than the one the site registers
            string lReaders = ReadersFile("[" + Reader("front", 1, -55, "0A0B0C0D", "11223344", "A0000001", "Front door", "Head office",
                    KxHeadOfficeCode, "00112233445566778899AABBCCDDEEFF", "TOKEN00000000001") + ","
                + Reader("side", 3, -60, "0A0B0C0D", "11223346", "A0000003", "Side door", "Head office",
                    KxHeadOfficeCode, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", "TOKEN00000000001", false) + "]");
            using (AppSession lApp = new AppSession(lReaders))
            {
                // registered at the front door's reader; the side door's reader comes in range after
                RegisterHeadOffice(lApp);
                lApp.Run("near side -60");
                Until(lApp, s => BarsOf(s, "Side door") != null);

                string lSeen = lApp.Run("tap Side door") + Until(lApp, "[fail.png]", 10);
                Assert.Contains("Reader side: access refused", lSeen);
                Assert.Contains("[fail.png]", lSeen);
                Assert.DoesNotContain("[unlock.png]", lSeen);
                Assert.DoesNotContain("opened", lSeen);
            }
        }
    }
}
