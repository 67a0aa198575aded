// Stands in for Com.AugustCellars.CoAP's Message (and its type, code and option values): one CoAP
// message with its RFC 7252 wire encoding and decoding.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Com.AugustCellars.CoAP
{
    /// <summary>CoAP message type (RFC 7252 §3).</summary>
    public enum MessageType
    {
        /// <summary>Confirmable.</summary>
        CON = 0,
        /// <summary>Non-confirmable.</summary>
        NON = 1,
        /// <summary>Acknowledgement.</summary>
        ACK = 2,
        /// <summary>Reset.</summary>
        RST = 3
    }

    /// <summary>Request codes (class 0), as values of <see cref="Message.Code"/>.</summary>
    public enum Method
    {
        GET = 1,
        POST = 2,
        PUT = 3,
        DELETE = 4
    }

    /// <summary>Response codes, as values of <see cref="Message.Code"/> (class * 32 + detail).</summary>
    public enum StatusCode
    {
        /// <summary>2.04</summary>
        Changed = 68,
        /// <summary>2.05</summary>
        Content = 69,
        /// <summary>4.00</summary>
        BadRequest = 128,
        /// <summary>4.02</summary>
        BadOption = 130,
        /// <summary>4.03</summary>
        Forbidden = 131,
        /// <summary>4.04</summary>
        NotFound = 132
    }

    /// <summary>Option numbers (RFC 7252 §5.10); any other number may be used too.</summary>
    public enum OptionType
    {
        UriPath = 11,
        ContentFormat = 12,
        UriQuery = 15
    }

    /// <summary>One option of a message: its number and raw value.</summary>
    public class Option
    {
        public Option(OptionType aType, byte[] aValue)
        {
            Type = aType;
            Value = aValue ?? new byte[0];
        }

        public OptionType Type { get; }

        public byte[] Value { get; }
    }

    /// <summary>
    /// A CoAP message (RFC 7252): header (version 1, <see cref="Type"/>, token length,
    /// <see cref="Code"/>, <see cref="ID"/>), <see cref="Token"/>, <see cref="Options"/> and
    /// <see cref="Payload"/>. <see cref="Encode"/> and <see cref="Decode"/> convert to and from the
    /// wire format.
    /// </summary>
    public class Message
    {
        private const byte PayloadMarker = 0xFF;

        public Message()
        {
        }

        /// <param name="aType">Message type.</param>
        /// <param name="aCode">Code, e.g. (int)Method.POST or (int)StatusCode.Changed.</param>
        public Message(MessageType aType, int aCode)
        {
            Type = aType;
            Code = aCode;
        }

        public MessageType Type { get; set; }

        /// <summary>Code byte: class * 32 + detail (0.02 POST = 2, 2.04 = 68, 4.03 = 131).</summary>
        public int Code { get; set; }

        /// <summary>The code written "c.dd", e.g. "2.04".</summary>
        public string CodeString => string.Format("{0}.{1:00}", Code >> 5, Code & 0x1F);

        /// <summary>Message ID, 0..65535, matches an ACK to its CON.</summary>
        public int ID { get; set; }

        /// <summary>Token, 0..8 bytes, matches a response to its request.</summary>
        public byte[] Token { get; set; } = new byte[0];

        /// <summary>Options, in any order; encoded sorted by number (same numbers keep their order).</summary>
        public List<Option> Options { get; } = new List<Option>();

        /// <summary>Payload; null or empty when none.</summary>
        public byte[] Payload { get; set; }

        /// <summary>The payload as UTF-8 text; null when there is no payload.</summary>
        public string PayloadString
        {
            get => Payload == null ? null : Encoding.UTF8.GetString(Payload);
            set => Payload = value == null ? null : Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// The Uri-Path options joined with "/" (e.g. "register"); setting replaces them with one
        /// option per non-empty segment.
        /// </summary>
        public string UriPath
        {
            get => string.Join("/", Options.Where(o => o.Type == OptionType.UriPath).Select(o => Encoding.UTF8.GetString(o.Value)));
            set
            {
                Options.RemoveAll(o => o.Type == OptionType.UriPath);
                foreach (string vSegment in (value ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Options.Add(new Option(OptionType.UriPath, Encoding.UTF8.GetBytes(vSegment)));
                }
            }
        }

        /// <summary>The code byte of class c and detail dd (c.dd).</summary>
        public static int MakeCode(int aClass, int aDetail)
        {
            return (aClass << 5) | aDetail;
        }

        /// <summary>The message in RFC 7252 wire format. Throws ArgumentException for a value out of range.</summary>
        public byte[] Encode()
        {
            byte[] vToken = Token ?? new byte[0];
            if (vToken.Length > 8)
            {
                throw new ArgumentException("Token longer than 8 bytes");
            }
            if (Code < 0 || Code > 255 || ID < 0 || ID > 0xFFFF)
            {
                throw new ArgumentException("Code or ID out of range");
            }
            List<byte> vBytes = new List<byte>
            {
                (byte)((1 << 6) | ((int)Type << 4) | vToken.Length),
                (byte)Code,
                (byte)(ID >> 8),
                (byte)ID
            };
            vBytes.AddRange(vToken);

            int vLastNumber = 0;
            foreach (Option vOption in Options.OrderBy(o => (int)o.Type))
            {
                int vDelta = (int)vOption.Type - vLastNumber;
                vLastNumber = (int)vOption.Type;
                int vHeaderIndex = vBytes.Count;
                vBytes.Add(0);
                int vDeltaNibble = AddExtended(vBytes, vDelta);
                int vLengthNibble = AddExtended(vBytes, vOption.Value.Length);
                vBytes[vHeaderIndex] = (byte)((vDeltaNibble << 4) | vLengthNibble);
                vBytes.AddRange(vOption.Value);
            }

            if (Payload != null && Payload.Length > 0)
            {
                vBytes.Add(PayloadMarker);
                vBytes.AddRange(Payload);
            }
            return vBytes.ToArray();
        }

        /// <summary>Reads a message in RFC 7252 wire format. Throws FormatException when it is malformed.</summary>
        public static Message Decode(byte[] aBytes)
        {
            if (aBytes == null || aBytes.Length < 4)
            {
                throw new FormatException("CoAP message shorter than its header");
            }
            if (aBytes[0] >> 6 != 1)
            {
                throw new FormatException("Unknown CoAP version");
            }
            int vTokenLength = aBytes[0] & 0x0F;
            if (vTokenLength > 8 || aBytes.Length < 4 + vTokenLength)
            {
                throw new FormatException("Bad CoAP token length");
            }
            Message vMessage = new Message
            {
                Type = (MessageType)((aBytes[0] >> 4) & 0x03),
                Code = aBytes[1],
                ID = (aBytes[2] << 8) | aBytes[3],
                Token = aBytes.Skip(4).Take(vTokenLength).ToArray()
            };

            int vPosition = 4 + vTokenLength;
            int vNumber = 0;
            while (vPosition < aBytes.Length)
            {
                byte vHeader = aBytes[vPosition++];
                if (vHeader == PayloadMarker)
                {
                    if (vPosition == aBytes.Length)
                    {
                        throw new FormatException("CoAP payload marker without payload");
                    }
                    vMessage.Payload = aBytes.Skip(vPosition).ToArray();
                    break;
                }
                vNumber += ReadExtended(aBytes, ref vPosition, vHeader >> 4);
                int vLength = ReadExtended(aBytes, ref vPosition, vHeader & 0x0F);
                if (vPosition + vLength > aBytes.Length)
                {
                    throw new FormatException("CoAP option longer than the message");
                }
                vMessage.Options.Add(new Option((OptionType)vNumber, aBytes.Skip(vPosition).Take(vLength).ToArray()));
                vPosition += vLength;
            }
            return vMessage;
        }

        /// <summary>E.g. "CON 0.02 ID=7 Token=0A0B /register: payload".</summary>
        public override string ToString()
        {
            return string.Format("{0} {1} ID={2} Token={3} /{4}: {5}",
                Type, CodeString, ID, BitConverter.ToString(Token ?? new byte[0]).Replace("-", ""), UriPath, PayloadString);
        }

        // Appends the extended bytes of an option delta or length; returns its 4-bit nibble.
        private static int AddExtended(List<byte> aBytes, int aValue)
        {
            if (aValue < 13)
            {
                return aValue;
            }
            if (aValue < 269)
            {
                aBytes.Add((byte)(aValue - 13));
                return 13;
            }
            if (aValue < 65805)
            {
                aBytes.Add((byte)((aValue - 269) >> 8));
                aBytes.Add((byte)(aValue - 269));
                return 14;
            }
            throw new ArgumentException("Option number or length too large");
        }

        // Reads an option delta or length from its 4-bit nibble and extended bytes.
        private static int ReadExtended(byte[] aBytes, ref int aPosition, int aNibble)
        {
            switch (aNibble)
            {
                case 13:
                    if (aPosition + 1 > aBytes.Length)
                    {
                        throw new FormatException("CoAP option header cut short");
                    }
                    return aBytes[aPosition++] + 13;
                case 14:
                    if (aPosition + 2 > aBytes.Length)
                    {
                        throw new FormatException("CoAP option header cut short");
                    }
                    int vValue = ((aBytes[aPosition] << 8) | aBytes[aPosition + 1]) + 269;
                    aPosition += 2;
                    return vValue;
                case 15:
                    throw new FormatException("Reserved CoAP option nibble 15");
                default:
                    return aNibble;
            }
        }
    }
}
