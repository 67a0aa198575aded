/*
 * The tests drive the started app as a user would, sending commands through AppSession and polling
 * the screen text at KxPace until the expected page or message is shown. Most of them first
 * register a code by hand with TypeCode, then open the credential page either by fingerprint or,
 * after "finger off", through the password popups. Tests about stored state keep the first
 * session's DataFolder and open a second session on it, which starts with the app's static state
 * new and must find what the first one saved.
 */
using Xunit;

namespace BluetoothDralelin.Tests
{
    // The credential and password jobs, each run through the started app as a user does.
    public class CredentialTests
    {
        /// <summary>
        /// Two different 24-digit hex codes: A is registered first, and B serves as a second code
        /// that is not yet stored, so the duplicate check can tell them apart.
        /// </summary>
        private const string KxCodeA = "0011223344556677889900AA";
        private const string KxCodeB = "AABBCCDD0011223344556677";
        /// <summary>
        /// A code appended to this prefix makes the intent a session starts with, or that a running
        /// session receives through the "intent" command.
        /// </summary>
        private const string KxLink = "cdviatriumcredential://command?register=";

        // How the tests wait for the app: "screen" read again at most 25 times.
        private static readonly Pace KxPace = Pace.Times("screen", 25);

        // Back on MainPage with no popup above it.
        private static void ShowsMainPageOnly(AppSession aApp, params string[] aCommands)
        {
            // Until gives back the last screen even when it times out, so both conditions are
            // asserted again to make a timeout fail.
            string lScreen = aApp.Until(s => s.Contains("(MainPage)") && !s.Contains("-- popup --"), KxPace, aCommands);
            Assert.Contains("(MainPage)", lScreen);
            Assert.DoesNotContain("-- popup --", lScreen);
        }

        // A phone without biometrics: the first tap on the credential button creates the password.
        private static void CreatePassword(AppSession aApp, string aPassword, string aHint)
        {
            // With "finger off" the phone reports no biometrics, so the first tap opens
            // ChangePasswordPopupPage instead of AuthenticationPopupPage.
            aApp.Shows("(ChangePasswordPopupPage)", KxPace, "finger off", "tap mCredentialImageButton");
            aApp.Run("type mNewPasswordEntry " + aPassword, "type mConfirmNewPasswordEntry " + aPassword, "type mHintPasswordEntry " + aHint);
            // CredentialPage shows only once apply accepts the matching password, its confirmation
            // and a non-empty hint.
            aApp.Shows("(CredentialPage)", KxPace, "tap mApplyChangesButton");
        }

        [Fact]
        public void MyCredentialsOpenAfterCreatingThePasswordThenByEnteringIt()
        {
            // Declared outside the using block so the second session can open the same data
            // folder.
            string lData;
            using (AppSession lApp = new AppSession())
            {
                lData = lApp.DataFolder;
                lApp.TypeCode(KxCodeA, KxPace);
                // TypeCode returns right after saving; waiting for the pending-code line makes
                // sure the code is stored before the credential button is tapped.
                lApp.Shows("Pending registration code", KxPace);
                lApp.Shows("(ChangePasswordPopupPage)", KxPace, "finger off", "tap mCredentialImageButton");
                // Cancelling the creation popup returns to MainPage with no password stored.
                ShowsMainPageOnly(lApp, "tap Cancel");
                CreatePassword(lApp, "secret1", "my pet");
            }

            // A new start asks again, now for the stored password.
            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                // The new session has read the stored password, so after "finger off" the tap asks
                // for it in PasswordPopupPage instead of asking to create one.
                lApp.Shows("(PasswordPopupPage)", KxPace, "finger off", "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "tap Cancel");

                lApp.Shows("(PasswordPopupPage)", KxPace, "tap mCredentialImageButton");
                // A wrong password leaves the popup open a second later, with no CredentialPage
                // behind it.
                string lWrong = lApp.Run("type mPasswordEntry secret2", "wait 1");
                Assert.Contains("(PasswordPopupPage)", lWrong);
                Assert.DoesNotContain("(CredentialPage)", lWrong);
                // The hint button shows the stored hint in a dialog, which "answer OK" closes.
                lApp.Shows("my pet", KxPace, "tap mHintImageButton");
                lApp.Run("answer OK");
                Assert.DoesNotContain("-- popup --", lApp.Shows("(CredentialPage)", KxPace, "type mPasswordEntry secret1"));
                lApp.Shows("(MainPage)", KxPace, "tap Back");
            }
        }

        [Fact]
        public void MyCredentialsOpenByFingerprintAndCancelReturnsToMainPage()
        {
            using (AppSession lApp = new AppSession())
            {
                lApp.TypeCode(KxCodeA, KxPace);
                lApp.Shows("Pending registration code", KxPace);
                // Without "finger off" the tap opens AuthenticationPopupPage; a failed finger and
                // Cancel each return to MainPage alone, while "finger ok" opens CredentialPage.
                lApp.Shows("(AuthenticationPopupPage)", KxPace, "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "finger fail");

                lApp.Shows("(AuthenticationPopupPage)", KxPace, "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "tap Cancel");

                lApp.Shows("(AuthenticationPopupPage)", KxPace, "tap mCredentialImageButton");
                Assert.DoesNotContain("-- popup --", lApp.Shows("(CredentialPage)", KxPace, "finger ok"));
            }
        }

        [Fact]
        public void ACodeAddedByHandShowsAsPendingAndIsReportedWhenTypedAgain()
        {
            using (AppSession lApp = new AppSession())
            {
                // The code is typed in lower case; typing its upper-case form later is still
                // expected to be reported as existing, so case makes no difference to the
                // duplicate check.
                lApp.TypeCode(KxCodeA.ToLower(), KxPace);
                lApp.Shows("Pending registration code", KxPace);
                lApp.Shows("(AuthenticationPopupPage)", KxPace, "tap mCredentialImageButton");
                lApp.Shows("(CredentialPage)", KxPace, "finger ok");
                lApp.Shows("(RegistrationTypePage)", KxPace, "tap Add");
                lApp.Shows("(AddUserRegistrationPage)", KxPace, "tap Add manually");
                // B is not stored, so typing it brings no report; replacing it with A does, before
                // anything is saved.
                Assert.DoesNotContain("already exists", lApp.Run("type mRegistrationCodeEntry " + KxCodeB));
                lApp.Shows("This registration code already exists.", KxPace, "type mRegistrationCodeEntry " + KxCodeA);
            }
        }

        [Fact]
        public void AShortOrNonHexCodeIsRefusedAndNothingIsSaved()
        {
            using (AppSession lApp = new AppSession())
            {
                // No registration has been made yet, so the session opens on RegistrationTypePage.
                lApp.Until(s => s.Contains("(RegistrationTypePage)"), KxPace, "screen");
                lApp.Shows("(AddUserRegistrationPage)", KxPace, "tap Add manually");
                // The entry keeps only the hex digits; the 22 left are refused.
                string lTyped = lApp.Shows("may contain only the characters 0-9 and A-F", KxPace, "type mRegistrationCodeEntry 0011223344556677889900zz");
                // The entry keeps only the 22 hex digits, dropping the two trailing letters.
                Assert.Contains("entry \"0011223344556677889900\"", lTyped);
                lApp.Run("answer OK");

                lApp.Shows("The registration code is not valid.", KxPace, "tap mSaveButton");
                // Retry closes the dialog and stays on AddUserRegistrationPage with the entry
                // there to change.
                string lRetry = lApp.Run("answer Retry", "wait 1");
                Assert.Contains("(AddUserRegistrationPage)", lRetry);
                Assert.DoesNotContain("-- dialog", lRetry);

                lApp.Shows("The registration code is not valid.", KxPace, "tap mSaveButton");
                // Cancel leaves the add page for RegistrationTypePage without saving the refused
                // code.
                string lCancelled = lApp.Shows("(RegistrationTypePage)", KxPace, "answer Cancel");
                Assert.DoesNotContain("Pending registration code", lCancelled);
            }
        }

        [Fact]
        public void ALinkAtStartOpensTheAddPageWithItsCode()
        {
            // The session starts as though the app had been opened by the link carrying code A.
            using (AppSession lApp = new AppSession(aIntent: KxLink + KxCodeA))
            {
                // The add page opens by itself, with its entry filled from the link.
                string lScreen = lApp.Until(s => s.Contains("(AddUserRegistrationPage)"), KxPace, "screen");
                Assert.Contains("entry \"" + KxCodeA + "\"", lScreen);
                lApp.Shows("Pending registration code", KxPace, "tap mSaveButton");
            }
        }

        // On Android the link only sets the code; MainPage opens the page when it shows next.
        [Fact]
        public void ALinkWhileRunningOpensTheAddPageWithItsCodeWhenMainPageShows()
        {
            using (AppSession lApp = new AppSession())
            {
                lApp.Until(s => s.Contains("(RegistrationTypePage)"), KxPace, "screen");
                // The intent changes nothing on RegistrationTypePage; "back" brings MainPage,
                // which then opens the add page with code B.
                Assert.Contains("(RegistrationTypePage)", lApp.Run("intent " + KxLink + KxCodeB));
                Assert.Contains("entry \"" + KxCodeB + "\"", lApp.Shows("(AddUserRegistrationPage)", KxPace, "back"));
            }
        }

        [Fact]
        public void PendingCodesAreListedAndOneIsDeleted()
        {
            string lData;
            using (AppSession lApp = new AppSession())
            {
                lData = lApp.DataFolder;
                lApp.TypeCode(KxCodeA, KxPace);
                lApp.Shows("Pending registration code", KxPace);
                lApp.Shows("(AuthenticationPopupPage)", KxPace, "tap mCredentialImageButton");
                lApp.Shows("(CredentialPage)", KxPace, "finger ok");
                lApp.Shows("(RegistrationTypePage)", KxPace, "tap Add");
                lApp.Shows("(AddUserRegistrationPage)", KxPace, "tap Add manually");
                lApp.Run("type mRegistrationCodeEntry " + KxCodeB);
                // A second pending code is saved next to A.
                lApp.Shows("Pending registration code", KxPace, "tap mSaveButton");

                // Tapping the pending-code area lists every pending code.
                string lList = lApp.Shows("(RegistrationCodePage)", KxPace, "tap mPendingRegistrationCodeStackLayout");
                Assert.Contains(KxCodeA, lList);
                Assert.Contains(KxCodeB, lList);

                // The single "tap Delete" is expected to remove A and keep B.
                string lDeleted = lApp.Run("tap Delete");
                Assert.DoesNotContain(KxCodeA, lDeleted);
                Assert.Contains(KxCodeB, lDeleted);
                lApp.Shows("Pending registration code", KxPace, "back");
            }

            // A new session on the same folder lists only B, so the deletion was stored.
            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                lApp.Shows("Pending registration code", KxPace, "screen");
                string lList = lApp.Shows("(RegistrationCodePage)", KxPace, "tap mPendingRegistrationCodeStackLayout");
                Assert.DoesNotContain(KxCodeA, lList);
                Assert.Contains(KxCodeB, lList);
            }
        }

        [Fact]
        public void ThePasswordIsChangedFromThePreferences()
        {
            string lData;
            using (AppSession lApp = new AppSession())
            {
                lData = lApp.DataFolder;
                lApp.TypeCode(KxCodeA, KxPace);
                lApp.Shows("Pending registration code", KxPace);
                CreatePassword(lApp, "secret1", "first");
                // The configuration button opens PreferencePage, whose "Change password" opens the
                // popup with a current-password entry.
                lApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
                lApp.Shows("(ChangePasswordPopupPage)", KxPace, "tap Change password");
                lApp.Run("type mCurrentPasswordEntry secret1", "type mNewPasswordEntry secret2", "type mConfirmNewPasswordEntry secret2", "type mHintPasswordEntry second");
                // Applying closes the popup and leaves PreferencePage beneath it.
                string lChanged = lApp.Until(s => !s.Contains("-- popup --"), KxPace, "tap mApplyChangesButton");
                Assert.Contains("(PreferencePage)", lChanged);
                Assert.DoesNotContain("-- popup --", lChanged);
            }

            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                lApp.Shows("(PasswordPopupPage)", KxPace, "finger off", "tap mCredentialImageButton");
                // After the change the old password no longer opens CredentialPage; the new hint
                // and password do.
                Assert.DoesNotContain("(CredentialPage)", lApp.Run("type mPasswordEntry secret1", "wait 1"));
                lApp.Shows("second", KxPace, "tap mHintImageButton");
                lApp.Run("answer OK");
                lApp.Shows("(CredentialPage)", KxPace, "type mPasswordEntry secret2");
            }
        }

        [Fact]
        public void RefusedPasswordsAreReportedAndKeepThePopupOpen()
        {
            using (AppSession lApp = new AppSession())
            {
                lApp.TypeCode(KxCodeA, KxPace);
                lApp.Shows("Pending registration code", KxPace);
                lApp.Shows("(ChangePasswordPopupPage)", KxPace, "finger off", "tap mCredentialImageButton");

                // Creating: a confirmation that differs, then no hint.
                lApp.Run("type mNewPasswordEntry secret1", "type mConfirmNewPasswordEntry secret9", "type mHintPasswordEntry hint");
                // A confirmation that differs is refused, and OK leaves the creation popup open.
                lApp.Shows("The password confirmation does not match", KxPace, "tap mApplyChangesButton");
                Assert.Contains("(ChangePasswordPopupPage)", lApp.Run("answer OK"));
                // Typing with no text clears the hint entry, so apply is refused for the missing
                // hint.
                lApp.Run("type mConfirmNewPasswordEntry secret1", "type mHintPasswordEntry");
                lApp.Shows("No password hint has been entered.", KxPace, "tap mApplyChangesButton");
                // After the hint message is dismissed the popup stays and CredentialPage does not
                // open.
                Assert.DoesNotContain("(CredentialPage)", lApp.Run("answer OK", "wait 1"));
                lApp.Run("type mHintPasswordEntry hint");
                lApp.Shows("(CredentialPage)", KxPace, "tap mApplyChangesButton");

                // Changing: a wrong current password.
                lApp.Shows("(PreferencePage)", KxPace, "tap mConfigurationButton");
                lApp.Shows("(ChangePasswordPopupPage)", KxPace, "tap Change password");
                // A current password other than secret1 is typed; apply is refused with a message,
                // and after OK the popup stays open.
                lApp.Run("type mCurrentPasswordEntry secret0", "type mNewPasswordEntry secret2", "type mConfirmNewPasswordEntry secret2");
                lApp.Shows("The password confirmation does not match", KxPace, "tap mApplyChangesButton");
                Assert.Contains("(ChangePasswordPopupPage)", lApp.Run("answer OK", "wait 1"));
            }
        }
    }
}
