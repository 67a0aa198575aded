/*
 * Parses Dralelin NFC command URIs into fixed-size byte fields returned through ref parameters,
 * with a bool reporting success. Both methods use the same sequence of checks: a case-insensitive
 * marker anywhere in the message, a host containing "command", and a query holding the command
 * keyword. The hex payload after the keyword must have an exact length and is then cut into fixed
 * slices. Any exception is caught and yields false, and the methods share no state and need no
 * call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bluetooth.Dralelin
{
  /// <summary>
  /// Class containing methods to unserialize data from Dralelin specific NFC
  /// records.
  /// </summary>
  public class NFCRecordUnserializer
  {
    #region METHODS

    /// <summary>
    /// Applies to Credentials Initialization.
    /// Unserializes an Dralelin NFC Command Message.
    /// Input Dralelin NFC URI string.
    /// </summary>
    public static bool UnserializeDralelinCommandInit(
      string aMessage, ref byte[] aSiteID, ref byte[] aCoapMasterKey, ref string aCredentialToken)
    {
      // Every early exit leaves this false, so callers must check the return value rather than the
      // ref arguments.
      bool rStatus = false;

      // A string that UriBuilder cannot parse, or any other exception below, is swallowed by the
      // empty catch and ends as false.
      try
      {
        if (!string.IsNullOrEmpty(aMessage))
        {
          // ToLower makes the marker match case-insensitive, and it may appear anywhere in the
          // whole string, not only in the scheme.
          if (aMessage.ToLower().Contains("cdviatriumcredential"))
          {
            var poUri = new UriBuilder(aMessage);

            if (!string.IsNullOrEmpty(poUri.Host))
            {
              if (poUri.Host.ToLower().Contains("command"))
              {
                if (!string.IsNullOrEmpty(poUri.Query))
                {
                  if (poUri.Query.ToLower().Contains("?init="))
                  {
                    // Removing six leading characters, the length of "?init=", leaves the payload;
                    // for example "?init=" followed by 56 characters leaves those 56.
                    var pCommandToSend = poUri.Query.Remove(0, 6);

                    if (!string.IsNullOrEmpty(pCommandToSend))
                    {
                      // Check Lengths.
                      if (pCommandToSend.Length == 56)
                      {
                        // Init Site Id
                        aSiteID = new byte[4];
                        // From this point the caller's ref arrays are replaced, so they hold new
                        // values even when a zero check below returns false.
                        aCoapMasterKey = new byte[16];

                        // Split Segments
                        var rCmdSegments = "0x";
                        // The 56-character layout is 8 hex digits of site ID (4 bytes), 32 of
                        // master key (16 bytes) and 16 characters of token kept as text, so 8 + 32
                        // + 16 = 56.
                        rCmdSegments += pCommandToSend.Substring(0, 8);
                        aSiteID = StringHelper.HexToBytes(rCmdSegments);

                        // Coap Master Key
                        rCmdSegments = "0x";
                        rCmdSegments += pCommandToSend.Substring(8, 32);
                        aCoapMasterKey = StringHelper.HexToBytes(rCmdSegments);

                        // Get the credential token
                        aCredentialToken = pCommandToSend.Substring(40, 16);

                        // An all-zero site ID or master key is rejected, while the token is not
                        // checked at all.
                        if (Enumerable.SequenceEqual(aSiteID, new byte[4]))
                        {
                          rStatus = false;
                        }
                        else if (Enumerable.SequenceEqual(aCoapMasterKey, new byte[16]))
                        {
                          rStatus = false;
                        }
                        else
                        {
                          rStatus = true;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception)
      {
      }

      return rStatus;
    }

    /// <summary>
    /// Applies to all ACTIONs.
    /// Unserializes an Dralelin NFC Command Message.
    /// Input Dralelin NFC URI string.
    /// </summary>
    public static bool UnserializeDralelinCommandAction(
      string aMessage, ref byte[] aSiteID, ref byte[] aReaderID, ref byte[] aSequenceNumber)
    {
      bool rStatus = false;

      try
      {
        if (!string.IsNullOrEmpty(aMessage))
        {
          if (aMessage.ToLower().Contains("cdviatriumcredential"))
          {
            var poUri = new UriBuilder(aMessage);

            if (!string.IsNullOrEmpty(poUri.Host))
            {
              if (poUri.Host.ToLower().Contains("command"))
              {
                if (!string.IsNullOrEmpty(poUri.Query))
                {
                  if (poUri.Query.ToLower().Contains("?action="))
                  {
                    // Eight characters are removed here, the length of "?action=".
                    var pCommandToSend = poUri.Query.Remove(0, 8);

                    if (!string.IsNullOrEmpty(pCommandToSend))
                    {
                      // Check Lengths.
                      if (pCommandToSend.Length == 24)
                      {
                        // The caller's ref arrays are overwritten from here even if the zero
                        // checks below fail.
                        aSiteID = new byte[4];
                        aReaderID = new byte[4];
                        aSequenceNumber = new byte[4];

                        // Split Segments
                        var rCmdSegments = "0x";
                        // The 24 characters split into three 8-hex-digit (4-byte) fields: site ID
                        // at 0, reader ID at 8 and sequence number at 16.
                        rCmdSegments += pCommandToSend.Substring(0, 8);
                        aSiteID = StringHelper.HexToBytes(rCmdSegments);

                        rCmdSegments = "0x";
                        rCmdSegments += pCommandToSend.Substring(8, 8);
                        aReaderID = StringHelper.HexToBytes(rCmdSegments);

                        rCmdSegments = "0x";
                        rCmdSegments += pCommandToSend.Substring(16, 8);
                        aSequenceNumber = StringHelper.HexToBytes(rCmdSegments);

                        // LEndian Transmit, Swap it for calculations.
                        System.Array.Reverse(aSequenceNumber);

                        // Only a zero site ID or zero reader ID fails, so a sequence number of
                        // zero is accepted.
                        if (Enumerable.SequenceEqual(aSiteID, new byte[4]))
                        {
                          rStatus = false;
                        }
                        else if (Enumerable.SequenceEqual(aReaderID, new byte[4]))
                        {
                          rStatus = false;
                        }
                        else
                        {
                          rStatus = true;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception)
      {
      }

      return rStatus;
    }
    #endregion //METHODS
  }
}
