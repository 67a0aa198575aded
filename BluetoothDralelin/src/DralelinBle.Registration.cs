/*
 * Runs one site-registration exchange with a BLE reader. It connects, sends the site registration
 * code over a CoAP characteristic, decrypts the reader's init reply into site keys and a
 * credential token, confirms with a second CoAP write, and stores the keys when the reader answers
 * 200. The shared connection semaphore keeps this from overlapping other connections; every exit
 * after it is taken releases it and turns background scanning back on. Several failures clear the
 * registration code's Ready flag, and reader error replies other than 403 raise
 * OnCredentialErrorHandler on the main thread.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Com.AugustCellars.CoAP;
using Bluetooth.Dralelin.Database;


namespace Bluetooth.Dralelin
{
	public partial class DralelinBle : IDisposable
	{
		#region Methods - Site

		/// <summary>
		/// Nothing runs unless the code is Ready and the semaphore is free within the wait. A null
		/// aSiteRegistrationCode throws at the first check, before the semaphore is taken.
		/// </summary>
		public async Task GetCredentialFromReader( SiteRegistrationCode aSiteRegistrationCode, IDevice aDevice, byte[] aMasterModuleSN, byte[] aReaderSN, Action actionOnSiteInvitationError = null )
		{
			if( !aSiteRegistrationCode.Ready )
				return;
    
			// Waits at most 10 s; without the semaphore another connection is still running, and a
			// later advertisement tries again.
			if( !await mConnectSemaphore.WaitAsync( 10000 ) )
				return;

			mReleaseConnectionSemaphoreTimer.Start();
			// This one start time goes to the service and characteristic lookups and to
			// SignalEndOfTransaction, and it also yields the elapsed time logged in the finally
			// block.
			var transactionStartTime   = DateTime.Now;
            
			try
			{
            // Scanning stays off until the semaphore is released, so advertisements seen during
            // the exchange do not start another attempt.
            BackgroundScanningEnabled = false;
            if( Device.RuntimePlatform == Device.Android )
                aDevice.UpdateConnectionInterval( ConnectionInterval.Normal );

            IService service;
            
            string masterModuleSN      = StringHelper.BytesToHex( aMasterModuleSN,  "-");
            string readerSN            = StringHelper.BytesToHex( aReaderSN,        "-");
            
            // The signal percentage is 2 × (RSSI + 100) and is not clamped: −70 dBm logs 60%, −50
            // dBm logs 100%, and −40 dBm logs 120%.
            mlogger.Info("Get Credential process started::Site Id: {0}::Reader Id: {1}::Signal: {2}%  {3} dbm", masterModuleSN, readerSN, 2 * (aDevice.Rssi + 100), aDevice.Rssi );
            
				// Any existing link is dropped first, so the connect below always starts from a
				// disconnected device.
				await DisconnectFromDevice( aDevice, true );
                
                var connectionResult = await ConnectToDevice( aDevice, true );
				// Both failed-connect branches return before the inner try/finally.
				// SignalEndOfTransaction and the closing disconnect therefore do not run for them,
				// so scanning and the semaphore are restored here by hand.
				if( connectionResult == BLEConnectResultEnum.AndroidGattError_133 )
				{
					mlogger.Warn("Get Credential Failed to Connect::Site Id: {0}::Reader Id: {1}", masterModuleSN, readerSN );
					BackgroundScanningEnabled = true;
					ReleaseConnectSemaphore();
					return;
				}
				if( connectionResult != BLEConnectResultEnum.Connected )
				{
					BackgroundScanningEnabled = true;
					ReleaseConnectSemaphore();
					return;
				}
				else
					mlogger.Info("Get Credential Connected::Site Id: {0}::Reader Id: {1}", masterModuleSN, readerSN );

				if( Device.RuntimePlatform == Device.Android )
					aDevice.UpdateConnectionInterval( ConnectionInterval.High );

				try
				{
				try
				{
                    service = await GetReaderService( aDevice, null, transactionStartTime );
					// On Android a missing service gets one disconnect, reconnect and lookup
					// retry; on other platforms a null service skips straight to the finally
					// block.
					if( service == null && Device.RuntimePlatform == Device.Android )
					{
						await DisconnectFromDevice( aDevice, true );
						connectionResult = await ConnectToDevice( aDevice, true );
						if( connectionResult == BLEConnectResultEnum.Connected )
							service = await GetReaderService( aDevice, null, transactionStartTime );
					}
            
					if( service != null )
					{
                        var characteristicsFound = await GetReaderCharacteristics( service, null, transactionStartTime );
						if( characteristicsFound )
						{
							NewCoapTransaction();
                            
                            // The same array goes to the write and then to Decrypt. Because arrays
                            // are passed by reference, whatever the write stores in it is what
                            // decryption uses.
                            byte[] messageNumber = new byte[16];
							bool transmitted = await WriteCoapCharacteristicRegistrationCode( aMasterModuleSN, aSiteRegistrationCode, messageNumber, CoapClientRequestToken, CoapTransactionToken );
							if( transmitted )
							{
								var messageRx = await ReadCoapCharacteristic( CoapClientRequestToken, CoapTransactionToken );
                                
                                if( !string.IsNullOrEmpty( messageRx ) )
                                {
                                    // The scheme is matched case-insensitively anywhere in the
                                    // reply. A reply without it takes the failure branch below,
                                    // but an empty reply does nothing and leaves Ready unchanged.
                                    if( messageRx.ToLower().Contains("cdviatriumcredential" ) )
                                    {
                                        var uri = new UriBuilder( messageRx );
                                        if( !string.IsNullOrEmpty( uri.Host ) && uri.Host.ToLower().Contains("command") &&
                                            !string.IsNullOrEmpty( uri.Query ) && uri.Query.ToLower().Contains("?init=") )
                                        {
                                            // UriBuilder.Query keeps its leading '?', so removing
                                            // six characters drops exactly "?init=". For
                                            // "?init=ABC" the content is "ABC".
                                            string content = uri.Query.Remove(0,6);
                                            if( !string.IsNullOrEmpty( content ) && content.Length > 0 )
                                            {
                                                var decryptedMessage = Decrypt( content, messageNumber );
                                                // This removes eight characters starting at index
                                                // 56, so the decrypted text must be at least 64
                                                // characters long. A shorter result throws
                                                // ArgumentOutOfRangeException, which the inner catch
                                                // logs before the finally block runs.
                                                decryptedMessage = decryptedMessage.Remove(56, 8);
                                            
                                                // The decrypted payload is put back into the same
                                                // URI shape so the unserializer can parse it like a
                                                // plain init record.
                                                var messageRxDecrypted = string.Format("cdviatriumcredential://command?init={0}", decryptedMessage );

                                                byte[] siteMasterModuleSN = null;
                                                byte[] coapMasterKey = null;
                                                string credentialToken = null;
                                                
                                                if( NFCRecordUnserializer.UnserializeDralelinCommandInit(messageRxDecrypted, ref siteMasterModuleSN, ref coapMasterKey, ref credentialToken ) )
                                                {
                                                    // The confirmation write gets a fresh zeroed message
                                                    // number. The incremented transaction token lets the
                                                    // reply be matched to this second request rather
                                                    // than to the first.
                                                    messageNumber = new byte[16];
                                                    ++CoapTransactionToken;
                                                    transmitted = await WriteCoapCharacteristicRegistrationDone( credentialToken, messageNumber, CoapClientRequestToken, CoapTransactionToken );
                                                    if( transmitted )
                                                    {
                                                        var responseMessage = await ReadCoapCharacteristic( CoapClientRequestToken, CoapTransactionToken );
                                                        // Success is a set of substring tests. The reply
                                                        // must contain "200", must contain none of "400",
                                                        // "402" or "403", and must not contain the hello
                                                        // text. A reply holding both the hello text and
                                                        // "200" falls to the error branch as "Failed".
                                                        if( !string.IsNullOrEmpty( responseMessage ) && !responseMessage.Contains("AID DRALELIN KRYPTO HELLO") &&
                                                            !responseMessage.Contains("400") && !responseMessage.Contains("402") && !responseMessage.Contains("403") &&
                                                            responseMessage.Contains("200") )
                                                        {
                                                            Xamarin.Essentials.Vibration.Vibrate();
                                                            // The stored registration code is removed only when
                                                            // UpdateSiteKeys reports success. The log line below
                                                            // is written either way.
                                                            if( UpdateSiteKeys( siteMasterModuleSN, coapMasterKey, credentialToken ) )
                                                                App.Database.RemoveRegistrationCode( aMasterModuleSN );
                                                            mlogger.Info("Get Credential - Site Keys saved::Site Id: {0}::Reader Id: {1}", masterModuleSN, readerSN );
                                                        }
                                                        else if( !string.IsNullOrEmpty( responseMessage ) )
                                                        {
                                                            string error = "Failed";
                                                            if( responseMessage.Contains("400") )
                                                                error = "Missing card identifier";
                                                            else if( responseMessage.Contains("402") )
                                                                error = "No license available";
                                                            else if( responseMessage.Contains("403") )
                                                                error = "Encryption Failed";
                                                            mlogger.Warn("Get Credential - Site Keys:: {0}::Site Id: {1}::Reader Id: {2}", error, masterModuleSN, readerSN );
                                                            // A 403 reply is only logged; other error replies
                                                            // are passed to the handler on the main thread.
                                                            if( !responseMessage.Contains("403") )
                                                            {
                                                                Device.BeginInvokeOnMainThread( () =>
                                                                {
                                                                    OnCredentialErrorHandler?.Invoke(responseMessage);
                                                                } );
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A reply that fails to unserialize clears Ready, so
                                                    // this code is not tried again until something sets
                                                    // Ready back.
                                                    aSiteRegistrationCode.Ready = false;
                                                    mlogger.Warn("Get Credential - Failed::Site Id: {0}::Reader Id: {1}", masterModuleSN, readerSN );
                                                }
                                                // The key material is dropped from these locals once
                                                // the exchange is done with it.
                                                siteMasterModuleSN = null;
                                                coapMasterKey      = null;
                                                credentialToken    = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TimeStampDebug($"Get Credential: {masterModuleSN} - Failed: {messageRx}");
                                        mlogger.Warn("Get Credential - Failed::Site Id: {0}::Reader Id: {1}::Message: {2}", masterModuleSN, readerSN, messageRx );
                                        aSiteRegistrationCode.Ready = false;

                                        Device.BeginInvokeOnMainThread( () => 
                                        {
                                            // The lambda reads mRxRequestCoapMessage when it runs
                                            // on the main thread, not when it is queued, so it
                                            // sees the field's value at that later time.
                                            OnCredentialErrorHandler?.Invoke(((Message)mRxRequestCoapMessage).PayloadString);
                                        } );
                                    }
                                }
                            }
                            else
                            {
                                TimeStampDebug($"Get Credential: {masterModuleSN} - write characteristic failed");
                                mlogger.Error("Get Credential - Data transmission failed::Site Id: {0}::Reader Id: {1}", masterModuleSN, readerSN );
                                // A failed first write also clears Ready, the same as a rejected
                                // reply.
                                aSiteRegistrationCode.Ready = false;
                            }
						}
					}
				}
				catch( Exception ex )
				{
					TimeStampDebug($"Get Credential: {ex.Message}");
					mlogger.Error("Get Credential: {0}", ex.Message );
				}
				}
				finally
				{
				// Once the connection succeeded, this always runs, whether the exchange succeeded,
				// failed or threw.
				await SignalEndOfTransaction( transactionStartTime );
				await DisconnectFromDevice( aDevice, true );
                
                TimeSpan transactionTime = DateTime.Now - transactionStartTime;
				// Whole seconds, so a run of over a minute shows all of them; the debug line does
				// not zero-pad the milliseconds, unlike the log line.
				TimeStampDebug($"Get Credential: {masterModuleSN} - Elapsed time: {(int)transactionTime.TotalSeconds}.{transactionTime.Milliseconds} s");
                // For 3 s and 45 ms the log line shows "3.045 s".
                mlogger.Info("Get Credential process terminated::Elapsed time: {0}.{1:000} s::Site Id: {2}::Reader Id: {3}", (int)transactionTime.TotalSeconds, transactionTime.Milliseconds, masterModuleSN, readerSN );
				}
                        
            // This is the normal exit. The outer catch does the same restore and release, so an
            // exception thrown by the finally block's awaits still frees the semaphore and
            // re-enables scanning.
            BackgroundScanningEnabled = true;
			ReleaseConnectSemaphore();
			}
			catch( Exception ex )
			{
				// This reports only to the debug output, not to mlogger.
				TimeStampDebug($"GetCredential: {ex.Message}");
				BackgroundScanningEnabled = true;
				ReleaseConnectSemaphore();
			}
        }
                
        #endregion
    }
}
