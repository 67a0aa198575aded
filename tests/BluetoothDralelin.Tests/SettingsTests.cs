/*
 * Drives the started app through the site, door and preference screens with simulated readers and
 * checks the screen text the session reports. Each test opens its own AppSession in a using block
 * and registers the head office with RegisterHeadOffice. It then sends text commands such as taps,
 * waits and reader moves, and waits on Until or Shows for a matching screen string. The private
 * helpers chain those commands into navigation: OpenCredentials comes before OpenSitePage and
 * OpenPreferences, and BackToMainPage returns with Back taps. The only shared state is the static
 * KxPace handed to every wait.
 */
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
        // How the tests wait for the app: "wait 0.5" at most 30 times.
        private static readonly Pace KxPace = Pace.Times("wait 0.5", 30);

        /// <summary>
        /// Asserts that the first ordinal occurrence of aFirst comes earlier in the screen text
        /// than that of aSecond. A missing string also fails, and the failure message carries the
        /// whole screen. For example, with "Front door" at index 40 and "Back door" at 90,
        /// Before(screen, front, back) passes and the reverse call fails.
        /// </summary>
        private static void Before(string aScreen, string aFirst, string aSecond)
        {
            int lFirst = aScreen.IndexOf(aFirst, StringComparison.Ordinal);
            int lSecond = aScreen.IndexOf(aSecond, StringComparison.Ordinal);
            // Both indexes must be non-negative before they are compared, because IndexOf gives -1
            // for an absent string and -1 would otherwise count as earlier than any real position.
            Assert.True(lFirst >= 0 && lSecond >= 0 && lFirst < lSecond, aFirst + " should show before " + aSecond + ":\n" + aScreen);
        }

        // MainPage's credential button, then the fingerprint, gives "My credentials".
        private static string OpenCredentials(AppSession aApp)
        {
            // The credential button can lead through the fingerprint popup or straight to
            // CredentialPage, as it does once biometrics are off, so the wait accepts either
            // screen.
            string lScreen = aApp.Until(s => s.Contains("(AuthenticationPopupPage)") || s.Contains("(CredentialPage)"), KxPace, "tap mCredentialImageButton");
            // When the popup shows, the wait after the fingerprint also requires the popup marker
            // to be gone, so callers get the page itself rather than the page under a popup.
            if (lScreen.Contains("(AuthenticationPopupPage)"))
                lScreen = aApp.Until(s => s.Contains("(CredentialPage)") && !s.Contains("-- popup --"), KxPace, "finger ok");
            // Fails here if neither path reached CredentialPage, so every caller can rely on
            // starting from that page.
            Assert.Contains("(CredentialPage)", lScreen);
            return lScreen;
        }

        /// <summary>
        /// Reaches SitePage from the credentials page and returns only once both "Back door" and
        /// "Front door" are listed. It therefore fits only while the site still has both doors, and
        /// its result can be searched for their rows.
        /// </summary>
        private static string OpenSitePage(AppSession aApp)
        {
            string lScreen = OpenCredentials(aApp);
            // The tap target is built by ScreenText.InRow from the row holding "Head office" and
            // its settings_blue.png icon, so it depends on the credentials screen just read.
            lScreen = aApp.Shows("(SitePage)", KxPace, "tap " + ScreenText.InRow(lScreen, "Head office", "settings_blue.png"));
            return aApp.Until(s => s.Contains("\"Back door\"") && s.Contains("\"Front door\""), KxPace, "screen");
        }

        private static string OpenDoorPage(AppSession aApp, string aSitePage, string aDoor)
        {
            // The wait needs DoorPage, the requested door's title and the slider label together,
            // so a door page showing another door, or one not yet filled, is not accepted.
            // aSitePage must be a SitePage screen that holds aDoor's row with its config.png icon.
            return aApp.Until(s => s.Contains("(DoorPage)") && s.Contains("mDoorTitleLabel: \"" + aDoor + "\"") && s.Contains("mSliderLabel"), KxPace,
                "tap " + ScreenText.InRow(aSitePage, aDoor, "config.png"));
        }

        private static string OpenPreferences(AppSession aApp)
        {
            // Preferences are reached through the credentials page. Its screen is discarded
            // because the next tap names mConfigurationButton directly.
            OpenCredentials(aApp);
            return aApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
        }

        // Back from the pages above MainPage until MainPage shows, then until aDone holds there.
        private static string BackToMainPage(AppSession aApp, Func<string, bool> aDone)
        {
            // At most five Back taps are sent, and none when MainPage already shows. Each Until
            // here accepts any screen, so it only paces the taps.
            for (int i = 0; i < 5 && !aApp.Screen.Contains("(MainPage)"); i++)
                aApp.Until(s => true, KxPace, "tap Back");
            // aDone lets callers wait for MainPage to catch up with a change, such as pins or
            // order, before they assert on the returned screen.
            return aApp.Until(s => s.Contains("(MainPage)") && aDone(s), KxPace, "screen");
        }

        [Fact]
        public void TheSitePageListsItsDoorsPinsReordersAndDeletesThemAndMainPageFollows()
        {
            // The using block disposes the session when the test ends, even when an assertion
            // throws.
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                // The door names passed are the ones the registration expects to see, and the
                // steps below use them to find rows.
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");

                // Unpinned doors by name.
                string lScreen = OpenSitePage(lApp);
                Assert.Contains("mTitleLabel: \"Head office\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                Before(lScreen, "\"Back door\"", "\"Front door\"");

                // Pinned doors first, in the order they were pinned.
                lScreen = lApp.Until(s => ScreenText.Count(s, "[pin.png]") == 1, KxPace, "tap " + ScreenText.InRow(lScreen, "Front door", "unpin.png"));
                // Front door now leads with one pin, although Back door comes first by name.
                Before(lScreen, "\"Front door\"", "\"Back door\"");
                // Tapping unpin.png in a row pins that door and the row then shows pin.png, which
                // is what the count waits on. Front door stays first as the earlier pin.
                lScreen = lApp.Until(s => ScreenText.Count(s, "[pin.png]") == 2, KxPace, "tap " + ScreenText.InRow(lScreen, "Back door", "unpin.png"));
                Before(lScreen, "\"Front door\"", "\"Back door\"");

                // MainPage shows both doors pinned, in that order, though the back door's signal is weaker.
                lScreen = BackToMainPage(lApp, s => ScreenText.Count(s, "[pin.png]") == 2 && s.IndexOf("\"Front door\"") < s.IndexOf("\"Back door\""));
                Assert.Equal(2, ScreenText.Count(lScreen, "[pin.png]"));
                Before(lScreen, "\"Front door\"", "\"Back door\"");

                // Opened again (and back from a door's page), dragging the back door onto the
                // front door swaps them once.
                lScreen = OpenSitePage(lApp);
                // The door page's screen is not needed. Only the round trip to it and back to
                // SitePage matters before the drag.
                OpenDoorPage(lApp, lScreen, "Front door");
                lScreen = lApp.Until(s => s.Contains("(SitePage)"), KxPace, "tap Back");
                // After the swap, Back door precedes Front door and both keep their pins, as the
                // count of 2 below checks.
                lScreen = lApp.Until(s => s.IndexOf("\"Back door\"") < s.IndexOf("\"Front door\""), KxPace, "drag Back door onto Front door");
                Before(lScreen, "\"Back door\"", "\"Front door\"");
                Assert.Equal(2, ScreenText.Count(lScreen, "[pin.png]"));

                // MainPage must show the swapped order as well, still with both pins.
                lScreen = BackToMainPage(lApp, s => ScreenText.Count(s, "[pin.png]") == 2 && s.IndexOf("\"Back door\"") < s.IndexOf("\"Front door\""));
                Assert.Equal(2, ScreenText.Count(lScreen, "[pin.png]"));
                Before(lScreen, "\"Back door\"", "\"Front door\"");

                // Unpin the front door and delete the back door (its reader out of range).
                lApp.Run("away back");
                lScreen = OpenSitePage(lApp);
                Before(lScreen, "\"Back door\"", "\"Front door\"");
                // Tapping pin.png on a pinned row unpins it, which leaves the single pin of Back
                // door.
                lScreen = lApp.Until(s => ScreenText.Count(s, "[pin.png]") == 1, KxPace, "tap " + ScreenText.InRow(lScreen, "Front door", "pin.png"));
                // This InRow call takes a third string, [hold: Delete], along with the Delete
                // action. The wait ends when Back door's row is gone.
                lScreen = lApp.Until(s => !s.Contains("\"Back door\""), KxPace, "tap " + ScreenText.InRow(lScreen, "Back door", "Delete", "[hold: Delete]"));
                Assert.Contains("\"Front door\"", lScreen);
                // No pin is left, because Front door was unpinned and the pinned Back door was
                // deleted.
                Assert.DoesNotContain("[pin.png]", lScreen);

                // MainPage drops the deleted door but keeps Front door.
                lScreen = BackToMainPage(lApp, s => !s.Contains("\"Back door\"") && s.Contains("\"Front door\""));
                Assert.DoesNotContain("\"Back door\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                Assert.Contains("\"Front door\"", lScreen);
            }
        }

        [Fact]
        public void TheDoorPageSetsTriggerDistanceAndPairingAppliesThemToAllDoorsAndMainPageUsesThem()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");

                // A phone without biometrics (the app checks again when it comes back).
                OpenCredentials(lApp);
                // Biometrics are turned off while on the credentials page, then the app sleeps and
                // resumes so the new state is picked up before the door page is read.
                lApp.Run("finger off", "sleep", "resume");
                string lScreen = OpenSitePage(lApp);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                // A new door starts with the touch trigger, pairing off and a 20% distance. Only
                // Biometric is greyed, matching the finger off state.
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
                Assert.Contains("mBiometricLabel: \"Biometric\" (greyed)", lScreen);
                Assert.DoesNotContain("mNFCLabel: \"NFC\" (greyed)", lScreen);
                Assert.DoesNotContain("mAutomaticLabel: \"Automatic\" (greyed)", lScreen);
                Assert.DoesNotContain("mVoiceLabel: \"Voice\" (greyed)", lScreen);
                Assert.Contains("mPairingEnabledCheckBox: check off", lScreen);
                Assert.Contains("mSliderLabel: \"20%\"", lScreen);
                // The RSSIBarColor_NN element with a border is the marked bar. At 20% it is the 30
                // bar, and the 65% set below moves it to the 70 bar.
                Assert.Contains("RSSIBarColor_30: button \"\" (border", lScreen);

                // NFC, a distance of 65% (the mark moves to the 60-70 bar) and pairing.
                lScreen = lApp.Shows("mNFCRadioButton: radio \"\" on", KxPace, "tap mNFCStackLayout");
                Assert.Contains("mNFCImage: [nfcscan.png]", lScreen);
                Assert.Contains("mTouchRadioButton: radio \"\" off", lScreen);
                lScreen = lApp.Shows("mSliderLabel: \"65%\"", KxPace, "slide RSSISlider 65");
                Assert.Contains("RSSIBarColor_70: button \"\" (border", lScreen);
                Assert.DoesNotContain("RSSIBarColor_30: button \"\" (border", lScreen);
                lApp.Shows("mPairingEnabledCheckBox: check on", KxPace, "check mPairingEnabledCheckBox on");

                // Apply to all doors, after confirming.
                lScreen = lApp.Shows("-- dialog:", KxPace, "tap mApplyAll");
                Assert.Contains("[Yes] [No]", lScreen);
                lApp.Run("answer Yes");

                // The back door got the trigger and the distance, not the pairing.
                lScreen = lApp.Until(s => s.Contains("(SitePage)") && ScreenText.Count(s, "[nfcscan.png]") == 2, KxPace, "tap Back");
                Assert.Equal(2, ScreenText.Count(lScreen, "[nfcscan.png]"));
                lScreen = OpenDoorPage(lApp, lScreen, "Back door");
                Assert.Contains("mNFCRadioButton: radio \"\" on", lScreen);
                Assert.Contains("mSliderLabel: \"65%\"", lScreen);
                // Pairing is not copied by apply-to-all, so the back door stays off while the
                // front door, checked next, keeps it on.
                Assert.Contains("mPairingEnabledCheckBox: check off", lScreen);
                lScreen = lApp.Until(s => s.Contains("(SitePage)"), KxPace, "tap Back");
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mPairingEnabledCheckBox: check on", lScreen);
                Assert.Contains("mSliderLabel: \"65%\"", lScreen);

                // MainPage opens both doors by NFC now, and only the front door (90%) is near
                // enough: the back door (50%) is greyed.
                lScreen = BackToMainPage(lApp, s => s.Contains("button [nfcscan.png]") && s.Contains("\"Back door\" (greyed)"));
                // The returned tap targets are unused here; the greyed back door's row carries
                // nfcscanbw.png instead of nfcscan.png.
                ScreenText.InRow(lScreen, "Front door", "nfcscan.png", "button [nfcscan.png]");
                ScreenText.InRow(lScreen, "Back door", "nfcscanbw.png", "button [nfcscanbw.png]");
                // No door on MainPage keeps the touch trigger.
                Assert.DoesNotContain("button [touch.png]", lScreen);
            }
        }

        [Fact]
        public void ADoorWithTwoReadersCannotKeepAutomaticOrVoice()
        {
            // The front door has a second reader on its other side.
            string lReaders = AppSession.ReadersFile(File.ReadAllText(AppSession.SampleReaders).TrimEnd().TrimEnd(']') + @",
  {
    ""Name"": ""inside"", ""DeviceId"": ""6f1c0001-0000-4000-8000-000000000004"", ""Rssi"": -60,
    ""Site"": ""0A0B0C0D"", ""Module"": ""11223344"", ""ObjectId"": 1, ""DoorSide"": 1, ""ReaderSerial"": ""A0000003"",
    ""Door"": ""Front door"", ""SiteLabel"": ""Head office"", ""Partition"": ""Lobby"", ""Sequence"": 4,
    ""RegistrationCode"": ""0A0B0C0D1122334455667788"", ""MasterKey"": ""00112233445566778899AABBCCDDEEFF"",
    ""Token"": ""TOKEN00000000001"", ""Licences"": 5
  }
]");
            // lReaders is the sample readers file with trailing whitespace and its closing bracket
            // trimmed, so the text ends inside the JSON array, plus one more reader object and a
            // new closing bracket, passed through AppSession.ReadersFile. The added reader belongs
            // to Front door with DoorSide 1 and the Lobby partition.
            using (AppSession lApp = new AppSession(lReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");

                // Both readers' sides are known once both are found: each row shows its partition.
                string lScreen = lApp.Until(s => ScreenText.Count(s, "\"Front door\"") == 2 && s.Contains("\"Lobby\""), KxPace, "screen");
                Assert.Contains("\"Lobby\"", lScreen);
                // A tap is taken only once the previous opening has let go of the connection.
                lApp.Shows("Reader front: door \"Front door\" opened", KxPace, "tap Front door");
                // The second tap names Front door 2, and each tap waits for the opening message of
                // its own reader, front and then inside.
                lApp.Shows("Reader inside: door \"Front door\" opened", KxPace, "wait 5", "tap Front door 2");
                lApp.Until(s => s.Contains("\"Lobby\""), KxPace, "screen");

                lScreen = OpenSitePage(lApp);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                // With two readers, Automatic and Voice are greyed while NFC stays available.
                Assert.Contains("mAutomaticLabel: \"Automatic\" (greyed)", lScreen);
                Assert.Contains("mVoiceLabel: \"Voice\" (greyed)", lScreen);
                Assert.DoesNotContain("mNFCLabel: \"NFC\" (greyed)", lScreen);

                // Automatic can be picked, but leaving the page puts the door back to touch; so for voice.
                lApp.Shows("mAutomaticRadioButton: radio \"\" on", KxPace, "tap mAutomaticStackLayout");
                lScreen = lApp.Until(s => s.Contains("(SitePage)"), KxPace, "tap Back");
                Assert.DoesNotContain("[auto.png]", lScreen);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
                // Voice is picked through mVoiceLayout, and in the same way the door falls back to
                // touch, with no voice.png on SitePage.
                lApp.Shows("mVoiceRadioButton: radio \"\" on", KxPace, "tap mVoiceLayout");
                lScreen = lApp.Until(s => s.Contains("(SitePage)"), KxPace, "tap Back");
                Assert.DoesNotContain("[voice.png]", lScreen);
                lScreen = OpenDoorPage(lApp, lScreen, "Front door");
                Assert.Contains("mTouchRadioButton: radio \"\" on", lScreen);
            }
        }

        [Fact]
        public void TheEventsOfASiteShowNewestFirst()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                // Each door is opened once, which gives two events for the site.
                lApp.Shows("door \"Front door\" opened", KxPace, "tap Front door");
                // A tap is taken only once the front door's opening has let go of the connection.
                lApp.Run("wait 5");
                lApp.Shows("door \"Back door\" opened", KxPace, "tap Back door");
                lApp.Run("wait 2");
                // The EventPage wait needs a second item, so both openings are listed before the
                // order is checked.
                string lScreen = lApp.Until(s => s.Contains("(EventPage)") && s.Contains("- item 2"), KxPace, "tap list_blue.png");
                Assert.Contains("mTitleLabel: \"Events\"", lScreen);
                // The expected layout is item 1 with Back door, then item 2 with Front door, so
                // the later opening comes first.
                Before(lScreen, "- item 1", "\"Back door\"");
                Before(lScreen, "\"Back door\"", "- item 2");
                Before(lScreen, "- item 2", "\"Front door\"");
                // Only the two openings are listed.
                Assert.DoesNotContain("- item 3", lScreen);
                lApp.Shows("(MainPage)", KxPace, "tap Back");
            }
        }

        [Fact]
        public void ShowPinnedDoorsOnlyHidesTheOtherDoorsOnMainPage()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                string lScreen = OpenSitePage(lApp);
                // Only Front door is pinned, so it is the one door the option should keep.
                lApp.Until(s => ScreenText.Count(s, "[pin.png]") == 1, KxPace, "tap " + ScreenText.InRow(lScreen, "Front door", "unpin.png"));
                // Back from SitePage lands on CredentialPage, where mConfigurationButton opens
                // preferences without going through OpenPreferences.
                lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                lScreen = lApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check off", lScreen);
                lApp.Shows("mShowPinnedDoorsOnlyEnabledCheckBox: check on", KxPace, "check mShowPinnedDoorsOnlyEnabledCheckBox on");

                lScreen = BackToMainPage(lApp, s => s.Contains("\"Front door\"") && !s.Contains("\"Back door\""));
                Assert.Contains("\"Front door\"", lScreen);
                Assert.DoesNotContain("\"Back door\"", lScreen);
                // A further wait of 3 must still not bring Back door back, so the hiding holds
                // while its reader stays in range.
                Assert.DoesNotContain("\"Back door\"", lApp.Run("wait 3"));

                // Off again: the other doors come back.
                lScreen = OpenPreferences(lApp);
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check on", lScreen);
                // Unchecking uses a tap on the label text Show pinned doors only rather than the
                // check command used to turn it on.
                lApp.Shows("mShowPinnedDoorsOnlyEnabledCheckBox: check off", KxPace, "tap Show pinned doors only");
                lScreen = BackToMainPage(lApp, s => s.Contains("\"Front door\"") && s.Contains("\"Back door\""));
                Assert.Contains("\"Back door\"", lScreen);
            }
        }

        [Fact]
        public void DeletingASiteRemovesItsCodeKeysDoorsReadersAndEvents()
        {
            string lData;
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                // The data folder is kept so the second session, started on the same folder, sees
                // what this one left behind.
                lData = lApp.DataFolder;
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                lApp.Shows("door \"Front door\" opened", KxPace, "tap Front door");
                string lScreen = OpenSitePage(lApp);
                lApp.Until(s => ScreenText.Count(s, "[pin.png]") == 1, KxPace, "tap " + ScreenText.InRow(lScreen, "Front door", "unpin.png"));

                // Away from the readers, the site is deleted after confirming.
                lApp.Run("away front", "away back", "away garage");
                lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                lApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
                lScreen = lApp.Shows("(DeleteSitePage)", KxPace, "tap mDeleteSiteButton");
                // Head office is looked for only after mSitePicker. If mSitePicker were absent,
                // IndexOf would give -1 and Substring would throw, failing the test.
                Assert.Contains("Head office", lScreen.Substring(lScreen.IndexOf("mSitePicker")));
                lApp.Run("pick mSitePicker Head office");
                lScreen = lApp.Shows("-- dialog: Delete site --", KxPace, "tap mDeleteButton");
                Assert.Contains("[Yes] [No]", lScreen);
                // The wait needs the dialog closed and Head office gone from the picker.
                lScreen = lApp.Until(s => !s.Contains("-- dialog") && !s.Contains("Head office"), KxPace, "answer Yes");
                Assert.DoesNotContain("Head office", lScreen);

                lApp.Until(s => s.Contains("(PreferencePage)"), KxPace, "tap Back");
                lScreen = lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                Assert.DoesNotContain("\"Head office\"", lScreen);
                // With no site left, MainPage asks for a registration again.
                lScreen = lApp.Until(s => s.Contains("(RegistrationTypePage)"), KxPace, "tap Back");
                Assert.Contains("(RegistrationTypePage)", lScreen);
            }

            // Back near the readers after a restart: with its code and keys gone the site is not
            // shown, and registering it again brings it back with new doors and no events.
            using (AppSession lApp = new AppSession(AppSession.SampleReaders, null, lData))
            {
                // After the restart, the readers are in range again, yet Head office is not
                // offered without registering.
                string lScreen = lApp.Until(s => s.Contains("(RegistrationTypePage)"), KxPace, "wait 3");
                Assert.Contains("(RegistrationTypePage)", lScreen);
                Assert.DoesNotContain("Head office", lScreen);
                lScreen = lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                Assert.Contains("\"Front door\"", lScreen);
                Assert.DoesNotContain("[pin.png]", lScreen);
                lScreen = lApp.Until(s => s.Contains("(EventPage)"), KxPace, "tap list_blue.png");
                // The registered-again site has no events from before the delete.
                Assert.DoesNotContain("- item 1", lScreen);
            }
        }

        [Fact]
        public void DeletingAllSitesRemovesEverySiteAndTheShowPinnedDoorsOnlyChoice()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                OpenPreferences(lApp);
                lApp.Shows("mShowPinnedDoorsOnlyEnabledCheckBox: check on", KxPace, "check mShowPinnedDoorsOnlyEnabledCheckBox on");
                lApp.Run("away front", "away back", "away garage");
                // OpenPreferences left PreferencePage showing, so mDeleteSiteButton is tapped
                // directly.
                string lScreen = lApp.Shows("(DeleteSitePage)", KxPace, "tap mDeleteSiteButton");
                // Before the erase nothing on DeleteSitePage is disabled, and afterwards both
                // buttons are, with no site left to pick.
                Assert.DoesNotContain("(disabled)", lScreen);
                lScreen = lApp.Shows("-- dialog: Delete all sites --", KxPace, "tap mEraseAllButton");
                lScreen = lApp.Until(s => !s.Contains("-- dialog") && s.Contains("(disabled)"), KxPace, "answer Yes");
                Assert.Contains("mEraseAllButton: button \"Delete all sites\" (disabled)", lScreen);
                Assert.Contains("mDeleteButton: button \"Delete\" (disabled)", lScreen);
                Assert.DoesNotContain("Head office", lScreen);

                lScreen = lApp.Until(s => s.Contains("(PreferencePage)"), KxPace, "tap Back");
                // Erasing all sites also resets the show-pinned-doors-only choice that was turned
                // on above.
                Assert.Contains("mShowPinnedDoorsOnlyEnabledCheckBox: check off", lScreen);
                lScreen = lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                Assert.DoesNotContain("\"Head office\"", lScreen);
                // With no site left, MainPage asks for a registration again.
                lScreen = lApp.Until(s => s.Contains("(RegistrationTypePage)"), KxPace, "tap Back");
                Assert.Contains("(RegistrationTypePage)", lScreen);
            }
        }

        [Fact]
        public void FrenchChosenInTheLanguagePickerChangesTheTextsAndIsKeptAfterARestart()
        {
            string lData;
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                // The data folder is kept so the restart below reads the stored language.
                lData = lApp.DataFolder;
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                OpenPreferences(lApp);
                string lScreen = lApp.Shows("(LanguagePage)", KxPace, "tap mDefaultLanguageButton");
                Assert.Contains("mLanguagePicker: picker [English | français]", lScreen);
                // Picking français must change texts on every page passed on the way back, as the
                // checks below show.
                lApp.Run("pick mLanguagePicker français");
                lScreen = lApp.Until(s => s.Contains("(PreferencePage)"), KxPace, "tap Back");
                Assert.Contains("mPreferencesLabel: \"Préférences\"", lScreen);
                lScreen = lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                Assert.Contains("mCredentialLabel: \"Mes identifiants\"", lScreen);
                lScreen = BackToMainPage(lApp, s => s.Contains("Recherche en cours..."));
                Assert.Contains("Recherche en cours...", lScreen);
            }

            // A new session on the same data folder opens straight in French, without picking
            // again.
            using (AppSession lApp = new AppSession(AppSession.SampleReaders, null, lData))
            {
                string lScreen = lApp.Until(s => s.Contains("(MainPage)") && s.Contains("Recherche en cours..."), KxPace, "screen");
                Assert.Contains("Recherche en cours...", lScreen);
                lScreen = OpenCredentials(lApp);
                Assert.Contains("mCredentialLabel: \"Mes identifiants\"", lScreen);
                Assert.Contains("mAbout: button \"À propos\"", lScreen);
            }
        }

        [Fact]
        public void TheLogsAreListedSearchedReloadedAndSentByEmail()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                OpenPreferences(lApp);
                string lScreen = lApp.Until(s => s.Contains("(LogPage)") && s.Contains("Door Label"), KxPace, "tap mLogButton");
                Assert.Contains("\"Door Label", lScreen);
                Assert.Contains("\"Site Label", lScreen);

                // Typing into the search bar filters the list until no Site Label entry is left.
                lScreen = lApp.Until(s => !s.Contains("\"Site Label"), KxPace, "type mSearchBar Door Label");
                Assert.Contains("\"Door Label", lScreen);
                Assert.DoesNotContain("\"Site Label", lScreen);
                // The second count starts at the first item, so text above the list is left out.
                // For example, with 3 items each showing one Door Label entry, both counts are 3.
                Assert.Equal(ScreenText.Count(lScreen, "- item "), ScreenText.Count(lScreen.Substring(lScreen.IndexOf("- item ")), "\"Door Label"));

                // Reloading the log file clears the filter, and the Site Label entries come back.
                lScreen = lApp.Until(s => s.Contains("\"Site Label"), KxPace, "tap Reload log file");
                Assert.Contains("\"Site Label", lScreen);

                lScreen = lApp.Shows("Email: ", KxPace, "tap mSendLogButton");
                Assert.Contains("subject \"Dralelin BT: Logs\"", lScreen);
                Assert.Contains("attachments [Log-", lScreen);
                // Single requires exactly one Log-*.zip in the data folder's zip subfolder and
                // throws otherwise.
                string lZip = Directory.GetFiles(Path.Combine(lApp.DataFolder, "zip"), "Log-*.zip").Single();
                using (ZipArchive lArchive = ZipFile.OpenRead(lZip))
                {
                    // Entry names are turned to forward slashes, so the checks hold whichever
                    // separator the archive used.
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
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door", "Back door");
                // Each link tap is checked through the browser message the session reports.
                lApp.Shows("Browser: the phone opens https://www.vendor.example/mobile-pass/", KxPace, "tap mScanButtonHelp");

                // About, its link, and the help link of the preferences.
                OpenCredentials(lApp);
                string lScreen = lApp.Shows("(AboutPage)", KxPace, "tap mAbout");
                Assert.Contains("mVersionText: \"Version ", lScreen);
                lApp.Shows("Browser: the phone opens https://www.vendor.example", KxPace, "tap Vendor Worldwide");
                lApp.Until(s => s.Contains("(CredentialPage)"), KxPace, "tap Back");
                lApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
                lApp.Shows("Browser: the phone opens https://www.vendor.example/help/", KxPace, "tap mHyperlinkLabel");
                // With a predicate that is always true, this returns as soon as MainPage shows.
                BackToMainPage(lApp, s => true);

                // Location off: the card explains it and Enable opens the phone's location settings.
                lScreen = lApp.Shows("mOpenLocationSettingButton: button \"Enable\"", KxPace, "location off");
                Assert.Contains("mLocationDisabledLabel", lScreen);
                // The information dialog must be answered OK before Enable is tapped.
                lScreen = lApp.Shows("-- dialog: Location service --", KxPace, "tap mLocationDisabledImageButton");
                lApp.Run("answer OK");
                lApp.Shows("StartActivity: the phone opens Intent { act=android.settings.LOCATION_SOURCE_SETTINGS", KxPace, "tap mOpenLocationSettingButton");
                lScreen = lApp.Until(s => !s.Contains("mOpenLocationSettingButton"), KxPace, "location on");
                Assert.DoesNotContain("mOpenLocationSettingButton", lScreen);

                // No reader in sight: the information button opens the Bluetooth information page.
                lApp.Shows("mNoReaderInfoImageButton", KxPace, "bluetooth off");
                lApp.Shows("(BluetoothInformationPage)", KxPace, "tap mNoReaderInfoImageButton");
                lApp.Shows("(MainPage)", KxPace, "tap Back");
            }
        }
    }
}
