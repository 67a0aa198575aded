using Xunit;

namespace BluetoothDralelin.Tests
{
    // The NFC jobs (issue 11), each run through the started app as a user does: a tag is brought to
    // the phone with `nfc <text>`.
    public class NfcTests
    {
        // The registration tag of site 0A0B0C0D: its master key and token are the ones the readers
        // of the sample file hold.
        private const string KxInitTag = "cdviatriumcredential://command?init=0A0B0C0D" + "00112233445566778899AABBCCDDEEFF" + "TOKEN00000000001";

        // The NFC tag of reader "front" (site 0A0B0C0D, reader A0000001, sequence 7 sent little-endian).
        private const string KxFrontTag = "cdviatriumcredential://command?action=0A0B0C0D" + "A0000001" + "07000000";

        private const string KxFrontOpened = "Reader front: door \"Front door\" opened";
        private const string KxNotListening = "(no app is listening for NFC)";

        // First start: RegistrationTypePage's scan button, then the registration tag.
        private static string RegisterByNfc(AppSession aApp)
        {
            Assert.Contains("(RegistrationTypePage)", aApp.WaitFor("(RegistrationTypePage)"));
            string lSearching = aApp.Run("tap mScanButton");
            Assert.Contains("(AddCredentialPage)", lSearching);
            Assert.Contains("Searching", lSearching);

            string lRead = aApp.Run("nfc " + KxInitTag);
            Assert.DoesNotContain(KxNotListening, lRead);
            return aApp.WaitFor("(AddCredentialSuccessPage)");
        }

        [Fact]
        public void ARegistrationTagSavesTheSiteKeysAndTheSuccessPageReturnsToTheCredentials()
        {
            string lData;
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lData = lApp.DataFolder;
                string lSuccess = RegisterByNfc(lApp);
                Assert.Contains("(AddCredentialSuccessPage)", lSuccess);
                Assert.Contains("Added", lSuccess);

                // The success page closes by itself after 3 s and shows the credentials.
                string lCredentials = lApp.WaitFor("(CredentialPage)");
                Assert.Contains("(CredentialPage)", lCredentials);
                Assert.Contains("My credentials", lCredentials);

                // Back on MainPage, the registration check finds the site: no registration page.
                string lMain = lApp.Run("tap Back");
                Assert.Contains("(MainPage)", lMain);
                Assert.DoesNotContain("(RegistrationTypePage)", lApp.Run("wait 1"));
            }

            // The keys were saved: a new start does not ask for a registration.
            using (AppSession lApp = new AppSession(AppSession.SampleReaders, aDataFolder: lData))
            {
                Assert.Contains("(MainPage)", lApp.Screen);
                Assert.DoesNotContain("(RegistrationTypePage)", lApp.Run("wait 1"));
            }
        }

        [Fact]
        public void AnInvalidTagShowsTheErrorPageWhoseRetryListensAgainAndWhoseCancelShowsTheCredentials()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                lApp.WaitFor("(RegistrationTypePage)");
                Assert.Contains("(AddCredentialPage)", lApp.Run("tap mScanButton"));

                // A tag that holds no registration command.
                lApp.Run("nfc hello");
                string lError = lApp.WaitFor("(AddCredentialErrorPage)");
                Assert.Contains("(AddCredentialErrorPage)", lError);
                Assert.Contains("error_red.png", lError);

                string lRetried = lApp.Run("tap mRetryButton");
                Assert.Contains("(AddCredentialPage)", lRetried);
                Assert.Contains("Searching", lRetried);
                Assert.Contains("(AddCredentialPage)", lApp.Run("wait 1"));

                // A registration command whose site is all zeros is refused too.
                lApp.Run("nfc cdviatriumcredential://command?init=00000000" + "00112233445566778899AABBCCDDEEFF" + "TOKEN00000000001");
                Assert.Contains("(AddCredentialErrorPage)", lApp.WaitFor("(AddCredentialErrorPage)"));

                lApp.Run("tap mCancelButton");
                Assert.Contains("(CredentialPage)", lApp.WaitFor("(CredentialPage)"));
                Assert.Contains("(CredentialPage)", lApp.Run("wait 1"));
            }
        }

        [Fact]
        public void NearADoorSetToNfcItsTagOpensTheDoorEachTimeWhileAnotherNfcDoorIsFarAndMovingAwayStopsListening()
        {
            using (AppSession lApp = new AppSession(AppSession.SampleReaders))
            {
                RegisterByNfc(lApp);
                lApp.Run("tap mImageButton");
                Assert.Contains("(CredentialPage)", lApp.WaitFor("(CredentialPage)"));

                // Both doors' triggers are set to NFC on their DoorPages, as a user does; the back
                // door's reader (-75 dBm) is too far to start the listening. The site shows once
                // the app has queried its readers, which on a loaded machine can take a while.
                string lSite = lApp.Run("tap " + ScreenText.InRow(lApp.WaitFor("\"Head office\"", 30), "Head office", "settings_blue.png"));
                Assert.Contains("(SitePage)", lSite);
                foreach (string lName in new[] { "Front door", "Back door" })
                {
                    string lDoor = lApp.Run("tap " + ScreenText.InRow(lApp.WaitFor("\"" + lName + "\"", 30), lName, "config.png"));
                    Assert.Contains("(DoorPage)", lDoor);
                    Assert.Contains("mNFCRadioButton: radio \"\" on", lApp.Run("tap mNFCStackLayout"));
                    Assert.Contains("(SitePage)", lApp.Run("tap Back"));
                }
                lApp.Run("tap Back");
                Assert.Contains("(MainPage)", lApp.Run("tap Back"));

                // Near the reader the app listens: the reader's tag opens its door.
                lApp.Run("near front -55");
                string lOpened = null;
                for (int i = 0; i < 10 && lOpened == null; i++)
                {
                    string lRead = lApp.Run("nfc " + KxFrontTag);
                    if (!lRead.Contains(KxNotListening))
                        lOpened = lApp.CollectUntil(KxFrontOpened, 10, lApp.Screen);
                    else
                        lApp.Run("wait 1");
                }
                Assert.NotNull(lOpened);
                Assert.Contains(KxFrontOpened, lOpened);

                // The far reader's advertisements do not stop the listening that the front reader
                // started: its tag opens the door again on each try, once the opening let go.
                for (int i = 0; i < 2; i++)
                {
                    string lRead = lApp.Run("wait 5", "nfc " + KxFrontTag);
                    Assert.DoesNotContain(KxNotListening, lRead);
                    Assert.Contains(KxFrontOpened, lApp.CollectUntil(KxFrontOpened, 10, lRead));
                }

                // Moving away (a weak signal from the reader) stops the listening.
                lApp.Run("near front -95");
                bool lStopped = false;
                for (int i = 0; i < 10 && !lStopped; i++)
                    lStopped = lApp.Run("wait 1", "nfc hello").Contains(KxNotListening);
                Assert.True(lStopped);
                string lAway = lApp.Run("nfc " + KxFrontTag);
                Assert.Contains(KxNotListening, lAway);
                Assert.DoesNotContain(KxFrontOpened, lAway + lApp.Run("wait 1"));
            }
        }
    }
}
