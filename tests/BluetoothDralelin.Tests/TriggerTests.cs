using Xunit;

namespace BluetoothDralelin.Tests
{
    // The unlocking triggers (issue 10), each run through the started app as a user does: the site
    // is registered by its code, the door's trigger is chosen on its DoorPage, then the reader is
    // approached (`near`), a command is said (`say`) or a finger is put on the sensor (`finger`).
    public class TriggerTests
    {
        private const string KxFrontOpened = "Reader front: door \"Front door\" opened";
        private const string KxBackOpened = "Reader back: door \"Back door\" opened";
        private const string KxNothingListening = "(nothing is listening)";
        private const string KxNoFingerprintAsked = "(no fingerprint is asked)";

        // How the tests wait for the app to register the site: "wait 1" at most 5 times for the
        // registration page, at most 15 times for the site's doors.
        private static readonly Pace KxRegistrationPace = Pace.Times("wait 1", 5);
        private static readonly Pace KxDoorsPace = Pace.Times("wait 1", 15);

        // MainPage's credential icon (the fingerprint lets the user in, once a session), then the
        // site's row.
        private static string OpenSitePage(AppSession aApp)
        {
            string lScreen = aApp.Run("tap mCredentialImageButton");
            for (int i = 0; i < 10 && !lScreen.Contains("(CredentialPage)"); i++)
                lScreen = aApp.Run(lScreen.Contains("(AuthenticationPopupPage)") ? "finger ok" : "wait 1");
            Assert.Contains("(CredentialPage)", lScreen);
            string lSite = aApp.Run("tap " + ScreenText.InRow(aApp.WaitFor("Head office"), "Head office", "settings_blue.png"));
            Assert.Contains("(SitePage)", lSite);
            return aApp.WaitFor("\"Front door\"");
        }

        // The front door's DoorPage (SitePage's config icon of its row).
        private static string OpenFrontDoorPage(AppSession aApp, string aSitePage)
        {
            string lDoor = aApp.Run("tap " + ScreenText.InRow(aSitePage, "Front door", "config.png"));
            Assert.Contains("(DoorPage)", lDoor);
            Assert.Contains("Front door", lDoor);
            return lDoor;
        }

        // The front door's trigger chosen on its DoorPage (aRow: the trigger's row), then back to MainPage.
        private static string SetFrontDoorTrigger(AppSession aApp, string aRow, string aRadio)
        {
            OpenFrontDoorPage(aApp, OpenSitePage(aApp));
            string lChosen = aApp.Run("tap " + aRow);
            Assert.Contains(aRadio + ": radio \"\" on", lChosen);
            Assert.Contains("(SitePage)", aApp.Run("tap Back"));
            Assert.Contains("(CredentialPage)", aApp.Run("tap Back"));
            string lMain = aApp.Run("tap Back");
            Assert.Contains("(MainPage)", lMain);
            return lChosen;
        }

        [Fact]
        public void APinnedAutomaticDoorOpensByItselfOncePerApproach()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxRegistrationPace, KxDoorsPace, "Front door");

                // Far from the front door (signal 2%, under the door's minimum of 20%).
                lApp.Run("near front -99");
                SetFrontDoorTrigger(lApp, "mAutomaticStackLayout", "mAutomaticRadioButton");
                string lMain = lApp.WaitFor("[pin.png]");
                Assert.Contains("[pin.png]", lMain);
                Assert.Contains("auto", lMain);
                Assert.DoesNotContain(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 1, lMain));

                // Approaching: 80% reaches the minimum and the door opens by itself, once.
                Assert.Contains(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 10, lApp.Run("near front -60")));
                Assert.DoesNotContain(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 3));

                // Walking away and coming back close (100%): it opens again, once.
                lApp.Run("near front -99", "wait 2");
                Assert.Contains(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 10, lApp.Run("near front -40")));
                Assert.DoesNotContain(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 2));
            }
        }

        [Fact]
        public void SayingADoorCommandShowsTheHeardTextAndOpensTheVoiceDoor()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxRegistrationPace, KxDoorsPace, "Front door");
                SetFrontDoorTrigger(lApp, "mVoiceLayout", "mVoiceRadioButton");

                // The microphone listens once a voice door is in reach; what it hears is shown.
                string lHeard = lApp.Run("say hello there");
                for (int i = 0; i < 10 && lHeard.StartsWith(KxNothingListening); i++)
                    lHeard = lApp.Run("wait 1", "say hello there");
                Assert.Contains("mSpeechLabel: \"hello there\"", lHeard);
                Assert.Contains("mMicrophoneImage: [voice.png]", lHeard);
                Assert.DoesNotContain(KxFrontOpened, lHeard);

                // A door command opens the voice door (and not the touch one).
                string lSaid = lApp.Run("say please open door");
                Assert.DoesNotContain(KxNothingListening, lSaid);
                string lOpened = lApp.CollectUntil(KxFrontOpened, 10, lSaid);
                Assert.Contains(KxFrontOpened, lOpened);
                Assert.DoesNotContain(KxBackOpened, lOpened + lApp.Run("wait 1"));
                Assert.DoesNotContain("Unhandled exception", lOpened + lApp.Screen);
            }
        }

        [Fact]
        public void ABiometricDoorAsksForTheFingerprintFirstAndIsUnavailableWithoutBiometrics()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.RegisterHeadOffice(KxRegistrationPace, KxDoorsPace, "Front door");
                string lChosen = SetFrontDoorTrigger(lApp, "mBiometricStackLayout", "mBiometricRadioButton");
                Assert.Contains("mBiometricImage: [fingerprint.png]", lChosen);
                lApp.WaitFor("fingerprint.png");

                // A tap asks for the fingerprint; a wrong finger does not open.
                string lAsked = lApp.Run("tap Front door");
                Assert.Contains("(AuthenticationPopupPage)", lAsked);
                Assert.DoesNotContain(KxFrontOpened, lAsked);
                string lFailed = lApp.Run("finger fail");
                Assert.DoesNotContain(KxNoFingerprintAsked, lFailed);
                Assert.DoesNotContain("(AuthenticationPopupPage)", lFailed);
                Assert.DoesNotContain(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 3, lFailed));

                // The right finger opens it.
                Assert.Contains("(AuthenticationPopupPage)", lApp.Run("tap Front door"));
                string lOk = lApp.Run("finger ok");
                Assert.DoesNotContain(KxNoFingerprintAsked, lOk);
                Assert.Contains(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 10, lOk));

                // The phone's biometrics are removed (in its settings, away from the app): the
                // trigger is unavailable on DoorPage, its icon greyed though it is the door's choice.
                OpenSitePage(lApp);
                lApp.Run("finger off", "sleep", "resume");
                string lDoor = OpenFrontDoorPage(lApp, lApp.WaitFor("(SitePage)"));
                Assert.Contains("mBiometricRadioButton: radio \"\" on", lDoor);
                Assert.Contains("mBiometricImage: [fingerprintbw.png]", lDoor);
            }
        }
    }
}
