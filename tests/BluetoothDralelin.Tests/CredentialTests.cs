using System;
using Xunit;

namespace BluetoothDralelin.Tests
{
    // The credential and password jobs, each run through the started app as a user does.
    public class CredentialTests
    {
        private const string KxCodeA = "0011223344556677889900AA";
        private const string KxCodeB = "AABBCCDD0011223344556677";
        private const string KxLink = "cdviatriumcredential://command?register=";

        // Runs the commands, then reads the screen again until aDone holds: on a loaded machine the
        // app can take longer than the host's settle time. Gives the last screen either way.
        private static string Until(AppSession aApp, Func<string, bool> aDone, params string[] aCommands)
        {
            string lScreen = aApp.Run(aCommands);
            for (int i = 0; i < 25 && !aDone(lScreen); i++)
                lScreen = aApp.Run("screen");
            return lScreen;
        }

        private static string Shows(AppSession aApp, string aExpected, params string[] aCommands)
        {
            string lScreen = Until(aApp, s => s.Contains(aExpected), aCommands);
            Assert.Contains(aExpected, lScreen);
            return lScreen;
        }

        // Back on MainPage with no popup above it.
        private static void ShowsMainPageOnly(AppSession aApp, params string[] aCommands)
        {
            string lScreen = Until(aApp, s => s.Contains("(MainPage)") && !s.Contains("-- popup --"), aCommands);
            Assert.Contains("(MainPage)", lScreen);
            Assert.DoesNotContain("-- popup --", lScreen);
        }

        // First start: the code typed by hand on the registration-type page is saved.
        private static void AddCodeOnFirstStart(AppSession aApp, string aCode)
        {
            Until(aApp, s => s.Contains("(RegistrationTypePage)"), "screen");
            Shows(aApp, "(AddUserRegistrationPage)", "tap Add manually");
            aApp.Run("type mRegistrationCodeEntry " + aCode);
            Shows(aApp, "Pending registration code", "tap mSaveButton");
        }

        // A phone without biometrics: the first tap on the credential button creates the password.
        private static void CreatePassword(AppSession aApp, string aPassword, string aHint)
        {
            Shows(aApp, "(ChangePasswordPopupPage)", "finger off", "tap mCredentialImageButton");
            aApp.Run("type mNewPasswordEntry " + aPassword, "type mConfirmNewPasswordEntry " + aPassword, "type mHintPasswordEntry " + aHint);
            Shows(aApp, "(CredentialPage)", "tap mApplyChangesButton");
        }

        [Fact]
        public void MyCredentialsOpenAfterCreatingThePasswordThenByEnteringIt()
        {
            string lData;
            using (AppSession lApp = new AppSession())
            {
                lData = lApp.DataFolder;
                AddCodeOnFirstStart(lApp, KxCodeA);
                Shows(lApp, "(ChangePasswordPopupPage)", "finger off", "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "tap Cancel");
                CreatePassword(lApp, "secret1", "my pet");
            }

            // A new start asks again, now for the stored password.
            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                Shows(lApp, "(PasswordPopupPage)", "finger off", "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "tap Cancel");

                Shows(lApp, "(PasswordPopupPage)", "tap mCredentialImageButton");
                string lWrong = lApp.Run("type mPasswordEntry secret2", "wait 1");
                Assert.Contains("(PasswordPopupPage)", lWrong);
                Assert.DoesNotContain("(CredentialPage)", lWrong);
                Shows(lApp, "my pet", "tap mHintImageButton");
                lApp.Run("answer OK");
                Assert.DoesNotContain("-- popup --", Shows(lApp, "(CredentialPage)", "type mPasswordEntry secret1"));
                Shows(lApp, "(MainPage)", "tap Back");
            }
        }

        [Fact]
        public void MyCredentialsOpenByFingerprintAndCancelReturnsToMainPage()
        {
            using (AppSession lApp = new AppSession())
            {
                AddCodeOnFirstStart(lApp, KxCodeA);
                Shows(lApp, "(AuthenticationPopupPage)", "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "finger fail");

                Shows(lApp, "(AuthenticationPopupPage)", "tap mCredentialImageButton");
                ShowsMainPageOnly(lApp, "tap Cancel");

                Shows(lApp, "(AuthenticationPopupPage)", "tap mCredentialImageButton");
                Assert.DoesNotContain("-- popup --", Shows(lApp, "(CredentialPage)", "finger ok"));
            }
        }

        [Fact]
        public void ACodeAddedByHandShowsAsPendingAndIsReportedWhenTypedAgain()
        {
            using (AppSession lApp = new AppSession())
            {
                AddCodeOnFirstStart(lApp, KxCodeA.ToLower());
                Shows(lApp, "(AuthenticationPopupPage)", "tap mCredentialImageButton");
                Shows(lApp, "(CredentialPage)", "finger ok");
                Shows(lApp, "(RegistrationTypePage)", "tap Add");
                Shows(lApp, "(AddUserRegistrationPage)", "tap Add manually");
                Assert.DoesNotContain("already exists", lApp.Run("type mRegistrationCodeEntry " + KxCodeB));
                Shows(lApp, "This registration code already exists.", "type mRegistrationCodeEntry " + KxCodeA);
            }
        }

        [Fact]
        public void AShortOrNonHexCodeIsRefusedAndNothingIsSaved()
        {
            using (AppSession lApp = new AppSession())
            {
                Until(lApp, s => s.Contains("(RegistrationTypePage)"), "screen");
                Shows(lApp, "(AddUserRegistrationPage)", "tap Add manually");
                // The entry keeps only the hex digits; the 22 left are refused.
                string lTyped = Shows(lApp, "may contain only the characters 0-9 and A-F", "type mRegistrationCodeEntry 0011223344556677889900zz");
                Assert.Contains("entry \"0011223344556677889900\"", lTyped);
                lApp.Run("answer OK");

                Shows(lApp, "The registration code is not valid.", "tap mSaveButton");
                string lRetry = lApp.Run("answer Retry", "wait 1");
                Assert.Contains("(AddUserRegistrationPage)", lRetry);
                Assert.DoesNotContain("-- dialog", lRetry);

                Shows(lApp, "The registration code is not valid.", "tap mSaveButton");
                string lCancelled = Shows(lApp, "(RegistrationTypePage)", "answer Cancel");
                Assert.DoesNotContain("Pending registration code", lCancelled);
            }
        }

        [Fact]
        public void ALinkAtStartOpensTheAddPageWithItsCode()
        {
            using (AppSession lApp = new AppSession(aIntent: KxLink + KxCodeA))
            {
                string lScreen = Until(lApp, s => s.Contains("(AddUserRegistrationPage)"), "screen");
                Assert.Contains("entry \"" + KxCodeA + "\"", lScreen);
                Shows(lApp, "Pending registration code", "tap mSaveButton");
            }
        }

        // On Android the link only sets the code; MainPage opens the page when it shows next.
        [Fact]
        public void ALinkWhileRunningOpensTheAddPageWithItsCodeWhenMainPageShows()
        {
            using (AppSession lApp = new AppSession())
            {
                Until(lApp, s => s.Contains("(RegistrationTypePage)"), "screen");
                Assert.Contains("(RegistrationTypePage)", lApp.Run("intent " + KxLink + KxCodeB));
                Assert.Contains("entry \"" + KxCodeB + "\"", Shows(lApp, "(AddUserRegistrationPage)", "back"));
            }
        }

        [Fact]
        public void PendingCodesAreListedAndOneIsDeleted()
        {
            string lData;
            using (AppSession lApp = new AppSession())
            {
                lData = lApp.DataFolder;
                AddCodeOnFirstStart(lApp, KxCodeA);
                Shows(lApp, "(AuthenticationPopupPage)", "tap mCredentialImageButton");
                Shows(lApp, "(CredentialPage)", "finger ok");
                Shows(lApp, "(RegistrationTypePage)", "tap Add");
                Shows(lApp, "(AddUserRegistrationPage)", "tap Add manually");
                lApp.Run("type mRegistrationCodeEntry " + KxCodeB);
                Shows(lApp, "Pending registration code", "tap mSaveButton");

                string lList = Shows(lApp, "(RegistrationCodePage)", "tap mPendingRegistrationCodeStackLayout");
                Assert.Contains(KxCodeA, lList);
                Assert.Contains(KxCodeB, lList);

                string lDeleted = lApp.Run("tap Delete");
                Assert.DoesNotContain(KxCodeA, lDeleted);
                Assert.Contains(KxCodeB, lDeleted);
                Shows(lApp, "Pending registration code", "back");
            }

            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                Shows(lApp, "Pending registration code", "screen");
                string lList = Shows(lApp, "(RegistrationCodePage)", "tap mPendingRegistrationCodeStackLayout");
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
                AddCodeOnFirstStart(lApp, KxCodeA);
                CreatePassword(lApp, "secret1", "first");
                Shows(lApp, "(PreferencePage)", "tap mConfigurationButton");
                Shows(lApp, "(ChangePasswordPopupPage)", "tap Change password");
                lApp.Run("type mCurrentPasswordEntry secret1", "type mNewPasswordEntry secret2", "type mConfirmNewPasswordEntry secret2", "type mHintPasswordEntry second");
                string lChanged = Until(lApp, s => !s.Contains("-- popup --"), "tap mApplyChangesButton");
                Assert.Contains("(PreferencePage)", lChanged);
                Assert.DoesNotContain("-- popup --", lChanged);
            }

            using (AppSession lApp = new AppSession(aDataFolder: lData))
            {
                Shows(lApp, "(PasswordPopupPage)", "finger off", "tap mCredentialImageButton");
                Assert.DoesNotContain("(CredentialPage)", lApp.Run("type mPasswordEntry secret1", "wait 1"));
                Shows(lApp, "second", "tap mHintImageButton");
                lApp.Run("answer OK");
                Shows(lApp, "(CredentialPage)", "type mPasswordEntry secret2");
            }
        }

        [Fact]
        public void RefusedPasswordsAreReportedAndKeepThePopupOpen()
        {
            using (AppSession lApp = new AppSession())
            {
                AddCodeOnFirstStart(lApp, KxCodeA);
                Shows(lApp, "(ChangePasswordPopupPage)", "finger off", "tap mCredentialImageButton");

                // Creating: a confirmation that differs, then no hint.
                lApp.Run("type mNewPasswordEntry secret1", "type mConfirmNewPasswordEntry secret9", "type mHintPasswordEntry hint");
                Shows(lApp, "The password confirmation does not match", "tap mApplyChangesButton");
                Assert.Contains("(ChangePasswordPopupPage)", lApp.Run("answer OK"));
                lApp.Run("type mConfirmNewPasswordEntry secret1", "type mHintPasswordEntry");
                Shows(lApp, "No password hint has been entered.", "tap mApplyChangesButton");
                Assert.DoesNotContain("(CredentialPage)", lApp.Run("answer OK", "wait 1"));
                lApp.Run("type mHintPasswordEntry hint");
                Shows(lApp, "(CredentialPage)", "tap mApplyChangesButton");

                // Changing: a wrong current password.
                Shows(lApp, "(PreferencePage)", "tap mConfigurationButton");
                Shows(lApp, "(ChangePasswordPopupPage)", "tap Change password");
                lApp.Run("type mCurrentPasswordEntry secret0", "type mNewPasswordEntry secret2", "type mConfirmNewPasswordEntry secret2");
                Shows(lApp, "The password confirmation does not match", "tap mApplyChangesButton");
                Assert.Contains("(ChangePasswordPopupPage)", lApp.Run("answer OK", "wait 1"));
            }
        }
    }
}
