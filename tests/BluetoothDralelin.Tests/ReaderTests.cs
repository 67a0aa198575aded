/*
 * Drives the started app through AppSession commands against simulated readers described in a JSON
 * readers file, and checks what the screen text shows. Most tests first register the head office
 * site. They then move readers with near and away, switch Bluetooth, or tap doors, and poll the
 * screen with Until, Shows or Seen until an expected text appears within a time limit. Reader
 * builds one reader entry for a custom file, Looking gives the polling pace, and BarsOf reads a
 * door's signal bars from the screen dump.
 */
using System;
using System.IO;
using System.Linq;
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
        private const string KxWarehouseCode = "0E0F1011AABBCCDDEEFF0011";
        /// <summary>
        /// Shares its first 8 digits with the head office site 0A0B0C0D, so it reaches that site's
        /// reader, which refuses it with the validation error.
        /// </summary>
        private const string KxWrongHeadOfficeCode = "0A0B0C0D0000000000000000";
        /// <summary>
        /// Begins with 0F0E0D0C, the site of the shop reader built below.
        /// </summary>
        private const string KxShopCode = "0F0E0D0C99887766554433FF";

        /// <summary>
        /// DeviceId keeps its last GUID group at 12 digits only when aId is a single digit, 0 to 9;
        /// the sequence (5), licences (5), ObjectId (1) and empty partition are fixed for every
        /// reader built here.
        /// </summary>
        private static string Reader(string aName, int aId, int aRssi, string aSite, string aModule, string aSerial, string aDoor, string aSiteLabel,
            string aCode, string aMasterKey, string aToken, bool aInRange = true)
        {
            return "{ \"Name\": \"" + aName + "\", \"DeviceId\": \"6f1c0001-0000-4000-8000-00000000009" + aId + "\", \"Rssi\": " + aRssi
                + ", \"InRange\": " + (aInRange ? "true" : "false")
                + ", \"Site\": \"" + aSite + "\", \"Module\": \"" + aModule + "\", \"ObjectId\": 1, \"ReaderSerial\": \"" + aSerial + "\""
                + ", \"Door\": \"" + aDoor + "\", \"SiteLabel\": \"" + aSiteLabel + "\", \"Partition\": \"\", \"Sequence\": 5"
                + ", \"RegistrationCode\": \"" + aCode + "\", \"MasterKey\": \"" + aMasterKey + "\", \"Token\": \"" + aToken + "\", \"Licences\": 5 }";
        }

        // "screen" read again and again for at most aSeconds.
        private static Pace Looking(int aSeconds = 15)
        {
            return Pace.For("screen", aSeconds);
        }

        // The signal bars shown in the row of aDoor ('#' lit, '-' not), or null.
        private static string BarsOf(string aScreen, string aDoor)
        {
            string[] lLines = aScreen.Split('\n').Select(l => l.Trim()).ToArray();
            // FindIndex gives -1 when the door is not on screen, so i starts at 0 and the i > 0
            // test returns null at once; otherwise the scan stops at the next "- item" line, so
            // another door's bars are never taken.
            for (int i = Array.FindIndex(lLines, l => l.StartsWith("\"" + aDoor + "\"", StringComparison.Ordinal)) + 1; i > 0 && i < lLines.Length && !lLines[i].StartsWith("- item"); i++)
            {
                // For example, the line "bars ###--" returns "###--".
                if (lLines[i].StartsWith("bars "))
                    return lLines[i].Substring(5);
            }
            return null;
        }

        [Fact]
        public void ScanListsTheRegisteredSiteWithSignalBarsAndNotASiteWithoutKeys()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");
                // Waits until both doors show bars; BarsOf is null for a row without them.
                lApp.Until(s => BarsOf(s, "Front door") != null && BarsOf(s, "Back door") != null, Looking());
                string lScreen = lApp.Run("wait 2");

                // front at -55 dBm, back at -75 dBm
                Assert.Equal("#####", BarsOf(lScreen, "Front door"));
                Assert.Equal("###--", BarsOf(lScreen, "Back door"));
                // the garage's reader is in range, but the phone holds no keys for its site
                Assert.DoesNotContain("Warehouse", lScreen);
                Assert.DoesNotContain("Garage", lScreen);

                lApp.Run("near back -45");
                // At -45 dBm the back door reaches all five bars, as the front door does at -55.
                lApp.Until(s => BarsOf(s, "Back door") == "#####", Looking(8));
                Assert.Equal("#####", BarsOf(lApp.Screen, "Back door"));
            }
        }

        [Fact]
        public void TheSiteWithTheStrongestSignalIsListedFirst()
        {
            // The front reader (head office) is weaker at -75 than the shop reader at -55, so the
            // shop's site must come first at the start.
            string lReaders = AppSession.ReadersFile("[" + Reader("front", 1, -75, "0A0B0C0D", "11223344", "A0000001", "Front door", "Head office",
                    AppSession.HeadOfficeCode, "00112233445566778899AABBCCDDEEFF", "TOKEN00000000001") + ","
                + Reader("shop", 2, -55, "0F0E0D0C", "22334455", "C0000001", "Shop door", "Shop",
                    KxShopCode, "0102030405060708090A0B0C0D0E0F10", "TOKEN00000000003") + "]");
            using (AppSession lApp = new AppSession(lReaders))
            {
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");

                // the second site's code, added from "My credentials"
                lApp.Run("tap mCredentialImageButton", "finger ok");
                lApp.Shows("(CredentialPage)", Looking(5));
                lApp.Run("tap Add", "tap Add manually", "type mRegistrationCodeEntry " + KxShopCode, "tap mSaveButton");
                lApp.Until(s => !s.Contains("(AddUserRegistrationPage)"), Looking(5));
                // After saving, the app may show CredentialPage; back returns to the list that the
                // checks read.
                if (lApp.Screen.Contains("(CredentialPage)"))
                    lApp.Run("back");

                // Order is checked by where each quoted site name first appears in the screen
                // text.
                lApp.Until(s => s.Contains("\"Shop door\"") && s.Contains("\"Front door\"")
                    && s.IndexOf("\"Shop\"", StringComparison.Ordinal) < s.IndexOf("\"Head office\"", StringComparison.Ordinal), Looking(10));
                string lScreen = lApp.Screen;
                Assert.Contains("\"Shop door\"", lScreen);
                Assert.Contains("\"Front door\"", lScreen);
                Assert.True(lScreen.IndexOf("\"Shop\"", StringComparison.Ordinal) < lScreen.IndexOf("\"Head office\"", StringComparison.Ordinal), lScreen);

                // At -40 the front reader is now stronger than the shop's -55, so head office must
                // move above the shop.
                lApp.Run("near front -40");
                lApp.Until(s => s.Contains("\"Shop\"")
                    && s.IndexOf("\"Head office\"", StringComparison.Ordinal) < s.IndexOf("\"Shop\"", StringComparison.Ordinal), Looking(10));
                lScreen = lApp.Screen;
                Assert.Contains("\"Shop door\"", lScreen);
                Assert.True(lScreen.IndexOf("\"Head office\"", StringComparison.Ordinal) < lScreen.IndexOf("\"Shop\"", StringComparison.Ordinal), lScreen);
            }
        }

        [Fact]
        public void APinnedDoorStaysListedWhenItsReaderIsOutOfRange()
        {
            string lData;
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lData = lApp.DataFolder;
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");

                // the front door pinned on its site's page, from "My credentials"
                lApp.Run("tap mCredentialImageButton", "finger ok");
                lApp.Shows("(CredentialPage)", Looking(5));
                string lSitePage = lApp.Run("tap settings_blue.png");
                Assert.Contains("(SitePage)", lSitePage);
                // Taps unpin.png in the front door's row and waits for pin.png to appear.
                lSitePage = lApp.Until(s => s.Contains("[pin.png]"), Looking(5), "tap " + ScreenText.InRow(lApp.WaitFor("\"Front door\""), "Front door", "unpin.png"));
                string[] lRows = lSitePage.Split('\n');
                int lFront = Array.FindIndex(lRows, l => l.Trim().StartsWith("\"Front door\"", StringComparison.Ordinal));
                // The pin icon must sit on the row just above the front door's name.
                Assert.True(lFront > 0 && lRows[lFront - 1].Contains("[pin.png]"), lSitePage);
                lApp.Run("back", "back");
                Assert.Contains("[pin.png]", lApp.Seen(s => s.Contains("(MainPage)") && s.Contains("[pin.png]"), Looking(8)));

                // With the front reader out of range, the door must stay listed because it is
                // pinned.
                lApp.Run("away front", "wait 4");
                Assert.Contains("\"Front door\"", lApp.Run("screen"));
            }

            // started again with the front reader out of range from the start
            string lReaders = AppSession.ReadersFile(File.ReadAllText(AppSession.SampleReaders).Replace("\"Name\": \"front\",", "\"Name\": \"front\", \"InRange\": false,"));
            using (AppSession lApp = new AppSession(lReaders, null, lData))
            {
                lApp.Until(s => s.Contains("\"Front door\"") && s.Contains("\"Back door\""), Looking());
                string lScreen = lApp.Run("wait 2");
                Assert.True(lScreen.Contains("\"Front door\""), lScreen);
                // The unreachable front door shows no bars, while a touchbw.png icon appears on
                // screen.
                Assert.Null(BarsOf(lScreen, "Front door"));
                Assert.Contains("[touchbw.png]", lScreen);
                // The split count minus one counts occurrences: the site heading appears exactly
                // once even though both of its doors are listed.
                Assert.Equal(1, lScreen.Split("\"Head office\"").Length - 1);
            }
        }

        [Fact]
        public void WithBluetoothOffBluetoothUnavailableShows()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");
                Assert.DoesNotContain(AppResources.BluetoothUnavailableLabel, lApp.Screen);

                lApp.Run("bluetooth off");
                lApp.Until(s => s.Contains(AppResources.BluetoothUnavailableLabel), Looking(5));
                string lScreen = lApp.Screen;
                Assert.Contains(AppResources.BluetoothUnavailableLabel, lScreen);
                // The door rows disappear while the label is shown.
                Assert.DoesNotContain("\"Front door\"", lScreen);

                lApp.Run("bluetooth on");
                lApp.Until(s => !s.Contains(AppResources.BluetoothUnavailableLabel), Looking(5));
                Assert.DoesNotContain(AppResources.BluetoothUnavailableLabel, lApp.Screen);
            }
        }

        [Fact]
        public void ATypedCodeIsRegisteredWhenItsReaderIsInRange()
        {
            string lData;
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lData = lApp.DataFolder;
                // the code is typed away from the site's readers: it stays pending
                lApp.Run("away front", "away back");
                lApp.TypeCode(AppSession.HeadOfficeCode, Looking(5));
                // The pending-code text must show, and the site must stay unlisted while none of
                // its readers is in range.
                lApp.Shows(AppResources.PendingRegistrationCode, Looking(5), "wait 2");
                Assert.DoesNotContain("\"Head office\"", lApp.Screen);

                lApp.Run("near front -55");
                lApp.Shows("\"Head office\"", Looking());

                // the keys saved, the code is no longer pending and the site is shown
                lApp.Until(s => !s.Contains(AppResources.PendingRegistrationCode), Looking(8));
                Assert.DoesNotContain(AppResources.PendingRegistrationCode, lApp.Screen);
                Assert.Contains("\"Head office\"", lApp.Screen);
            }

            // started again: registered, so MainPage lists the site at once
            using (AppSession lApp = new AppSession(AppSession.SampleReaders, null, lData))
            {
                // The third AppSession argument reuses the first session's data folder, so the
                // saved registration lists the site without a pending code.
                string lScreen = lApp.Seen(s => s.Contains("\"Front door\""), Looking());
                Assert.DoesNotContain("(RegistrationTypePage)", lScreen);
                Assert.Contains("\"Head office\"", lApp.Screen);
                Assert.DoesNotContain(AppResources.PendingRegistrationCode, lApp.Screen);
            }
        }

        [Fact]
        public void AWrongCodeOrNoLicenceOpensTheErrorPageWithItsMessage()
        {
            // 400: the reader refuses the registration code; 402: the garage's site has no licence left
            foreach ((string lCode, string lMessage, string lSite) in new[] {
                (KxWrongHeadOfficeCode, AppResources.RegistrationCodeValidationError, "\"Head office\""),
                (KxWarehouseCode, AppResources.LicenseNotAvailable, "Warehouse") })
            {
                // A separate session for each case, each started from the sample readers.
                using (AppSession lApp = new AppSession(AppSession.SampleReaders))
                {
                    // one refusing reader: each reader that the code reaches first shows its own error page
                    lApp.Run("away back");
                    lApp.TypeCode(lCode, Looking(5));
                    lApp.Until(s => s.Contains("(AuthenticationErrorPage)"), Looking());
                    string lScreen = lApp.Screen;
                    Assert.Contains("(AuthenticationErrorPage)", lScreen);
                    Assert.Contains(lMessage, lScreen);
                    lApp.Run("tap OK");
                    Assert.Contains("(MainPage)", lApp.Until(s => s.Contains("(MainPage)"), Looking()));
                    // After OK, the refused site must still be unlisted two seconds later.
                    Assert.DoesNotContain(lSite, lApp.Run("wait 2"));
                }
            }
        }

        [Fact]
        public void TappingADoorOpensItAndTheReaderRecordsTheOpening()
        {
            // The front door's reader works its lock for 2.5 s before it answers.
            string lReaders = AppSession.ReadersFile(File.ReadAllText(AppSession.SampleReaders).Replace("\"Rssi\": -55,", "\"Rssi\": -55, \"OpenTime\": 2500,"));
            using (AppSession lApp = new AppSession(lReaders))
            {
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");
                lApp.Until(s => BarsOf(s, "Front door") != null, Looking(5));

                // The tap's own output is joined to the later screens, so the spinner shown before
                // the answer is caught along with the unlock icon.
                string lSeen = lApp.Run("tap Front door") + lApp.Seen(s => s.Contains("[unlock.png]"), Looking(10));
                Assert.Contains("(spinner)", lSeen);
                // The spinner must appear earlier in the text than the unlock icon.
                Assert.True(lSeen.IndexOf("(spinner)", StringComparison.Ordinal) < lSeen.IndexOf("[unlock.png]", StringComparison.Ordinal));
                Assert.Contains("Reader front: door \"Front door\" opened", lSeen);
                Assert.DoesNotContain("[fail.png]", lSeen);
                // Only the front reader may answer the tap.
                Assert.DoesNotContain("Reader back:", lSeen);

                // A second tap, whose answer comes after the first opening's 10 s window has
                // ended, shows its opening in its own window.
                lApp.Run("wait 5");
                lSeen = lApp.Run("tap Front door") + lApp.Seen(s => s.Contains("[unlock.png]"), Looking(10));
                Assert.Contains("Reader front: door \"Front door\" opened", lSeen);
                Assert.Contains("[unlock.png]", lSeen);
            }
        }

        [Fact]
        public void ADoorWhoseReaderRefusesTheCredentialShowsTheFailImage()
        {
            // the side door's reader holds another master key than the one the site registers
            string lReaders = AppSession.ReadersFile("[" + Reader("front", 1, -55, "0A0B0C0D", "11223344", "A0000001", "Front door", "Head office",
                    AppSession.HeadOfficeCode, "00112233445566778899AABBCCDDEEFF", "TOKEN00000000001") + ","
                + Reader("side", 3, -60, "0A0B0C0D", "11223346", "A0000003", "Side door", "Head office",
                    AppSession.HeadOfficeCode, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", "TOKEN00000000001", false) + "]");
            using (AppSession lApp = new AppSession(lReaders))
            {
                // registered at the front door's reader; the side door's reader comes in range after
                lApp.RegisterHeadOffice(Looking(5), Looking(), "Front door");
                // The side reader was built with InRange false and a master key of all F bytes,
                // unlike the front reader's key; this brings it in range at -60 only after
                // registration.
                lApp.Run("near side -60");
                // Waits until the side door's row shows bars before tapping it.
                lApp.Until(s => BarsOf(s, "Side door") != null, Looking());

                string lSeen = lApp.Run("tap Side door") + lApp.Seen(s => s.Contains("[fail.png]"), Looking(10));
                Assert.Contains("Reader side: access refused", lSeen);
                Assert.Contains("[fail.png]", lSeen);
                Assert.DoesNotContain("[unlock.png]", lSeen);
                // Neither an unlock icon nor any "opened" message may appear for the refused door.
                Assert.DoesNotContain("opened", lSeen);
            }
        }
    }
}
