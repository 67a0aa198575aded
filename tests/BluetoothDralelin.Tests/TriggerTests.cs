using System;
using System.IO;
using System.Text;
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

        private static string Readers
        {
            get { return Path.Combine(AppContext.BaseDirectory, "readers.sample.json"); }
        }

        // Repeats "wait 1" until the screen holds aText, for at most aSeconds; gives the last screen.
        private static string WaitFor(AppSession aApp, string aText, int aSeconds = 10)
        {
            for (int i = 0; i < aSeconds && !aApp.Screen.Contains(aText); i++)
                aApp.Run("wait 1");
            return aApp.Screen;
        }

        // aSeen and everything shown from now on (the screens and what the readers printed), until
        // aText was shown or aSeconds have passed.
        private static string CollectUntil(AppSession aApp, string aText, int aSeconds = 10, string aSeen = "")
        {
            StringBuilder lSeen = new StringBuilder(aSeen);
            for (int i = 0; i < aSeconds && !lSeen.ToString().Contains(aText); i++)
                lSeen.AppendLine().Append(aApp.Run("wait 1"));
            return lSeen.ToString();
        }

        // Which of the views called aName sits in the row that shows aLabel ("name n" for the host).
        private static string InRow(string aScreen, string aName, string aLabel)
        {
            int lEnd = aScreen.IndexOf(aName, aScreen.IndexOf(aLabel, StringComparison.Ordinal), StringComparison.Ordinal);
            int lNumber = 1;
            for (int i = aScreen.IndexOf(aName, StringComparison.Ordinal); i >= 0 && i < lEnd; i = aScreen.IndexOf(aName, i + 1, StringComparison.Ordinal))
                lNumber++;
            return aName + " " + lNumber;
        }

        // First start: the site's code typed by hand; MainPage then shows the site's doors.
        private static void Register(AppSession aApp)
        {
            Assert.Contains("(RegistrationTypePage)", WaitFor(aApp, "(RegistrationTypePage)", 5));
            Assert.Contains("(AddUserRegistrationPage)", aApp.Run("tap Add manually"));
            aApp.Run("type mRegistrationCodeEntry 0A0B0C0D1122334455667788", "tap mSaveButton");
            string lMain = WaitFor(aApp, "Front door", 15);
            Assert.Contains("(MainPage)", lMain);
            Assert.Contains("Front door", lMain);
        }

        // MainPage's credential icon (the fingerprint lets the user in, once a session), then the
        // site's row.
        private static string OpenSitePage(AppSession aApp)
        {
            string lScreen = aApp.Run("tap mCredentialImageButton");
            for (int i = 0; i < 10 && !lScreen.Contains("(CredentialPage)"); i++)
                lScreen = aApp.Run(lScreen.Contains("(AuthenticationPopupPage)") ? "finger ok" : "wait 1");
            Assert.Contains("(CredentialPage)", lScreen);
            string lSite = aApp.Run("tap " + InRow(WaitFor(aApp, "Head office"), "settings_blue.png", "Head office"));
            Assert.Contains("(SitePage)", lSite);
            return lSite;
        }

        // The front door's DoorPage (SitePage's config icon of its row).
        private static string OpenFrontDoorPage(AppSession aApp, string aSitePage)
        {
            string lDoor = aApp.Run("tap " + InRow(aSitePage, "config.png", "Front door"));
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
            using (AppSession lApp = new AppSession(Readers))
            {
                Register(lApp);

                // Far from the front door (signal 2%, under the door's minimum of 20%).
                lApp.Run("near front -99");
                SetFrontDoorTrigger(lApp, "mAutomaticStackLayout", "mAutomaticRadioButton");
                string lMain = WaitFor(lApp, "[pin.png]");
                Assert.Contains("[pin.png]", lMain);
                Assert.Contains("auto", lMain);
                Assert.DoesNotContain(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 1, lMain));

                // Approaching: 80% reaches the minimum and the door opens by itself, once.
                Assert.Contains(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 10, lApp.Run("near front -60")));
                Assert.DoesNotContain(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 3));

                // Walking away and coming back close (100%): it opens again, once.
                lApp.Run("near front -99", "wait 2");
                Assert.Contains(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 10, lApp.Run("near front -40")));
                Assert.DoesNotContain(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 2));
            }
        }

        [Fact]
        public void SayingADoorCommandShowsTheHeardTextAndOpensTheVoiceDoor()
        {
            using (AppSession lApp = new AppSession(Readers))
            {
                Register(lApp);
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
                string lOpened = CollectUntil(lApp, KxFrontOpened, 10, lSaid);
                Assert.Contains(KxFrontOpened, lOpened);
                Assert.DoesNotContain(KxBackOpened, lOpened + lApp.Run("wait 1"));
                Assert.DoesNotContain("Unhandled exception", lOpened + lApp.Screen);
            }
        }

        [Fact]
        public void ABiometricDoorAsksForTheFingerprintFirstAndIsUnavailableWithoutBiometrics()
        {
            using (AppSession lApp = new AppSession(Readers))
            {
                Register(lApp);
                string lChosen = SetFrontDoorTrigger(lApp, "mBiometricStackLayout", "mBiometricRadioButton");
                Assert.Contains("mBiometricImage: [fingerprint.png]", lChosen);
                WaitFor(lApp, "fingerprint.png");

                // A tap asks for the fingerprint; a wrong finger does not open.
                string lAsked = lApp.Run("tap Front door");
                Assert.Contains("(AuthenticationPopupPage)", lAsked);
                Assert.DoesNotContain(KxFrontOpened, lAsked);
                string lFailed = lApp.Run("finger fail");
                Assert.DoesNotContain(KxNoFingerprintAsked, lFailed);
                Assert.DoesNotContain("(AuthenticationPopupPage)", lFailed);
                Assert.DoesNotContain(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 3, lFailed));

                // The right finger opens it.
                Assert.Contains("(AuthenticationPopupPage)", lApp.Run("tap Front door"));
                string lOk = lApp.Run("finger ok");
                Assert.DoesNotContain(KxNoFingerprintAsked, lOk);
                Assert.Contains(KxFrontOpened, CollectUntil(lApp, KxFrontOpened, 10, lOk));

                // The phone's biometrics are removed (in its settings, away from the app): the
                // trigger is unavailable on DoorPage, its icon greyed though it is the door's choice.
                OpenSitePage(lApp);
                lApp.Run("finger off", "sleep", "resume");
                string lDoor = OpenFrontDoorPage(lApp, WaitFor(lApp, "(SitePage)"));
                Assert.Contains("mBiometricRadioButton: radio \"\" on", lDoor);
                Assert.Contains("mBiometricImage: [fingerprintbw.png]", lDoor);
            }
        }
    }
}
