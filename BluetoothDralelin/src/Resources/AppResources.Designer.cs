using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Bluetooth.Dralelin.Resources
{
    /// <summary>
    /// Strongly typed access to the texts in AppResources.resx (English) and its translations
    /// (AppResources.fr.resx). Written by hand; keep it in step with the .resx files.
    /// </summary>
    public class AppResources
    {
        private static ResourceManager mResourceManager;
        private static CultureInfo mCulture;

        /// <summary>
        /// The embedded resource is named after this class, whatever folder the .resx is in.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new ResourceManager("Bluetooth.Dralelin.Resources.AppResources", typeof(AppResources).GetTypeInfo().Assembly);
                }
                return mResourceManager;
            }
        }

        /// <summary>
        /// The language the texts are looked up in; null means the current UI culture.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return mCulture; }
            set { mCulture = value; }
        }

        public static string About
        {
            get { return ResourceManager.GetString("About", mCulture); }
        }

        public static string AddCredential
        {
            get { return ResourceManager.GetString("AddCredential", mCulture); }
        }

        public static string Added
        {
            get { return ResourceManager.GetString("Added", mCulture); }
        }

        public static string AddManually
        {
            get { return ResourceManager.GetString("AddManually", mCulture); }
        }

        public static string AddRegistrationCode
        {
            get { return ResourceManager.GetString("AddRegistrationCode", mCulture); }
        }

        public static string ApplyChanges
        {
            get { return ResourceManager.GetString("ApplyChanges", mCulture); }
        }

        public static string ApplyToAllDoors
        {
            get { return ResourceManager.GetString("ApplyToAllDoors", mCulture); }
        }

        public static string Authenticate
        {
            get { return ResourceManager.GetString("Authenticate", mCulture); }
        }

        public static string AuthenticateToConfigure
        {
            get { return ResourceManager.GetString("AuthenticateToConfigure", mCulture); }
        }

        public static string AuthenticateToOpenDoor
        {
            get { return ResourceManager.GetString("AuthenticateToOpenDoor", mCulture); }
        }

        public static string Authentication
        {
            get { return ResourceManager.GetString("Authentication", mCulture); }
        }

        public static string BiometricAuthenticationIsNotAvailable
        {
            get { return ResourceManager.GetString("BiometricAuthenticationIsNotAvailable", mCulture); }
        }

        public static string BluetoothDetectionInformation
        {
            get { return ResourceManager.GetString("BluetoothDetectionInformation", mCulture); }
        }

        public static string BluetoothPairingEnabled
        {
            get { return ResourceManager.GetString("BluetoothPairingEnabled", mCulture); }
        }

        public static string BluetoothUnavailableLabel
        {
            get { return ResourceManager.GetString("BluetoothUnavailableLabel", mCulture); }
        }

        public static string Cancel
        {
            get { return ResourceManager.GetString("Cancel", mCulture); }
        }

        public static string ChangePassword
        {
            get { return ResourceManager.GetString("ChangePassword", mCulture); }
        }

        public static string ClickOnAddManually
        {
            get { return ResourceManager.GetString("ClickOnAddManually", mCulture); }
        }

        public static string ClickOntheLinkFromEmail
        {
            get { return ResourceManager.GetString("ClickOntheLinkFromEmail", mCulture); }
        }

        public static string ClickOnTheScan
        {
            get { return ResourceManager.GetString("ClickOnTheScan", mCulture); }
        }

        public static string Confirm
        {
            get { return ResourceManager.GetString("Confirm", mCulture); }
        }

        public static string ConfirmApplyMessage
        {
            get { return ResourceManager.GetString("ConfirmApplyMessage", mCulture); }
        }

        public static string ConfirmNewPassword
        {
            get { return ResourceManager.GetString("ConfirmNewPassword", mCulture); }
        }

        public static string ConsultTheSystemAdministrator
        {
            get { return ResourceManager.GetString("ConsultTheSystemAdministrator", mCulture); }
        }

        public static string Credential
        {
            get { return ResourceManager.GetString("Credential", mCulture); }
        }

        public static string CurrentPassword
        {
            get { return ResourceManager.GetString("CurrentPassword", mCulture); }
        }

        public static string DefaultLanguage
        {
            get { return ResourceManager.GetString("DefaultLanguage", mCulture); }
        }

        public static string Delete
        {
            get { return ResourceManager.GetString("Delete", mCulture); }
        }

        public static string DeleteAllSites
        {
            get { return ResourceManager.GetString("DeleteAllSites", mCulture); }
        }

        public static string DeleteSite
        {
            get { return ResourceManager.GetString("DeleteSite", mCulture); }
        }

        public static string Door
        {
            get { return ResourceManager.GetString("Door", mCulture); }
        }

        public static string Doors
        {
            get { return ResourceManager.GetString("Doors", mCulture); }
        }

        public static string Enable
        {
            get { return ResourceManager.GetString("Enable", mCulture); }
        }

        public static string EnterCode
        {
            get { return ResourceManager.GetString("EnterCode", mCulture); }
        }

        public static string EnterRegistrationCode
        {
            get { return ResourceManager.GetString("EnterRegistrationCode", mCulture); }
        }

        public static string EnterYourCode
        {
            get { return ResourceManager.GetString("EnterYourCode", mCulture); }
        }

        public static string Error
        {
            get { return ResourceManager.GetString("Error", mCulture); }
        }

        public static string Events
        {
            get { return ResourceManager.GetString("Events", mCulture); }
        }

        public static string FailedToSaveRegistrationCode
        {
            get { return ResourceManager.GetString("FailedToSaveRegistrationCode", mCulture); }
        }

        public static string Find
        {
            get { return ResourceManager.GetString("Find", mCulture); }
        }

        public static string Help
        {
            get { return ResourceManager.GetString("Help", mCulture); }
        }

        public static string Information
        {
            get { return ResourceManager.GetString("Information", mCulture); }
        }

        public static string InvalidCard
        {
            get { return ResourceManager.GetString("InvalidCard", mCulture); }
        }

        public static string Languages
        {
            get { return ResourceManager.GetString("Languages", mCulture); }
        }

        public static string LicenseNotAvailable
        {
            get { return ResourceManager.GetString("LicenseNotAvailable", mCulture); }
        }

        public static string LiveBluetoothSignal
        {
            get { return ResourceManager.GetString("LiveBluetoothSignal", mCulture); }
        }

        public static string LocationDisabledLabel
        {
            get { return ResourceManager.GetString("LocationDisabledLabel", mCulture); }
        }

        public static string LocationService
        {
            get { return ResourceManager.GetString("LocationService", mCulture); }
        }

        public static string LocationServiceInformation
        {
            get { return ResourceManager.GetString("LocationServiceInformation", mCulture); }
        }

        public static string Logs
        {
            get { return ResourceManager.GetString("Logs", mCulture); }
        }

        public static string MobileCredentialApplication
        {
            get { return ResourceManager.GetString("MobileCredentialApplication", mCulture); }
        }

        public static string MyCredentials
        {
            get { return ResourceManager.GetString("MyCredentials", mCulture); }
        }

        public static string MySite
        {
            get { return ResourceManager.GetString("MySite", mCulture); }
        }

        public static string NewPassword
        {
            get { return ResourceManager.GetString("NewPassword", mCulture); }
        }

        public static string NewPasswordTitle
        {
            get { return ResourceManager.GetString("NewPasswordTitle", mCulture); }
        }

        public static string NFCDialogAlertMessage
        {
            get { return ResourceManager.GetString("NFCDialogAlertMessage", mCulture); }
        }

        public static string NFCDialogAlertMessageToUnlockDoor
        {
            get { return ResourceManager.GetString("NFCDialogAlertMessageToUnlockDoor", mCulture); }
        }

        public static string NFCIsNotAvailable
        {
            get { return ResourceManager.GetString("NFCIsNotAvailable", mCulture); }
        }

        public static string NFCIsNotEnabled
        {
            get { return ResourceManager.GetString("NFCIsNotEnabled", mCulture); }
        }

        public static string No
        {
            get { return ResourceManager.GetString("No", mCulture); }
        }

        public static string NoHintPassword
        {
            get { return ResourceManager.GetString("NoHintPassword", mCulture); }
        }

        public static string NoReaderInformation
        {
            get { return ResourceManager.GetString("NoReaderInformation", mCulture); }
        }

        public static string NoReaderMoreInformation
        {
            get { return ResourceManager.GetString("NoReaderMoreInformation", mCulture); }
        }

        public static string OK
        {
            get { return ResourceManager.GetString("OK", mCulture); }
        }

        public static string OrLowercase
        {
            get { return ResourceManager.GetString("OrLowercase", mCulture); }
        }

        public static string Outside
        {
            get { return ResourceManager.GetString("Outside", mCulture); }
        }

        public static string Pairing
        {
            get { return ResourceManager.GetString("Pairing", mCulture); }
        }

        public static string PasswordHint
        {
            get { return ResourceManager.GetString("PasswordHint", mCulture); }
        }

        public static string PasswordLabel
        {
            get { return ResourceManager.GetString("PasswordLabel", mCulture); }
        }

        public static string PendingRegistrationCode
        {
            get { return ResourceManager.GetString("PendingRegistrationCode", mCulture); }
        }

        public static string PleaseSeeTheAttachedFile
        {
            get { return ResourceManager.GetString("PleaseSeeTheAttachedFile", mCulture); }
        }

        public static string Preferences
        {
            get { return ResourceManager.GetString("Preferences", mCulture); }
        }

        public static string RALSANOBluetoothReaderInformation
        {
            get { return ResourceManager.GetString("RALSANOBluetoothReaderInformation", mCulture); }
        }

        public static string RegisterYourMobileCredential
        {
            get { return ResourceManager.GetString("RegisterYourMobileCredential", mCulture); }
        }

        public static string Registration
        {
            get { return ResourceManager.GetString("Registration", mCulture); }
        }

        public static string RegistrationCode
        {
            get { return ResourceManager.GetString("RegistrationCode", mCulture); }
        }

        public static string RegistrationCodeAlreadyExists
        {
            get { return ResourceManager.GetString("RegistrationCodeAlreadyExists", mCulture); }
        }

        public static string RegistrationCodeEmailInfo
        {
            get { return ResourceManager.GetString("RegistrationCodeEmailInfo", mCulture); }
        }

        public static string RegistrationCodeIsNotValid
        {
            get { return ResourceManager.GetString("RegistrationCodeIsNotValid", mCulture); }
        }

        public static string RegistrationCodeMustBeHex
        {
            get { return ResourceManager.GetString("RegistrationCodeMustBeHex", mCulture); }
        }

        public static string RegistrationCodes
        {
            get { return ResourceManager.GetString("RegistrationCodes", mCulture); }
        }

        public static string RegistrationCodeValidationError
        {
            get { return ResourceManager.GetString("RegistrationCodeValidationError", mCulture); }
        }

        public static string ReloadLogFile
        {
            get { return ResourceManager.GetString("ReloadLogFile", mCulture); }
        }

        public static string Retry
        {
            get { return ResourceManager.GetString("Retry", mCulture); }
        }

        public static string SayOpenDoorVoiceCommand
        {
            get { return ResourceManager.GetString("SayOpenDoorVoiceCommand", mCulture); }
        }

        public static string Scan
        {
            get { return ResourceManager.GetString("Scan", mCulture); }
        }

        public static string Scanning
        {
            get { return ResourceManager.GetString("Scanning", mCulture); }
        }

        public static string ScanToRegister
        {
            get { return ResourceManager.GetString("ScanToRegister", mCulture); }
        }

        public static string Searching
        {
            get { return ResourceManager.GetString("Searching", mCulture); }
        }

        public static string SelectLanguage
        {
            get { return ResourceManager.GetString("SelectLanguage", mCulture); }
        }

        public static string SelectSite
        {
            get { return ResourceManager.GetString("SelectSite", mCulture); }
        }

        public static string SendByEmail
        {
            get { return ResourceManager.GetString("SendByEmail", mCulture); }
        }

        public static string ShowPinnedDoorsOnly
        {
            get { return ResourceManager.GetString("ShowPinnedDoorsOnly", mCulture); }
        }

        public static string Site
        {
            get { return ResourceManager.GetString("Site", mCulture); }
        }

        public static string StrongerTheSignalCloserToTheReader
        {
            get { return ResourceManager.GetString("StrongerTheSignalCloserToTheReader", mCulture); }
        }

        public static string ThePasswordConfirmationDoesNotMatch
        {
            get { return ResourceManager.GetString("ThePasswordConfirmationDoesNotMatch", mCulture); }
        }

        public static string UnlockDistanceBasedOnStrength
        {
            get { return ResourceManager.GetString("UnlockDistanceBasedOnStrength", mCulture); }
        }

        public static string UnlockDistanceSetting
        {
            get { return ResourceManager.GetString("UnlockDistanceSetting", mCulture); }
        }

        public static string UnlockingTrigger_Automatic
        {
            get { return ResourceManager.GetString("UnlockingTrigger_Automatic", mCulture); }
        }

        public static string UnlockingTrigger_Biometric
        {
            get { return ResourceManager.GetString("UnlockingTrigger_Biometric", mCulture); }
        }

        public static string UnlockingTrigger_NFC
        {
            get { return ResourceManager.GetString("UnlockingTrigger_NFC", mCulture); }
        }

        public static string UnlockingTrigger_Touch
        {
            get { return ResourceManager.GetString("UnlockingTrigger_Touch", mCulture); }
        }

        public static string UnlockingTrigger_Voice
        {
            get { return ResourceManager.GetString("UnlockingTrigger_Voice", mCulture); }
        }

        public static string UnlockModes
        {
            get { return ResourceManager.GetString("UnlockModes", mCulture); }
        }

        public static string Version
        {
            get { return ResourceManager.GetString("Version", mCulture); }
        }

        public static string Yes
        {
            get { return ResourceManager.GetString("Yes", mCulture); }
        }

        public static string YouWillBeAbleToUnlockTheDoor
        {
            get { return ResourceManager.GetString("YouWillBeAbleToUnlockTheDoor", mCulture); }
        }
    }
}
