using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BluetoothDralelin.Tests
{
    // The site, door and app settings jobs (issue 13), each run through the started app with a
    // registered site and its simulated readers, as a user does.
    public class SettingsTests
    {
        private const string HeadOfficeCode = "0A0B0C0D1122334455667788";

        private static string Readers
        {
            get { return Path.Combine(AppContext.BaseDirectory, "readers.sample.json"); }
        }

        // Runs the commands, then reads the screen again until aDone holds: on a loaded machine the
        // app can take longer than the host's settle time. Gives the last screen either way.
        private static string Until(AppSession aApp, Func<string, bool> aDone, params string[] aCommands)
        {
            string lScreen = aApp.Run(aCommands);
            for (int i = 0; i < 30 && !aDone(lScreen); i++)
                lScreen = aApp.Run("wait 0.5");
            return lScreen;
        }

        private static string Shows(AppSession aApp, string aExpected, params string[] aCommands)
        {
            string lScreen = Until(aApp, s => s.Contains(aExpected), aCommands);
            Assert.Contains(aExpected, lScreen);
            return lScreen;
        }

        // The n-th view called aName on the screen, n taken from the list row that shows aRowText
        // (views are numbered in screen order, as the host's "name n" takes them).
        private static string InRow(string aScreen, string aRowText, string aName, string aShown = null)
        {
            string lShown = aShown ?? "[" + aName + "]";
            int lText = aScreen.IndexOf("\"" + aRowText + "\"", StringComparison.Ordinal);
            Assert.True(lText >= 0, aRowText + " is not on the screen");
            int lRow = aScreen.LastIndexOf("- item ", lText, StringComparison.Ordinal);
            int lNext = aScreen.IndexOf("- item ", lText, StringComparison.Ordinal);
            string lBefore = aScreen.Substring(0, lRow);
            string lInRow = aScreen.Substring(lRow, (lNext < 0 ? aScreen.Length : lNext) - lRow);
            Assert.Contains(lShown, lInRow);
            return aName + " " + (Count(lBefore, lShown) + 1);
        }

        private static int Count(string aText, string aPart)
        {
            int lCount = 0;
            for (int i = aText.IndexOf(aPart, StringComparison.Ordinal); i >= 0; i = aText.IndexOf(aPart, i + aPart.Length, StringComparison.Ordinal))
                lCount++;
            return lCount;
        }

        private static void Before(string aScreen, string aFirst, string aSecond)
        {
            int lFirst = aScreen.IndexOf(aFirst, StringComparison.Ordinal);
            int lSecond = aScreen.IndexOf(aSecond, StringComparison.Ordinal);
            Assert.True(lFirst >= 0 && lSecond >= 0 && lFirst < lSecond, aFirst + " should show before " + aSecond + ":\n" + aScreen);
        }

        // First start with the readers in range: the Head office code typed by hand registers the
        // site, and MainPage shows its two doors.
        private static AppSession Registered(string aReadersFile = null)
        {
            AppSession lApp = new AppSession(aReadersFile ?? Readers);
            Shows(lApp, "(RegistrationTypePage)", "screen");
            Shows(lApp, "(AddUserRegistrationPage)", "tap Add manually");
            lApp.Run("type mRegistrationCodeEntry " + HeadOfficeCode);
            Until(lApp, s => s.Contains("(MainPage)") && s.Contains("\"Head office\"") && Count(s, "door\"") >= 2, "tap mSaveButton");
            Assert.Contains("\"Head office\"", lApp.Screen);
            return lApp;
        }

        // MainPage's credential button, then the fingerprint, gives "My credentials".
        private static string OpenCredentials(AppSession aApp)
        {
            string lScreen = Until(aApp, s => s.Contains("(AuthenticationPopupPage)") || s.Contains("(CredentialPage)"), "tap mCredentialImageButton");
            if (lScreen.Contains("(AuthenticationPopupPage)"))
                lScreen = Until(aApp, s => s.Contains("(CredentialPage)") && !s.Contains("-- popup --"), "finger ok");
            Assert.Contains("(CredentialPage)", lScreen);
            return lScreen;
        }

        private static string OpenSitePage(AppSession aApp)
        {
            string lScreen = OpenCredentials(aApp);
            lScreen = Shows(aApp, "(SitePage)", "tap " + InRow(lScreen, "Head office", "settings_blue.png"));
            return Until(aApp, s => s.Contains("\"Back door\"") && s.Contains("\"Front door\""), "screen");
        }

        private static string OpenDoorPage(AppSession aApp, string aSitePage, string aDoor)
        {
            return Until(aApp, s => s.Contains("(DoorPage)") && s.Contains("mDoorTitleLabel: \"" + aDoor + "\"") && s.Contains("mSliderLabel"),
                "tap " + InRow(aSitePage, aDoor, "config.png"));
        }

        private static string OpenPreferences(AppSession aApp)
        {
            OpenCredentials(aApp);
            return Shows(aApp, "(PreferencePage)", "tap mConfigurationButton");
        }

        // Back from the pages above MainPage until MainPage shows, then until aDone holds there.
        private static string BackToMainPage(AppSession aApp, Func<string, bool> aDone)
        {
            for (int i = 0; i < 5 && !aApp.Screen.Contains("(MainPage)"); i++)
                Until(aApp, s => true, "tap Back");
            return Until(aApp, s => s.Contains("(MainPage)") && aDone(s), "screen");
        }

        [Fact]
        public void TheSitePageListsItsDoorsPinsReordersAndDeletesThemAndMainPageFollows()
        {
            using (AppSession lApp = Registered())
            {
                // Unpinned doors by name.
                string lScreen = OpenSitePage(lApp);
                Assert.Contains("mTitleLabel: \"Head office\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                Before(lScreen, "\"Back door\"", "\"Front door\"");

                // Pinned doors first, in the order they were pinned.
                lScreen = Until(lApp, s => Count(s, "[pin.png]") == 1, "tap " + InRow(lScreen, "Front door", "unpin.png"));
                Before(lScreen, "\"Front door\"", "\"Back door\"");
                lScreen = Until(lApp, s => Count(s, "[pin.png]") == 2, "tap " + InRow(lScreen, "Back door", "unpin.png"));
                Before(lScreen, "\"Front door\"", "\"Back door\"");

                // MainPage shows both doors pinned, in that order, though the back door's signal is weaker.
                lScreen = BackToMainPage(lApp, s => Count(s, "[pin.png]") == 2 && s.IndexOf("\"Front door\"") < s.IndexOf("\"Back door\""));
                Assert.Equal(2, Count(lScreen, "[pin.png]"));
                Before(lScreen, "\"Front door\"", "\"Back door\"");

                // Opened again (and back from a door's page), dragging the back door onto the
                // front door swaps them once.
                lScreen = OpenSitePage(lApp);
                OpenDoorPage(lApp, lScreen, "Front door");
                lScreen = Until(lApp, s => s.Contains("(SitePage)"), "tap Back");
                lScreen = Until(lApp, s => s.IndexOf("\"Back door\"") < s.IndexOf("\"Front door\""), "drag Back door onto Front door");
                Before(lScreen, "\"Back door\"", "\"Front door\"");
                Assert.Equal(2, Count(lScreen, "[pin.png]"));

                lScreen = BackToMainPage(lApp, s => Count(s, "[pin.png]") == 2 && s.IndexOf("\"Back door\"") < s.IndexOf("\"Front door\""));
                Assert.Equal(2, Count(lScreen, "[pin.png]"));
                Before(lScreen, "\"Back door\"", "\"Front door\"");

                // Unpin the front door and delete the back door (its reader out of range).
                lApp.Run("away back");
                lScreen = OpenSitePage(lApp);
                Before(lScreen, "\"Back door\"", "\"Front door\"");
                lScreen = Until(lApp, s => Count(s, "[pin.png]") == 1, "tap " + InRow(lScreen, "Front door", "pin.png"));
                lScreen = Until(lApp, s => !s.Contains("\"Back door\""), "tap " + InRow(lScreen, "Back door", "Delete", "[hold: Delete]"));
                Assert.Contains("\"Front door\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);

                lScreen = BackToMainPage(lApp, s => !s.Contains("\"Back door\"") && s.Contains("\"Front door\""));
                Assert.DoesNotContain("\"Back door\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                Assert.Contains("\"Front door\"", lScreen);
            }
        }

        [Fact]
        public void TheDoorPageSetsTriggerDistanceAndPairingAppliesThemToAllDoorsAndMainPageUsesThem()
        {
            using (AppSession lApp = Registered())
            {
                // A phone without biometrics (the app checks again when it comes back).
                OpenCredentials(lApp);
                lApp.Run("finger off", "sleep", "resume");
                string lScreen = OpenSitePage(lApp);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
                Assert.Contains("mBiometricLabel: \"Biometric\" (greyed)", lScreen);
                Assert.DoesNotContain("mNFCLabel: \"NFC\" (greyed)", lScreen);
                Assert.DoesNotContain("mAutomaticLabel: \"Automatic\" (greyed)", lScreen);
                Assert.DoesNotContain("mVoiceLabel: \"Voice\" (greyed)", lScreen);
                Assert.Contains("mPairingEnabledCheckBox: check off", lScreen);
                Assert.Contains("mSliderLabel: \"20%\"", lScreen);
                Assert.Contains("RSSIBarColor_30: button \"\" (border", lScreen);

                // NFC, a distance of 65% (the mark moves to the 60-70 bar) and pairing.
                lScreen = Shows(lApp, "mNFCRadioButton: radio \"\" on", "tap mNFCStackLayout");
                Assert.Contains("mNFCImage: [nfcscan.png]", lScreen);
                Assert.Contains("mTouchRadioButton: radio \"\" off", lScreen);
                lScreen = Shows(lApp, "mSliderLabel: \"65%\"", "slide RSSISlider 65");
                Assert.Contains("RSSIBarColor_70: button \"\" (border", lScreen);
                Assert.DoesNotContain("RSSIBarColor_30: button \"\" (border", lScreen);
                Shows(lApp, "mPairingEnabledCheckBox: check on", "check mPairingEnabledCheckBox on");

                // Apply to all doors, after confirming.
                lScreen = Shows(lApp, "-- dialog:", "tap mApplyAll");
                Assert.Contains("[Yes] [No]", lScreen);
                lApp.Run("answer Yes");

                // The back door got the trigger and the distance, not the pairing.
                lScreen = Until(lApp, s => s.Contains("(SitePage)") && Count(s, "[nfcscan.png]") == 2, "tap Back");
                Assert.Equal(2, Count(lScreen, "[nfcscan.png]"));
                lScreen = OpenDoorPage(lApp, lScreen, "Back door");
                Assert.Contains("mNFCRadioButton: radio \"\" on", lScreen);
                Assert.Contains("mSliderLabel: \"65%\"", lScreen);
                Assert.Contains("mPairingEnabledCheckBox: check off", lScreen);
                lScreen = Until(lApp, s => s.Contains("(SitePage)"), "tap Back");
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mPairingEnabledCheckBox: check on", lScreen);
                Assert.Contains("mSliderLabel: \"65%\"", lScreen);

                // MainPage opens both doors by NFC now, and only the front door (90%) is near
                // enough: the back door (50%) is greyed.
                lScreen = BackToMainPage(lApp, s => s.Contains("button [nfcscan.png]") && s.Contains("\"Back door\" (greyed)"));
                InRow(lScreen, "Front door", "nfcscan.png", "button [nfcscan.png]");
                InRow(lScreen, "Back door", "nfcscanbw.png", "button [nfcscanbw.png]");
                Assert.DoesNotContain("button [touch.png]", lScreen);
            }
        }

        [Fact]
        public void ADoorWithTwoReadersCannotKeepAutomaticOrVoice()
        {
            // The front door has a second reader on its other side.
            string lReaders = Path.Combine(Directory.CreateTempSubdirectory("dralelin-readers").FullName, "readers.json");
            File.WriteAllText(lReaders, File.ReadAllText(Readers).TrimEnd().TrimEnd(']') + @",
  {
    ""Name"": ""inside"", ""DeviceId"": ""6f1c0001-0000-4000-8000-000000000004"", ""Rssi"": -60,
    ""Site"": ""0A0B0C0D"", ""Module"": ""11223344"", ""ObjectId"": 1, ""DoorSide"": 1, ""ReaderSerial"": ""A0000003"",
    ""Door"": ""Front door"", ""SiteLabel"": ""Head office"", ""Partition"": ""Lobby"", ""Sequence"": 4,
    ""RegistrationCode"": ""0A0B0C0D1122334455667788"", ""MasterKey"": ""00112233445566778899AABBCCDDEEFF"",
    ""Token"": ""TOKEN00000000001"", ""Licences"": 5
  }
]");
            using (AppSession lApp = Registered(lReaders))
            {
                // Opening each door lets the app learn which reader is on which side.
                string lScreen = Until(lApp, s => Count(s, "\"Front door\"") == 2, "screen");
                lApp.Run("tap Front door", "wait 2", "tap Front door 2", "wait 2");
                Until(lApp, s => s.Contains("\"Lobby\""), "screen");

                lScreen = OpenSitePage(lApp);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mAutomaticLabel: \"Automatic\" (greyed)", lScreen);
                Assert.Contains("mVoiceLabel: \"Voice\" (greyed)", lScreen);
                Assert.DoesNotContain("mNFCLabel: \"NFC\" (greyed)", lScreen);

                // Automatic can be picked, but leaving the page puts the door back to touch; so for voice.
                Shows(lApp, "mAutomaticRadioButton: radio \"\" on", "tap mAutomaticStackLayout");
                lScreen = Until(lApp, s => s.Contains("(SitePage)"), "tap Back");
                Assert.DoesNotContain("[auto.png]", lScreen);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
                Shows(lApp, "mVoiceRadioButton: radio \"\" on", "tap mVoiceLayout");
                lScreen = Until(lApp, s => s.Contains("(SitePage)"), "tap Back");
                Assert.DoesNotContain("[voice.png]", lScreen);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
            }
        }

        [Fact]
        public void TheEventsOfASiteShowNewestFirst()
        {
            using (AppSession lApp = Registered())
            {
                Shows(lApp, "door \"Front door\" opened", "tap Front door");
                lApp.Run("wait 2");
                Shows(lApp, "door \"Back door\" opened", "tap Back door");
                lApp.Run("wait 2");
                string lScreen = Until(lApp, s => s.Contains("(EventPage)") && s.Contains("- item 2"), "tap list_blue.png");
                Assert.Contains("mTitleLabel: \"Events\"", lScreen);
                Before(lScreen, "- item 1", "\"Back door\"");
                Before(lScreen, "\"Back door\"", "- item 2");
                Before(lScreen, "- item 2", "\"Front door\"");
                Assert.DoesNotContain("- item 3", lScreen);
                Shows(lApp, "(MainPage)", "tap Back");
            }
        }

        [Fact]
        public void ShowPinnedDoorsOnlyHidesTheOtherDoorsOnMainPage()
        {
            using (AppSession lApp = Registered())
            {
                string lScreen = OpenSitePage(lApp);
                Until(lApp, s => Count(s, "[pin.png]") == 1, "tap " + InRow(lScreen, "Front door", "unpin.png"));
                Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                lScreen = Shows(lApp, "(PreferencePage)", "tap mConfigurationButton");
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check off", lScreen);
                Shows(lApp, "mShowPinnedDoorsOnlyEnabledCheckBox: check on", "check mShowPinnedDoorsOnlyEnabledCheckBox on");

                lScreen = BackToMainPage(lApp, s => s.Contains("\"Front door\"") && !s.Contains("\"Back door\""));
                Assert.Contains("\"Front door\"", lScreen);
                Assert.DoesNotContain("\"Back door\"", lScreen);
                Assert.DoesNotContain("\"Back door\"", lApp.Run("wait 3"));

                // Off again: the other doors come back.
                lScreen = OpenPreferences(lApp);
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check on", lScreen);
                Shows(lApp, "mShowPinnedDoorsOnlyEnabledCheckBox: check off", "tap Show pinned doors only");
                lScreen = BackToMainPage(lApp, s => s.Contains("\"Front door\"") && s.Contains("\"Back door\""));
                Assert.Contains("\"Back door\"", lScreen);
            }
        }

        [Fact]
        public void DeletingASiteRemovesItsCodeKeysDoorsReadersAndEvents()
        {
            string lData;
            using (AppSession lApp = Registered())
            {
                lData = lApp.DataFolder;
                Shows(lApp, "door \"Front door\" opened", "tap Front door");
                string lScreen = OpenSitePage(lApp);
                Until(lApp, s => Count(s, "[pin.png]") == 1, "tap " + InRow(lScreen, "Front door", "unpin.png"));

                // Away from the readers, the site is deleted after confirming.
                lApp.Run("away front", "away back", "away garage");
                Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                Shows(lApp, "(PreferencePage)", "tap mConfigurationButton");
                lScreen = Shows(lApp, "(DeleteSitePage)", "tap mDeleteSiteButton");
                Assert.Contains("Head office", lScreen.Substring(lScreen.IndexOf("mSitePicker")));
                lApp.Run("pick mSitePicker Head office");
                lScreen = Shows(lApp, "-- dialog: Delete site --", "tap mDeleteButton");
                Assert.Contains("[Yes] [No]", lScreen);
                lScreen = Until(lApp, s => !s.Contains("-- dialog") && !s.Contains("Head office"), "answer Yes");
                Assert.DoesNotContain("Head office", lScreen);

                Until(lApp, s => s.Contains("(PreferencePage)"), "tap Back");
                lScreen = Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                Assert.DoesNotContain("\"Head office\"", lScreen);
                // With no site left, MainPage asks for a registration again.
                lScreen = Until(lApp, s => s.Contains("(RegistrationTypePage)"), "tap Back");
                Assert.Contains("(RegistrationTypePage)", lScreen);
            }

            // Back near the readers after a restart: with its code and keys gone the site is not
            // shown, and registering it again brings it back with new doors and no events.
            using (AppSession lApp = new AppSession(Readers, null, lData))
            {
                string lScreen = Until(lApp, s => s.Contains("(RegistrationTypePage)"), "wait 3");
                Assert.Contains("(RegistrationTypePage)", lScreen);
                Assert.DoesNotContain("Head office", lScreen);
                Shows(lApp, "(AddUserRegistrationPage)", "tap Add manually");
                lApp.Run("type mRegistrationCodeEntry " + HeadOfficeCode);
                lScreen = Until(lApp, s => s.Contains("(MainPage)") && s.Contains("\"Head office\"") && Count(s, "door\"") >= 2, "tap mSaveButton");
                Assert.Contains("\"Front door\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                lScreen = Until(lApp, s => s.Contains("(EventPage)"), "tap list_blue.png");
                Assert.DoesNotContain("- item 1", lScreen);
            }
        }

        [Fact]
        public void DeletingAllSitesRemovesEverySiteAndTheShowPinnedDoorsOnlyChoice()
        {
            using (AppSession lApp = Registered())
            {
                OpenPreferences(lApp);
                Shows(lApp, "mShowPinnedDoorsOnlyEnabledCheckBox: check on", "check mShowPinnedDoorsOnlyEnabledCheckBox on");
                lApp.Run("away front", "away back", "away garage");
                string lScreen = Shows(lApp, "(DeleteSitePage)", "tap mDeleteSiteButton");
                Assert.DoesNotContain("(disabled)", lScreen);
                lScreen = Shows(lApp, "-- dialog: Delete all sites --", "tap mEraseAllButton");
                lScreen = Until(lApp, s => !s.Contains("-- dialog") && s.Contains("(disabled)"), "answer Yes");
                Assert.Contains("mEraseAllButton: button \"Delete all sites\" (disabled)", lScreen);
                Assert.Contains("mDeleteButton: button \"Delete\" (disabled)", lScreen);
                Assert.DoesNotContain("Head office", lScreen);

                lScreen = Until(lApp, s => s.Contains("(PreferencePage)"), "tap Back");
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check off", lScreen);
                lScreen = Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                Assert.DoesNotContain("\"Head office\"", lScreen);
                // With no site left, MainPage asks for a registration again.
                lScreen = Until(lApp, s => s.Contains("(RegistrationTypePage)"), "tap Back");
                Assert.Contains("(RegistrationTypePage)", lScreen);
            }
        }

        [Fact]
        public void FrenchChosenInTheLanguagePickerChangesTheTextsAndIsKeptAfterARestart()
        {
            string lData;
            using (AppSession lApp = Registered())
            {
                lData = lApp.DataFolder;
                OpenPreferences(lApp);
                string lScreen = Shows(lApp, "(LanguagePage)", "tap mDefaultLanguageButton");
                Assert.Contains("mLanguagePicker: picker [English | français]", lScreen);
                lApp.Run("pick mLanguagePicker français");
                lScreen = Until(lApp, s => s.Contains("(PreferencePage)"), "tap Back");
                Assert.Contains("mPreferencesLabel: \"Préférences\"", lScreen);
                lScreen = Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                Assert.Contains("mCredentialLabel: \"Mes identifiants\"", lScreen);
                lScreen = BackToMainPage(lApp, s => s.Contains("Recherche en cours..."));
                Assert.Contains("Recherche en cours...", lScreen);
            }

            using (AppSession lApp = new AppSession(Readers, null, lData))
            {
                string lScreen = Until(lApp, s => s.Contains("(MainPage)") && s.Contains("Recherche en cours..."), "screen");
                Assert.Contains("Recherche en cours...", lScreen);
                lScreen = OpenCredentials(lApp);
                Assert.Contains("mCredentialLabel: \"Mes identifiants\"", lScreen);
                Assert.Contains("mAbout: button \"À propos\"", lScreen);
            }
        }

        [Fact]
        public void TheLogsAreListedSearchedReloadedAndSentByEmail()
        {
            using (AppSession lApp = Registered())
            {
                OpenPreferences(lApp);
                string lScreen = Until(lApp, s => s.Contains("(LogPage)") && s.Contains("Door Label"), "tap mLogButton");
                Assert.Contains("\"Door Label", lScreen);
                Assert.Contains("\"Site Label", lScreen);

                lScreen = Until(lApp, s => !s.Contains("\"Site Label"), "type mSearchBar Door Label");
                Assert.Contains("\"Door Label", lScreen);
                Assert.DoesNotContain("\"Site Label", lScreen);
                Assert.Equal(Count(lScreen, "- item "), Count(lScreen.Substring(lScreen.IndexOf("- item ")), "\"Door Label"));

                lScreen = Until(lApp, s => s.Contains("\"Site Label"), "tap Reload log file");
                Assert.Contains("\"Site Label", lScreen);

                lScreen = Shows(lApp, "Email: ", "tap mSendLogButton");
                Assert.Contains("subject \"Dralelin BT: Logs\"", lScreen);
                Assert.Contains("attachments [Log-", lScreen);
                string lZip = Directory.GetFiles(Path.Combine(lApp.DataFolder, "zip"), "Log-*.zip").Single();
                using (ZipArchive lArchive = ZipFile.OpenRead(lZip))
                {
                    string[] lNames = lArchive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
                    Assert.Contains("txt/Log.txt", lNames);
                    Assert.Contains("txt/Device Information.txt", lNames);
                    Assert.Contains("txt/Site 0A-0B-0C-0D.txt", lNames);
                }
            }
        }

        [Fact]
        public void AboutHelpLinksBluetoothInformationAndLocationSettingsShowWhatTheyOpen()
        {
            using (AppSession lApp = Registered())
            {
                Shows(lApp, "Browser: the phone opens https://www.vendor.example/mobile-pass/", "tap mScanButtonHelp");

                // About, its link, and the help link of the preferences.
                OpenCredentials(lApp);
                string lScreen = Shows(lApp, "(AboutPage)", "tap mAbout");
                Assert.Contains("mVersionText: \"Version ", lScreen);
                Shows(lApp, "Browser: the phone opens https://www.vendor.example", "tap Vendor Worldwide");
                Until(lApp, s => s.Contains("(CredentialPage)"), "tap Back");
                Shows(lApp, "(PreferencePage)", "tap mConfigurationButton");
                Shows(lApp, "Browser: the phone opens https://www.vendor.example/help/", "tap mHyperlinkLabel");
                BackToMainPage(lApp, s => true);

                // Location off: the card explains it and Enable opens the phone's location settings.
                lScreen = Shows(lApp, "mOpenLocationSettingButton: button \"Enable\"", "location off");
                Assert.Contains("mLocationDisabledLabel", lScreen);
                lScreen = Shows(lApp, "-- dialog: Location service --", "tap mLocationDisabledImageButton");
                lApp.Run("answer OK");
                Shows(lApp, "StartActivity: the phone opens Intent { act=android.settings.LOCATION_SOURCE_SETTINGS", "tap mOpenLocationSettingButton");
                lScreen = Until(lApp, s => !s.Contains("mOpenLocationSettingButton"), "location on");
                Assert.DoesNotContain("mOpenLocationSettingButton", lScreen);

                // No reader in sight: the information button opens the Bluetooth information page.
                Shows(lApp, "mNoReaderInfoImageButton", "bluetooth off");
                Shows(lApp, "(BluetoothInformationPage)", "tap mNoReaderInfoImageButton");
                Shows(lApp, "(MainPage)", "tap Back");
            }
        }
    }
}
