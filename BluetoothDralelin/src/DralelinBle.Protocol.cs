/*
 * Speaks the reader's protocol over Bluetooth LE: it finds the four reader characteristics, reads
 * the door and site labels, and runs CoAP request/reply exchanges for registration and door
 * opening. A transaction first resolves the characteristics with GetReaderCharacteristics, then
 * NewCoapTransaction draws a random token and message id that the write methods put into the
 * request and ReadCoapCharacteristic looks for in the reply. Registration keeps its derived key in
 * mRegistrationKey from WriteCoapCharacteristicRegistrationCode until Decrypt, so the two must run
 * in that order within one exchange. QueryReaderData holds the connect semaphore for a whole label
 * query and always disconnects and releases it at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using Com.AugustCellars.CoAP;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace Bluetooth.Dralelin
{
    //*********************************************************
    // DralelinBle: reader protocol
    //
    // The reader service (KxServiceUUID) has four characteristics:
    //   door label (read):  reader SN [4] | master module SN [4] | UTF-8 door label
    //   site label (read):  module SN [4] | object type [2] | object id [1] | door side [1] |
    //                       sequence number [4] | site label length [1] + UTF-8 | partition label length [1] + UTF-8
    //   CoAP write:         the request, a CoAP message (CON POST, client request token, transaction id)
    //   CoAP notify (read): the reply, a CoAP message with the same token and id
    //
    // Requests (Uri-Path: payload):
    //   register:   master module SN [4] | message number [16] | HMAC-SHA256(K, master module SN | message number) [32]
    //               with K = SHA-256(master module SN [4] | registration code [8]);
    //               reply "cdviatriumcredential://command?init=" + hex(AES-256-CBC(K, IV = message number, PKCS7,
    //               64 ASCII characters: site id [8 hex] | CoAP master key [32 hex] | credential token [16] | [8])),
    //               or an error text holding its code (400, 402)
    //   registered: message number [16] | credential token [16, ASCII]; reply "200" or an error text
    //   open:       master module SN [4] | reader SN [4] | sequence number [4, as read from the site label and
    //               reversed] | credential token [16, ASCII] | HMAC-SHA256(CoAP master key, all before) [32];
    //               reply "200" or "403"
    //*********************************************************
    public partial class DralelinBle : IDisposable
    {
        #region Constants

        /// <summary>
        /// GetReaderCharacteristics looks these four ids up in the reader service, and a reader
        /// counts as usable only when all four are present.
        /// </summary>
        public const string KxDoorLabelCharacteristicUUID = "4b780002-7c3e-4d2a-9a51-1f0d2c6b5e01";
        public const string KxSiteLabelCharacteristicUUID = "4b780003-7c3e-4d2a-9a51-1f0d2c6b5e01";
        public const string KxCoapWriteCharacteristicUUID = "4b780004-7c3e-4d2a-9a51-1f0d2c6b5e01";
        public const string KxCoapNotifyCharacteristicUUID = "4b780005-7c3e-4d2a-9a51-1f0d2c6b5e01";

        /// <summary>
        /// Timeout in milliseconds for each CoAP request write.
        /// </summary>
        private const int mWriteCharacteristicTimeOut = 5000;
        /// <summary>
        /// ReadCoapCharacteristic reads the notify characteristic up to 12 times, waiting 250 ms
        /// after each miss, so a missing reply gives up after roughly 3 s of waiting plus the read
        /// times.
        /// </summary>
        private const int mReadCoapRetryCount = 12;
        private const int mReadCoapRetryDelay = 250;

        #endregion

        #region Fields

        /// <summary>
        /// Set by GetReaderCharacteristics for the device now connected; each is null when the last
        /// lookup failed or did not find it.
        /// </summary>
        private ICharacteristic mDoorLabelCharacteristic;
        private ICharacteristic mSiteLabelCharacteristic;
        private ICharacteristic mCoapWriteCharacteristic;
        private ICharacteristic mReadCharacteristic;

        // The characteristic being written, and the flag its notification sets.
        private ICharacteristic mCharacteristicUpdateWrite;
        /// <summary>
        /// Set to 1 by OnWriteCharacteristic_ValueUpdated when a notification arrives for
        /// mCharacteristicUpdateWrite.
        /// </summary>
        private int mReadCharacteristicReady;

        // The last CoAP message read from the reader.
        private object mRxRequestCoapMessage;

        // Key of the registration exchange running, from the site and registration code.
        private byte[] mRegistrationKey;

        /// <summary>
        /// Makes the count check and the release in ReleaseConnectSemaphore one step, so two
        /// release paths cannot both release.
        /// </summary>
        private readonly object mConnectSemaphoreLock = new object();
        /// <summary>
        /// Source of the CoAP tokens and ids and of the message numbers used as registration IV.
        /// </summary>
        private readonly RandomNumberGenerator mRandom = RandomNumberGenerator.Create();

        #endregion

        #region Properties

        // CoAP token of the request and its reply.
        private byte[] CoapClientRequestToken { get; set; }

        // CoAP message id of the request and its reply.
        private int CoapTransactionToken { get; set; }

        #endregion

        #region Connection

        //*********************************************************
        // ReleaseConnectSemaphore
        //*********************************************************
        private void ReleaseConnectSemaphore()
        {
            // Stops the release timer first, so it does not fire again after this release.
            mReleaseConnectionSemaphoreTimer.Stop();

            // released only when held: the release timer may have released it already
            lock (mConnectSemaphoreLock)
            {
                // A count of zero means the semaphore is still held; if the timer already released
                // it, releasing again is skipped.
                if (mConnectSemaphore.CurrentCount == 0)
                {
                    mConnectSemaphore.Release();
                }
            }
        }

        //*********************************************************
        // SignalToResetDisconnectionTimer
        //*********************************************************
        private Task<bool> SignalToResetDisconnectionTimer(DateTime aStartTime)
        {
            // the reader keeps the link while it is in use; nothing to write, the transaction may go on
            // when the reader's characteristics were found
            var dt = DateTime.Now - aStartTime;
            // dt.Seconds is only the seconds part of the span, so 65.2 s logs as "5.200 s".
            TimeStampDebug(string.Format("Reset disconnection timer: Elapsed time: {0}.{1:000} s", dt.Seconds, dt.Milliseconds));
            // Reports success only when GetReaderCharacteristics found the site label
            // characteristic on this connection.
            return Task.FromResult(mSiteLabelCharacteristic != null);
        }

        //*********************************************************
        // SignalEndOfTransaction
        //*********************************************************
        private Task SignalEndOfTransaction(DateTime aStartTime)
        {
            // the reader ends the transaction on disconnection; only logged here
            try
            {
                // Logging is wrapped so a failure here never fails the transaction's end.
                var dt = DateTime.Now - aStartTime;
                TimeStampDebug(string.Format("End of transaction: Elapsed time: {0}.{1:000} s", dt.Seconds, dt.Milliseconds));
            }
            catch (Exception)
            {
            }
            // Already complete: callers await it only to keep the same shape as the other steps.
            return Task.CompletedTask;
        }

        #endregion

        #region Characteristics

        //*********************************************************
        // GetReaderCharacteristics
        //*********************************************************
        private async Task<bool> GetReaderCharacteristics(IService aService, BluetoothDeviceViewModel aVM, DateTime aStartTime)
        {
            try
            {
                // Cleared first so a failed lookup leaves nulls rather than the characteristics of
                // a previously connected device.
                mDoorLabelCharacteristic = null;
                mSiteLabelCharacteristic = null;
                mCoapWriteCharacteristic = null;
                mReadCharacteristic = null;

                // Any exception from the lookup is caught below and ends as a false result.
                var characteristics = await aService.GetCharacteristicsAsync();
                if (characteristics != null)
                {
                    mDoorLabelCharacteristic = characteristics.FirstOrDefault(i => i.Id == new Guid(KxDoorLabelCharacteristicUUID));
                    mSiteLabelCharacteristic = characteristics.FirstOrDefault(i => i.Id == new Guid(KxSiteLabelCharacteristicUUID));
                    mCoapWriteCharacteristic = characteristics.FirstOrDefault(i => i.Id == new Guid(KxCoapWriteCharacteristicUUID));
                    mReadCharacteristic = characteristics.FirstOrDefault(i => i.Id == new Guid(KxCoapNotifyCharacteristicUUID));
                }

                var eltime = DateTime.Now - aStartTime;
                // All four are needed: labels for reading, write for requests and notify for
                // replies.
                if (mDoorLabelCharacteristic != null && mSiteLabelCharacteristic != null && mCoapWriteCharacteristic != null && mReadCharacteristic != null)
                {
                    TimeStampDebug(string.Format("Reading characteristics done: Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds));
                    mlogger.Info("Reading characteristics done::Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds);
                    return true;
                }

                // Reached when the list is null or one of the four ids is absent.
                TimeStampDebug(string.Format("Failed: no characteristic found: Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds));
                mlogger.Warn("Failed to read: no characteristic found::Elapsed time: {0}.{1:000} s", eltime.Seconds, eltime.Milliseconds);
            }
            catch (Exception ex)
            {
                TimeStampDebug("Reading characteristics exception: " + ex.Message);
                mlogger.Warn("Reading characteristics::Message: {0}", ex.Message);
            }

            // On any failure the view model, when given, is reset so the UI stops showing a door
            // being opened.
            if (aVM != null)
            {
                aVM.ResetOpeningDoorStatus();
            }
            return false;
        }

        //*********************************************************
        // ReadDoorLabelCharacteristic
        //*********************************************************
        private async Task<ReaderCharacteristicData> ReadDoorLabelCharacteristic(IDevice aDevice, BluetoothDeviceViewModel aVM, DateTime aStartTime)
        {
            // Raw door label bytes: reader SN, master module SN, then the UTF-8 door label.
            byte[] content = await ReadCharacteristic(mDoorLabelCharacteristic, true);

            ReaderCharacteristicData data = new ReaderCharacteristicData();
            var eltime = DateTime.Now - aStartTime;
            // Fills data from the bytes; a false return means the content was missing or too short
            // to hold the record.
            if (CharacteristicRecordUnserialiser.UnserializeDoor(content, ref data))
            {
                mlogger.Info("Door Label::Elapsed time: {0}.{1:000} s::Name: {2}::Site Id: {3}::Reader Id: {4}",
                    eltime.Seconds, eltime.Milliseconds, data.DoorLabel,
                    StringHelper.BytesToHex(data.MasterModuleSN, "-"), StringHelper.BytesToHex(data.ReaderSN, "-"));
                return data;
            }

            // Returns null so the caller skips the site label read.
            TimeStampDebug(string.Format("Reading door label failed: {0}", aDevice.Id));
            mlogger.Warn("Failed to read door label::Elapsed time: {0}.{1:000} s::Id: {2}", eltime.Seconds, eltime.Milliseconds, aDevice.Id);
            return null;
        }

        //*********************************************************
        // QueryReaderData
        //*********************************************************
        private async Task<ReaderCharacteristicData> QueryReaderData(IDevice aDevice, byte[] aMasterModuleSN, byte[] aReaderSN)
        {
            // a reader busy with another transaction is queried on a later advertisement
            if (!await mConnectSemaphore.WaitAsync(10 * 1000))
            {
                // Gives up after 10 s without touching the release timer, since the semaphore was
                // not taken.
                return null;
            }
            // Started after taking the semaphore; ReleaseConnectSemaphore stops it, and the timer
            // may also release the semaphore if the query never ends.
            mReleaseConnectionSemaphoreTimer.Start();

            var startTime = DateTime.Now;
            ReaderCharacteristicData result = null;
            // Background scanning is paused for the query and turned back on in the outer finally,
            // whatever happens.
            BackgroundScanningEnabled = false;
            try
            {
                mlogger.Info("Query reader started::Site Id: {0}::Reader Id: {1}",
                    StringHelper.BytesToHex(aMasterModuleSN, "-"), StringHelper.BytesToHex(aReaderSN, "-"));

                // Drops any earlier link to the device so the query starts from a fresh
                // connection.
                await DisconnectFromDevice(aDevice, true);
                if (await ConnectToDevice(aDevice, true) == BLEConnectResultEnum.Connected)
                {
                    try
                    {
                        // Each step runs only when the previous one succeeded; result stays null
                        // otherwise.
                        var service = await GetReaderService(aDevice, null, startTime);
                        if (service != null && await GetReaderCharacteristics(service, null, startTime))
                        {
                            var doorData = await ReadDoorLabelCharacteristic(aDevice, null, startTime);
                            if (doorData != null)
                            {
                                // Reads the site label and combines it with the door data already
                                // read.
                                result = await ReadSiteLabel(aDevice, doorData, null, startTime);
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when a read throws, so the device is always disconnected
                        // before the outer handlers run.
                        await SignalEndOfTransaction(startTime);
                        await DisconnectFromDevice(aDevice, true);
                    }
                }
            }
            catch (Exception ex)
            {
                TimeStampDebug("Query reader: " + ex.Message);
                mlogger.Error("Query reader: {0}", ex.Message);
                // Any exception makes the query return null, even when some data was read.
                result = null;
            }
            finally
            {
                BackgroundScanningEnabled = true;
                // Always reached, so the semaphore is freed on success, failure and exception.
                ReleaseConnectSemaphore();
            }
            return result;
        }

        //*********************************************************
        // OnWriteCharacteristic_ValueUpdated
        //*********************************************************
        private void OnWriteCharacteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            // Only notifications from the characteristic being written set the flag; others are
            // ignored.
            if (e.Characteristic == mCharacteristicUpdateWrite)
            {
                mReadCharacteristicReady = 1;
            }
        }

        #endregion

        #region CoAP

        //*********************************************************
        // NewCoapTransaction
        //*********************************************************
        private void NewCoapTransaction()
        {
            // Eight random bytes form the CoAP token that the reply must echo.
            byte[] token = new byte[8];
            mRandom.GetBytes(token);
            CoapClientRequestToken = token;

            byte[] id = new byte[2];
            mRandom.GetBytes(id);
            // Two random bytes give a 16-bit id, 0 to 65535: bytes 0x12 and 0x34 give 0x1234,
            // which is 4660.
            CoapTransactionToken = (id[0] << 8) | id[1];
        }

        //*********************************************************
        // WriteCoapCharacteristicRegistrationCode
        //*********************************************************
        private Task<bool> WriteCoapCharacteristicRegistrationCode(byte[] aMasterModuleSN, SiteRegistrationCode aSiteRegistrationCode, byte[] aMessageNumber, byte[] aClientRequestToken, int aTransactionToken)
        {
            // the message number is the IV of the reply, encrypted under the key of the site and code
            mRandom.GetBytes(aMessageNumber);
            using (var sha = SHA256.Create())
            {
                // SHA-256 gives the 32-byte AES-256 key that Decrypt later needs, so Decrypt must
                // follow this call in the same exchange.
                mRegistrationKey = sha.ComputeHash(App.Database.GetBytes(aSiteRegistrationCode.SiteAndRegistrationCodeBytes));
            }

            // Master module SN (4) and message number (16) give 20 bytes; with the 32-byte HMAC
            // the payload is 52 bytes.
            byte[] content = Concat(aMasterModuleSN, aMessageNumber);
            byte[] payload;
            using (var hmac = new HMACSHA256(mRegistrationKey))
            {
                payload = Concat(content, hmac.ComputeHash(content));
            }
            // The caller keeps aMessageNumber, filled in place above, to pass as IV to Decrypt.
            return WriteCoapCharacteristic("register", payload, aClientRequestToken, aTransactionToken);
        }

        //*********************************************************
        // WriteCoapCharacteristicRegistrationDone
        //*********************************************************
        private Task<bool> WriteCoapCharacteristicRegistrationDone(string aCredentialToken, byte[] aMessageNumber, byte[] aClientRequestToken, int aTransactionToken)
        {
            // A fresh random message number is written into the caller's buffer for every
            // "registered" request.
            mRandom.GetBytes(aMessageNumber);
            byte[] payload = Concat(aMessageNumber, Encoding.ASCII.GetBytes(aCredentialToken));
            return WriteCoapCharacteristic("registered", payload, aClientRequestToken, aTransactionToken);
        }

        //*********************************************************
        // WriteCoapCharacteristicOpenDoor
        //*********************************************************
        private Task<bool> WriteCoapCharacteristicOpenDoor(byte[] aMasterModuleSN, byte[] aReaderSN, string aCredentialToken, byte[] aSequenceNumber, byte[] aClientRequestToken, int aTransactionToken)
        {
            // the request is signed with the site's CoAP master key
            string masterModuleSN = App.Database.GetString(aMasterModuleSN);
            // Site keys are matched by the master module SN turned into its stored string form.
            SiteKeys siteKeys = App.Database.SiteKeysList == null ? null : App.Database.SiteKeysList.FirstOrDefault(i => i.MasterModuleSN == masterModuleSN);
            // Without a stored CoAP master key the request cannot be signed, so nothing is written
            // and false is returned.
            if (siteKeys == null || string.IsNullOrEmpty(siteKeys.CoapMasterKey))
            {
                mlogger.Warn("Open Door Site Key not found::Site Id: {0}", StringHelper.BytesToHex(aMasterModuleSN, "-"));
                return Task.FromResult(false);
            }

            // Master SN (4), reader SN (4), sequence number (4) and the ASCII credential token
            // (16) make 28 bytes; the 32-byte HMAC brings the payload to 60.
            byte[] content = Concat(Concat(aMasterModuleSN, aReaderSN), Concat(aSequenceNumber, Encoding.ASCII.GetBytes(aCredentialToken)));
            byte[] payload;
            // The HMAC key is the stored CoAP master key string turned back into bytes.
            using (var hmac = new HMACSHA256(App.Database.GetBytes(siteKeys.CoapMasterKey)))
            {
                payload = Concat(content, hmac.ComputeHash(content));
            }
            return WriteCoapCharacteristic("open", payload, aClientRequestToken, aTransactionToken);
        }

        //*********************************************************
        // WriteCoapCharacteristic
        //*********************************************************
        private Task<bool> WriteCoapCharacteristic(string aUriPath, byte[] aPayload, byte[] aClientRequestToken, int aTransactionToken)
        {
            // A confirmable POST, with the Uri-Path naming the request: register, registered or
            // open.
            Message request = new Message(MessageType.CON, (int)Method.POST);
            // Masked to 16 bits, the size of a CoAP message id; ReadCoapCharacteristic masks the
            // same way when comparing.
            request.ID = aTransactionToken & 0xFFFF;
            request.Token = aClientRequestToken;
            request.UriPath = aUriPath;
            request.Payload = aPayload;

            TimeStampDebug("CoAP request: " + request);
            // The whole encoded CoAP message goes out in one characteristic write with a 5000 ms
            // timeout.
            return WriteCharacteristicValueToDevice(request.Encode(), mCoapWriteCharacteristic, true, mWriteCharacteristicTimeOut);
        }

        //*********************************************************
        // ReadCoapCharacteristic
        //*********************************************************
        private async Task<string> ReadCoapCharacteristic(byte[] aClientRequestToken, int aTransactionToken)
        {
            // the reply carries the token and id of the request; anything else is an older value
            for (int i = 0; i < mReadCoapRetryCount; i++)
            {
                // Reads the current value of the notify characteristic, which may still hold the
                // reply to an earlier request.
                byte[] content = await ReadCharacteristic(mReadCharacteristic, true);
                if (content != null && content.Length > 0)
                {
                    try
                    {
                        // Bytes that do not decode as a CoAP message raise FormatException, which
                        // is skipped as a miss.
                        Message reply = Message.Decode(content);
                        // Both the message id and the token must match the request; a match on
                        // only one is treated as an older reply.
                        if (reply.ID == (aTransactionToken & 0xFFFF) && reply.Token.SequenceEqual(aClientRequestToken))
                        {
                            TimeStampDebug("CoAP reply: " + reply);
                            // Keeps the matched reply in mRxRequestCoapMessage and returns only
                            // its payload text.
                            mRxRequestCoapMessage = reply;
                            return reply.PayloadString;
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
                // Reached after an empty value, a bad decode or a mismatch, before the next try.
                await Task.Delay(mReadCoapRetryDelay);
            }
            // Null after all 12 tries fail; callers treat it as no reply.
            return null;
        }

        //*********************************************************
        // ReadCoapCharacteristic (open door reply)
        //*********************************************************
        private async Task<string> ReadCoapCharacteristic(byte[] aMasterModuleSN, byte[] aSequenceNumber, byte[] aClientRequestToken, int aTransactionToken)
        {
            // Same matching read; this overload only adds a log line with the site and sequence
            // number.
            string message = await ReadCoapCharacteristic(aClientRequestToken, aTransactionToken);
            TimeStampDebug(string.Format("Open Door reply::Site Id: {0}::Sequence Number: {1}::Message: {2}",
                StringHelper.BytesToHex(aMasterModuleSN, "-"), StringHelper.BytesToHex(aSequenceNumber, "-"), message));
            return message;
        }

        #endregion

        #region Keys

        //*********************************************************
        // Decrypt
        //*********************************************************
        private string Decrypt(string aContent, byte[] aMessageNumber)
        {
            // hex text, AES-256-CBC under the registration key, the message number as IV
            byte[] cipherText = StringHelper.HexToBytes("0x" + aContent);
            // The 16-byte message number sent with the register request is the IV here.
            using (Aes aes = Aes.Create())
            {
                // Set by WriteCoapCharacteristicRegistrationCode; with a key from another exchange
                // the padding check fails and TransformFinalBlock throws.
                aes.Key = mRegistrationKey;
                aes.IV = aMessageNumber;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Padding is stripped here; the result should be the 64 ASCII characters
                    // described in the header.
                    byte[] plainText = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                    return Encoding.ASCII.GetString(plainText);
                }
            }
        }

        //*********************************************************
        // UpdateSiteKeys
        //*********************************************************
        public bool UpdateSiteKeys(byte[] aMasterModuleSN, byte[] aCoapMasterKey, string aCredentialToken)
        {
            SiteKeys siteKeys = new SiteKeys();
            // Both the SN and the key are kept as strings; WriteCoapCharacteristicOpenDoor turns
            // the key back into bytes to sign.
            siteKeys.MasterModuleSN = App.Database.GetString(aMasterModuleSN);
            siteKeys.CoapMasterKey = App.Database.GetString(aCoapMasterKey);
            siteKeys.CredentialToken = aCredentialToken;

            // Listeners are told only when the save succeeds.
            bool saved = App.Database.SaveKeys(siteKeys);
            if (saved)
            {
                // Posted to the UI thread, so the handler usually runs after this method has
                // returned.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSiteIDChangedHandler?.Invoke();
                });
            }
            return saved;
        }

        //*********************************************************
        // Concat
        //*********************************************************
        private static byte[] Concat(byte[] aFirst, byte[] aSecond)
        {
            // Both arrays must be non-null; the result holds aFirst followed by aSecond, e.g. 4
            // and 16 bytes give 20.
            byte[] result = new byte[aFirst.Length + aSecond.Length];
            Array.Copy(aFirst, 0, result, 0, aFirst.Length);
            Array.Copy(aSecond, 0, result, aFirst.Length, aSecond.Length);
            return result;
        }

        #endregion
    }
}
