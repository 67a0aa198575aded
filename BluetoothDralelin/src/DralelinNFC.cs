using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using Dralelin.Logging;
using Plugin.NFC;
using Xamarin.Forms;

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// The phone's NFC. While listening, a tag holding the init command registers the site's
    /// credential (when a credential is awaited), and a reader's tag holding the action command
    /// opens that reader's door.
    /// </summary>
    public class DralelinNFC
    {
        #region Declarations
        public delegate void CredentialSuccessDelegate(byte[] aMasterModuleSN, byte[] aCoapMasterKey, string aCredentialToken);

        public delegate void CredentialFailedDelegate();

        public event CredentialSuccessDelegate OnCredentialSuccessHandler;

        public event CredentialFailedDelegate OnCredentialFailedHandler;
        #endregion

        private static DralelinNFC mInstance;

        private ILoggingService mlogger;

        public static DralelinNFC Instance
        {
            get { return mInstance; }
        }

        public static void LoadDralelinNFC()
        {
            if (mInstance == null)
            {
                mInstance = new DralelinNFC();
            }
        }

        private DralelinNFC()
        {
            mlogger = CrossLoggingService.Current;

            if (CrossNFC.IsSupported)
            {
                CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;
            }
        }

        public bool IsSupported
        {
            get { return CrossNFC.IsSupported; }
        }

        public bool IsAvailable
        {
            get { return IsSupported && CrossNFC.Current.IsAvailable; }
        }

        public bool IsEnabled
        {
            get { return IsAvailable && CrossNFC.Current.IsEnabled; }
        }

        public bool IsNFCReady
        {
            get { return IsSupported && IsAvailable && IsEnabled; }
        }

        /// <summary>
        /// Tags are only handled while listening.
        /// </summary>
        public bool IsListening { get; set; }

        /// <summary>
        /// Listening started by the user's scan button rather than by a reader's signal.
        /// </summary>
        public bool UserStartListening { get; set; }

        /// <summary>
        /// A tag is read as a site credential (init command) while set, and as a reader's tag
        /// (action command) otherwise.
        /// </summary>
        public bool WaitingForCredential { get; set; }

        /// <summary>
        /// The reader whose signal started the listening; only that reader's tag opens a door.
        /// </summary>
        public byte[] ListeningOnReaderID { get; set; }

        /// <summary>
        /// The text the phone's NFC sheet shows while listening.
        /// </summary>
        public void UpdateMessages(string aMessage)
        {
            if (IsSupported)
            {
                CrossNFC.Current.SetConfiguration(new NfcConfiguration
                {
                    Messages = new UserDefinedMessages { NFCDialogAlertMessage = aMessage }
                });
            }
        }

        public Task StartListening()
        {
            if (IsNFCReady)
            {
                CrossNFC.Current.StartListening();
                IsListening = true;
                mlogger.Info("NFC Start listening::Waiting for credential: {0}::User: {1}", WaitingForCredential, UserStartListening);
            }

            return Task.CompletedTask;
        }

        public void StopListening()
        {
            if (IsNFCReady)
            {
                CrossNFC.Current.StopListening();
            }

            if (IsListening)
            {
                mlogger.Info("NFC Stop listening");
            }

            IsListening = false;
            UserStartListening = false;
        }

        private async void Current_OnMessageReceived(ITagInfo aTagInfo)
        {
            try
            {
                if (!IsListening)
                {
                    return;
                }

                var lTexts = new List<string>();
                if (aTagInfo != null && aTagInfo.Records != null)
                {
                    foreach (var lRecord in aTagInfo.Records)
                    {
                        string lText = lRecord.TypeFormat == NFCNdefTypeFormat.Uri ? lRecord.Uri : lRecord.Message;
                        if (!string.IsNullOrEmpty(lText))
                        {
                            lTexts.Add(lText);
                        }
                    }
                }

                if (WaitingForCredential)
                {
                    await ReadCredential(lTexts);
                }
                else
                {
                    await OpenReaderDoor(lTexts);
                }
            }
            catch (Exception ex)
            {
                mlogger.Error("NFC Tag: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The site keys are saved as the registration through a reader saves them, the site is
        /// added when none of its readers was seen yet, then the success handler gets the keys.
        /// </summary>
        private async Task ReadCredential(List<string> aTexts)
        {
            byte[] lMasterModuleSN = null;
            byte[] lCoapMasterKey = null;
            string lCredentialToken = null;
            bool lIsCredential = false;

            foreach (var lText in aTexts)
            {
                if (NFCRecordUnserializer.UnserializeDralelinCommandInit(lText, ref lMasterModuleSN, ref lCoapMasterKey, ref lCredentialToken))
                {
                    lIsCredential = true;
                    break;
                }
            }

            if (lIsCredential && DralelinBle.Instance.UpdateSiteKeys(lMasterModuleSN, lCoapMasterKey, lCredentialToken))
            {
                App.Database.RemoveRegistrationCode(lMasterModuleSN);

                await AddSiteIfMissing(lMasterModuleSN);

                Xamarin.Essentials.Vibration.Vibrate();
                mlogger.Info("NFC Credential - Site Keys saved::Site Id: {0}", StringHelper.BytesToHex(lMasterModuleSN, "-"));

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnCredentialSuccessHandler?.Invoke(lMasterModuleSN, lCoapMasterKey, lCredentialToken);
                });
            }
            else
            {
                mlogger.Warn("NFC Credential - Failed::Tag: {0}", string.Join(" ", aTexts));

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnCredentialFailedHandler?.Invoke();
                });
            }
        }

        private async Task AddSiteIfMissing(byte[] aMasterModuleSN)
        {
            if (App.Database.SiteItemList == null)
            {
                await App.Database.UpdateList(true);
            }

            SiteItem lSiteItem = App.Database.SiteItemList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(aMasterModuleSN));
            if (lSiteItem == null)
            {
                lSiteItem = new SiteItem();
                lSiteItem.Name = $"{Resources.AppResources.MySite} {StringHelper.BytesToHex(aMasterModuleSN, "-")}";
                lSiteItem.MasterModuleSN = aMasterModuleSN;
                App.Database.SiteItemList.Add(lSiteItem);

                // The insert sets the new ID on the item.
                await App.Database.SaveItemAsync(lSiteItem);
            }
        }

        /// <summary>
        /// Opens the door of the reader whose tag was read. When a reader's signal started the
        /// listening, only that reader's tag is taken; a scan started by the user takes any
        /// reader's tag and ends with it.
        /// </summary>
        private async Task OpenReaderDoor(List<string> aTexts)
        {
            byte[] lSiteID = null;
            byte[] lReaderID = null;
            byte[] lSequenceNumber = null;
            bool lIsReaderTag = false;

            foreach (var lText in aTexts)
            {
                if (NFCRecordUnserializer.UnserializeDralelinCommandAction(lText, ref lSiteID, ref lReaderID, ref lSequenceNumber))
                {
                    lIsReaderTag = true;
                    break;
                }
            }

            if (!lIsReaderTag)
            {
                mlogger.Warn("NFC Unlock - Unknown tag::Tag: {0}", string.Join(" ", aTexts));
                return;
            }

            if (!UserStartListening && ListeningOnReaderID != null && !ListeningOnReaderID.SequenceEqual(lReaderID))
            {
                mlogger.Warn("NFC Unlock - Other reader::Site Id: {0}::Reader Id: {1}::Listening on Reader Id: {2}",
                             StringHelper.BytesToHex(lSiteID, "-"), StringHelper.BytesToHex(lReaderID, "-"), StringHelper.BytesToHex(ListeningOnReaderID, "-"));
                return;
            }

            BluetoothDeviceViewModel lViewModel = null;
            foreach (var lSiteViewModel in DralelinBle.Instance.SiteViewModelList.ToList())
            {
                lViewModel = lSiteViewModel.DeviceViewModelList.FirstOrDefault(i => i.GetMasterModuleSN().SequenceEqual(lSiteID) && i.GetReaderSN().SequenceEqual(lReaderID));
                if (lViewModel != null)
                {
                    break;
                }
            }

            if (UserStartListening)
            {
                StopListening();
            }

            if (lViewModel == null)
            {
                mlogger.Warn("NFC Unlock - Reader not found::Site Id: {0}::Reader Id: {1}",
                             StringHelper.BytesToHex(lSiteID, "-"), StringHelper.BytesToHex(lReaderID, "-"));
                return;
            }

            mlogger.Info("NFC Unlock::Name: {0}::Site Id: {1}::Reader Id: {2}::Sequence Number: {3}",
                         lViewModel.DoorName, StringHelper.BytesToHex(lSiteID, "-"), StringHelper.BytesToHex(lReaderID, "-"), StringHelper.BytesToHex(lSequenceNumber, "-"));

            if (DralelinBle.Instance.IsUnlockingDoorAvailable)
            {
                await DralelinBle.Instance.OpenDoor(lViewModel);
            }
        }
    }
}
