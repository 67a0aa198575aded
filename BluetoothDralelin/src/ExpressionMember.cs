using System;
using System.Linq.Expressions;
using System.Reflection;
using InvalidOperationException = System.InvalidOperationException;

namespace Bluetooth.Dralelin
{
    /// <summary>
    /// Strongly-typed & Intellisense friendly member access.
    /// </summary>
    public class Member
    {
        /// <summary>
        /// Info holds whatever MemberInfo was given; the As methods below rely on its kind.
        /// </summary>
        public MemberInfo Info { get; private set; }

        public Member(MemberExpression expression)
        {
            Info = expression.Member;
        }

        public Member(MemberInfo info)
        {
            Info = info;
        }

        public PropertyInfo AsProperty()
        {
            // These are direct casts. They throw InvalidCastException when Info is a different
            // kind of member, and return null when Info is null.
            return (PropertyInfo)Info;
        }

        public FieldInfo AsField()
        {
            return (FieldInfo)Info;
        }

        public MethodInfo AsMethod()
        {
            return (MethodInfo)Info;
        }

        public override string ToString()
        {
            return Info.Name;
        }

        public static implicit operator string(Member member)
        {
            // member must not be null here. The MemberInfo and MethodInfo conversions below return
            // null for a null Member instead.
            return member.ToString();
        }

        public static implicit operator MemberInfo(Member member)
        {
            return member?.Info;
        }

        public static implicit operator MethodInfo(Member member)
        {
            // This throws InvalidCastException when Info is not a method.
            return member?.AsMethod();
        }

        public static implicit operator Member(MemberInfo memberInfo)
        {
            // A null MemberInfo still produces a Member, whose Info is null.
            return new Member(memberInfo);
        }

        public static Member Of(Expression<Action> methodCall)
        {
            return ExpressionMember.AsMethod(methodCall);
        }

        public static Member Of<T>(Expression<Action<T>> methodCall)
        {
            return ExpressionMember.AsMethod(methodCall);
        }

        public static Member Of(Expression<Func<object>> member)
        {
            return ExpressionMember.AsMemberOrMethod(member);
        }

        public static Member Of<T>(Expression<Func<T, object>> member)
        {
            return ExpressionMember.AsMemberOrMethod(member);
        }
    }

    /// <summary>
    /// Reads the member or method named by a lambda, for Member.Of.
    /// </summary>
    public static class ExpressionMember
    {
        /// <summary>
        /// The lambda body must be a method call, e.g. () => Refresh().
        /// </summary>
        public static Member AsMethod(LambdaExpression aExpression)
        {
            MethodCallExpression methodCall = RemoveConvert(aExpression.Body) as MethodCallExpression;
            if (methodCall == null)
            {
                throw new InvalidOperationException(string.Format("'{0}' is not a method call", aExpression));
            }

            return new Member(methodCall.Method);
        }

        /// <summary>
        /// The lambda body must be a property or field access, e.g. () => dummy.DisplayName, or a
        /// method call. A value-type member comes boxed in a Convert node, which is skipped.
        /// </summary>
        public static Member AsMemberOrMethod(LambdaExpression aExpression)
        {
            Expression body = RemoveConvert(aExpression.Body);

            MemberExpression memberAccess = body as MemberExpression;
            if (memberAccess != null)
            {
                return new Member(memberAccess);
            }

            MethodCallExpression methodCall = body as MethodCallExpression;
            if (methodCall != null)
            {
                return new Member(methodCall.Method);
            }

            throw new InvalidOperationException(string.Format("'{0}' is neither a member access nor a method call", aExpression));
        }

        private static Expression RemoveConvert(Expression aExpression)
        {
            while (aExpression.NodeType == ExpressionType.Convert || aExpression.NodeType == ExpressionType.ConvertChecked)
            {
                aExpression = ((UnaryExpression)aExpression).Operand;
            }

            return aExpression;
        }
    }

#pragma warning disable S1944 // We need reflection in this class

    /// <summary>
    /// Serializations methods for buffers using BigEndian format.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// Reference point for every UNIX-time conversion in this class. Its Kind is Unspecified.
        /// </summary>
        private static DateTime m_referenceDate = new DateTime(1970, 1, 1);

        #region Serialization
        /// <summary>
        /// Serialize a DateTime? in UNIX format. The byte order is swapped to Network Byte Order if needed.
        /// </summary>
        /// <param name="aDateTime">The DateTime value to serialize or null.</param>
        /// <param name="aSwapByteOrder">If true the byte order of the serialized value is swapped from host order to network order. Default value is true.</param>
        /// <returns>A uint in UNIX format. In case of a null value uint.MaxValue is returned.</returns>
        public static uint ConvertDateTimeToUnixTime(DateTime? aDateTime, bool aSwapByteOrder = true)
        {
            if (aDateTime.HasValue)
            {
                // DateTime subtraction ignores Kind, and the reference date has Kind Unspecified.
                // A local-time input therefore yields a value shifted by the local UTC offset, so
                // callers pass UTC values.
                TimeSpan duration = aDateTime.Value - m_referenceDate;
                // The cast truncates fractional seconds. Example: one day after the reference date
                // gives 86400 (0x00015180), which becomes 0x80510100 after the swap on a
                // little-endian host.
                return aSwapByteOrder ? ToNetworkOrder((uint)duration.TotalSeconds) : (uint)duration.TotalSeconds;
            }
            // uint.MaxValue is all 0xFF bytes, so returning it unswapped gives the same wire value
            // as swapping it. ConvertUnixTimeToDateTime reads it back as null.
            return uint.MaxValue;
        }

        /// <summary>
        /// Unserialize a given UNIX time uint to a DateTime. If the UNIX time value is 0 or uint.MaxValue a null value is returned. The byte order of the given value is swapped from Network Order to host order if needed.
        /// </summary>
        /// <param name="aUnixTime">The UNIX time to convert.</param>
        /// <param name="aSwapByteOrder">If true the byte order of the given value is swapped from network order to host order. Default value is true.</param>
        /// <returns>A DateTime or null.</returns>
        public static DateTime? ConvertUnixTimeToDateTime(uint aUnixTime, bool aSwapByteOrder = true)
        {
            // Both sentinels have the same bytes in either order, so they are checked before the
            // swap. A stored 0 also reads back as null, so a DateTime equal to the reference date
            // does not round-trip.
            if (aUnixTime == 0 || aUnixTime == uint.MaxValue)
            {
                return null;
            }
            if (aSwapByteOrder)
            {
                aUnixTime = ToHostOrder(aUnixTime);
            }
            return m_referenceDate + TimeSpan.FromSeconds(aUnixTime);
        }

        /// <summary>
        /// Unserialize a given UNIX time uint to a DateTime. The byte order of the given value is swapped from Network Order to host order if needed.
        /// </summary>
        /// <param name="aUnixTime">The UNIX time to convert.</param>
        /// <param name="aSwapByteOrder">If true the byte order of the given value is swapped from network order to host order. Default value is true.</param>
        /// <returns>A DateTime.</returns>
        public static DateTime ConvertUnixTimeToDateTimeNotNull(uint aUnixTime, bool aSwapByteOrder = true)
        {
            if (aSwapByteOrder)
            {
                aUnixTime = ToHostOrder(aUnixTime);
            }
            // There is no sentinel check here. 0 returns the reference date itself, and
            // uint.MaxValue returns a date about 136 years later.
            return m_referenceDate + TimeSpan.FromSeconds((double)aUnixTime);
        }

        /// <summary>
        /// Reverses the byte order of a UInt64. Transform a value from host order (little endian) to Network Order (Big Endian).
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt64 byte swapped.</returns>
        public static ulong ToNetworkOrder(ulong aValue)
        {
            byte[] buffer = BitConverter.GetBytes(aValue);
            uint part1 = BitConverter.ToUInt32(buffer, 0);
            uint part2 = BitConverter.ToUInt32(buffer, 4);
            part1 = ToNetworkOrder(part1);
            part2 = ToNetworkOrder(part2);
            Buffer.BlockCopy(BitConverter.GetBytes(part1), 0, buffer, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(part2), 0, buffer, 0, 4);
            return BitConverter.ToUInt64(buffer, 0);
        }

        /// <summary>
        /// Reverses the byte order of an Int32. Transform a value from host order (little endian) to Network Order (Big Endian).
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The Int32 byte swapped.</returns>
        public static int ToNetworkOrder(int aValue)
        {
            return System.Net.IPAddress.HostToNetworkOrder(aValue);
        }

        /// <summary>
        /// Reverses the byte order of a UInt32. Transform a value from host order (little endian) to Network Order (Big Endian).
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt32 byte swapped.</returns>
        public static uint ToNetworkOrder(uint aValue)
        {
            // Casting through int keeps all 32 bits in the default unchecked context, so values
            // above int.MaxValue swap correctly. On a big-endian host HostToNetworkOrder returns
            // the value unchanged.
            return (uint)System.Net.IPAddress.HostToNetworkOrder((int)aValue);
        }

        /// <summary>
        /// Reverses the byte order of a UInt16. Transform a value from host order (little endian) to Network Order (Big Endian).
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt16 byte swapped.</returns>
        public static ushort ToNetworkOrder(ushort aValue)
        {
            return (ushort)System.Net.IPAddress.HostToNetworkOrder((short)aValue);
        }
        #endregion

        #region Unserialization

        /// <summary>
        /// Reverses the byte order from network byte order (big endian) to host order (little endian) of a UInt64.
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt64 byte swapped.</returns>
        public static ulong ToHostOrder(ulong aValue)
        {
            byte[] buffer = BitConverter.GetBytes(aValue);
            uint part1 = BitConverter.ToUInt32(buffer, 0);
            uint part2 = BitConverter.ToUInt32(buffer, 4);
            part1 = ToHostOrder(part1);
            part2 = ToHostOrder(part2);
            Buffer.BlockCopy(BitConverter.GetBytes(part1), 0, buffer, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(part2), 0, buffer, 0, 4);
            return BitConverter.ToUInt64(buffer, 0);
        }

        /// <summary>
        /// Reverses the byte order from network byte order (big endian) to host order (little endian) of an Int32.
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The Int32 byte swapped.</returns>
        public static int ToHostOrder(int aValue)
        {
            return System.Net.IPAddress.NetworkToHostOrder(aValue);
        }

        /// <summary>
        /// Reverses the byte order from network byte order (big endian) to host order (little endian) of an UInt32.
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt32 byte swapped.</returns>
        public static uint ToHostOrder(uint aValue)
        {
            return (uint)System.Net.IPAddress.NetworkToHostOrder((int)aValue);
        }

        /// <summary>
        /// Reverses the byte order from network byte order (big endian) to host order (little endian) of an Int16.
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The Int16 byte swapped.</returns>
        public static short ToHostOrder(short aValue)
        {
            return System.Net.IPAddress.NetworkToHostOrder(aValue);
        }

        /// <summary>
        /// Reverses the byte order from network byte order (big endian) to host order (little endian) of an UInt16.
        /// </summary>
        /// <param name="aValue">The value to reverse byte order.</param>
        /// <returns>The UInt16 byte swapped.</returns>
        public static ushort ToHostOrder(ushort aValue)
        {
            return (ushort)System.Net.IPAddress.NetworkToHostOrder((short)aValue);
        }
        #endregion

        #region Unicode String

        /// <summary>
        /// Serialize a string to a fixed byte array buffer using Unicode encoding.
        /// </summary>
        /// <param name="aString">The string to serialize</param>
        /// <param name="aArraySize">The size of the resulting byte array (padded with \0)</param>
        /// <returns>An array of bytes containing a serialized string v.</returns>
        public static byte[] SerializeStringUnicode(string aString, uint aArraySize)
        {
            byte[] buffer = new byte[aArraySize];
            buffer.Initialize();
            // A null string yields an all-zero buffer, which the Unserialize methods read back as
            // an empty string.
            if (aString != null)
            {
                // BigEndianUnicode uses two bytes per character outside surrogate pairs, so
                // aArraySize is a byte count. "AB" needs 4 bytes (00 41 00 42), and a 10-byte
                // buffer keeps 6 zero bytes of padding.
                byte[] stringBuffer = System.Text.Encoding.BigEndianUnicode.GetBytes(aString);
                if (stringBuffer.Length <= aArraySize)
                {
                    // An exact fit leaves no terminating zero. The Unserialize methods then return
                    // the whole decoded string.
                    stringBuffer.CopyTo(buffer, 0);
                }
                else
                {
                    throw new System.ArgumentException(string.Format("The string to serialize is too long for the room available. String length: {0}, available length: {1}.", stringBuffer.Length, aArraySize));
                }
            }
            return buffer;
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using Unicode encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringUnicode(byte[] aByteArray)
        {
            if (aByteArray != null)
            {
                string result = System.Text.Encoding.BigEndianUnicode.GetString(aByteArray);
                // Everything from the first '\0' on is dropped, so padding and any bytes after a
                // terminator are ignored.
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                // A null array gives an empty string, never null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using Unicode encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <param name="aStartIndex">Starting index to unserialize.</param>
        /// <param name="aLength">Number of bytes to unserialize.</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringUnicode(byte[] aByteArray, int aStartIndex, int aLength)
        {
            if (aByteArray != null)
            {
                // aStartIndex and aLength must lie inside aByteArray, or GetString throws
                // ArgumentOutOfRangeException.
                string result = System.Text.Encoding.BigEndianUnicode.GetString(aByteArray, aStartIndex, aLength);
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion

        #region ASCII String

        /// <summary>
        /// Serialize a string to a fixed byte array buffer using ASCII encoding.
        /// </summary>
        /// <param name="aString">The string to serialize</param>
        /// <param name="aArraySize">The size of the resulting byte array (padded with \0)</param>
        /// <returns>An array of bytes containing a serialized string v.</returns>
        public static byte[] SerializeStringASCII(string aString, uint aArraySize)
        {
            byte[] buffer = new byte[aArraySize];
            buffer.Initialize();
            if (aString != null)
            {
                // Encoding.ASCII replaces characters above 0x7F with '?', so such text does not
                // round-trip. The byte count here equals the character count.
                byte[] stringBuffer = System.Text.Encoding.ASCII.GetBytes(aString);
                if (stringBuffer.Length <= aArraySize)
                {
                    stringBuffer.CopyTo(buffer, 0);
                }
                else
                {
                    throw new System.ArgumentException(string.Format("The string to serialize is too long for the room available. String length: {0}, available length: {1}.", stringBuffer.Length, aArraySize));
                }
            }
            return buffer;
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using ASCII encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringASCII(byte[] aByteArray)
        {
            if (aByteArray != null)
            {
                // Bytes above 0x7F decode as '?'.
                string result = System.Text.Encoding.ASCII.GetString(aByteArray);
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using ASCII encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <param name="aStartIndex">Starting index to unserialize.</param>
        /// <param name="aLength">Number of bytes to unserialize.</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringASCII(byte[] aByteArray, int aStartIndex, int aLength)
        {
            if (aByteArray != null)
            {
                string result = System.Text.Encoding.ASCII.GetString(aByteArray, aStartIndex, aLength);
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion

        #region UTF8 String

        /// <summary>
        /// Serialize a string to a fixed byte array buffer using UTF8 encoding.
        /// </summary>
        /// <param name="aString">The string to serialize</param>
        /// <param name="aArraySize">The size of the resulting byte array (padded with \0)</param>
        /// <returns>An array of bytes containing a serialized string v.</returns>
        public static byte[] SerializeStringUTF8(string aString, uint aArraySize)
        {
            byte[] buffer = new byte[aArraySize];
            buffer.Initialize();
            if (aString != null)
            {
                // The size check counts UTF-8 bytes, not characters: "é" takes 2 bytes. A string
                // that does not fit throws instead of being cut, so a multibyte sequence is never
                // split on write.
                byte[] stringBuffer = System.Text.Encoding.UTF8.GetBytes(aString);
                if (stringBuffer.Length <= aArraySize)
                {
                    stringBuffer.CopyTo(buffer, 0);
                }
                else
                {
                    throw new System.ArgumentException(string.Format("The string to serialize is too long for the room available. String length: {0}, available length: {1}.", stringBuffer.Length, aArraySize));
                }
            }
            return buffer;
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using UTF8 encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringUTF8(byte[] aByteArray)
        {
            if (aByteArray != null)
            {
                string result = System.Text.Encoding.UTF8.GetString(aByteArray);
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unserialize a fixed byte array buffer to a string using UTF8 encoding.
        /// </summary>
        /// <param name="aByteArray">The byte array to unserialize</param>
        /// <param name="aStartIndex">Starting index to unserialize.</param>
        /// <param name="aLength">Number of bytes to unserialize.</param>
        /// <returns>The string value.</returns>
        public static string UnserializeToStringUTF8(byte[] aByteArray, int aStartIndex, int aLength)
        {
            if (aByteArray != null)
            {
                // If the range cuts through a multibyte sequence, the partial bytes decode as
                // U+FFFD.
                string result = System.Text.Encoding.UTF8.GetString(aByteArray, aStartIndex, aLength);
                int indexOf = result.IndexOf('\0');
                if (indexOf != -1)
                {
                    return result.Substring(0, indexOf);
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion

        #region IP Address

        /// <summary>
        /// Unserialize IP Address as uint to User readable string of format 0.0.0.0.
        /// If bytes are in Network Byte Order (Big Endian), then the byte positions are:
        /// 1st address byte at MSByte
        /// 2nd address byte at MSByte - 1
        /// 3rd address byte at MSByte - 2
        /// 4th address byte at LSByte
        /// If bytes are in host order (Little endian), set conversion parameter to true.
        /// </summary>
        /// <param name="aIPAddress">The uint containing IP address bytes</param>
        /// <param name="aConvertToHostOrder">Indicate whether bytes should be converted to Host Byte Order.</param>
        /// <returns>A string containing the unserialized IP Address.</returns>
        public static string UnserializeIPAddressToString(uint aIPAddress, bool aConvertToHostOrder)
        {
            if (aIPAddress == 0)
            {
                return null;
            }
            if (aConvertToHostOrder)
            {
                aIPAddress = SerializationHelper.ToHostOrder(aIPAddress);
            }
            byte[] ipBuffer = BitConverter.GetBytes(aIPAddress);
            return string.Format("{3}.{2}.{1}.{0}", ipBuffer[0].ToString(), ipBuffer[1].ToString(), ipBuffer[2].ToString(), ipBuffer[3].ToString());
        }

        /// <summary>
        /// Serialize IP Address as user readable string of the format 0.0.0.0 to uint.
        /// If the byte order of the system is not Big Endian (network byte order), then the byte positions are:
        /// 1st address byte at MSByte
        /// 2nd address byte at MSByte - 1
        /// 3rd address byte at MSByte - 2
        /// 4th address byte at LSByte
        /// If bytes are in host order (little endian), set conversion parameter to true.
        /// </summary>
        /// <param name="aIPAddressString">The string containing the IP address.</param>
        /// <param name="aConvertToNetworkOrder">Indicate whether the serialized value should be converted to Network Byte Order.</param>
        /// <returns>A uint containing the serialized IP address.</returns>
        public static uint SerializeIPAddress(string aIPAddressString, bool aConvertToNetworkOrder)
        {
            uint result = 0;
            if (!string.IsNullOrEmpty(aIPAddressString))
            {
                string[] parts = aIPAddressString.Split('.');
                // A string without exactly four dot-separated parts leaves the result at 0.
                // byte.Parse throws FormatException or OverflowException for a part that is not a
                // number from 0 to 255.
                if (parts.Length == 4)
                {
                    result = BitConverter.ToUInt32(new byte[] { byte.Parse(parts[3]), byte.Parse(parts[2]), byte.Parse(parts[1]), byte.Parse(parts[0]) }, 0);
                }
            }
            if (aConvertToNetworkOrder)
            {
                return SerializationHelper.ToNetworkOrder(result);
            }
            else
            {
                return result;
            }
        }

        #endregion

        #region XML Serialization

        /// <summary>
        /// Converts the object of type T to an XML string value.
        /// </summary>
        /// <typeparam name="T">The type of class to be converted.</typeparam>
        /// <param name="classObject">the classObject to be converted to an xml.</param>
        /// <returns>A string containing the XML format of the object.</returns>
        public static string ConvertObjectToXMLString<T>(T classObject)
        {
            if (classObject == null)
                throw new System.ArgumentException("ConvertObjectToXMLString - classObject parameter value is null");

            try
            {
                var sb = new System.Text.StringBuilder();
                // The serializer is built for the static type T. A derived instance passed as T
                // fails unless it is declared with XmlInclude, and that failure ends in the catch
                // and returns null.
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                using (var writer = System.Xml.XmlWriter.Create(sb))
                {
                    serializer.Serialize(writer, classObject);
                    // Closing flushes the writer into the StringBuilder; reading sb before that
                    // could return incomplete XML. Writing to a StringBuilder makes the
                    // declaration state utf-16 encoding.
                    writer.Close();
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                // Every serialization failure returns null, so callers check for null rather than
                // catching exceptions.
                return null;
            }
        }

        /// <summary>
        /// Create a class object of the type T using data of xmlString.
        /// </summary>
        /// <typeparam name="T">The type of class to be created. It must have BaseItem as parent and XmlInclude(typeof(child class)).</typeparam>
        /// <param name="xmlString">The XML data to instantiate the class.</param>
        /// <returns>An instance of type T.</returns>
        public static T ConvertXmlStringtoObject<T>(string xmlString) where T : BaseItem, new()
        {
            // Only null throws. An empty string reaches the parser and ends in the catch.
            if (xmlString == null)
                throw new System.ArgumentException("ConvertXmlStringtoObject - xmlString parameter value is null");
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                T returnObject;
                // With Prohibit, any DOCTYPE throws. A null XmlResolver stops external resources
                // from being fetched.
                using (var reader = new System.IO.StringReader(xmlString))
                using (var xmlReader = System.Xml.XmlReader.Create(reader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    returnObject = (T)serializer.Deserialize(xmlReader);
                }
                return returnObject;
            }
            catch (Exception)
            {
                // Any parse failure returns a new default T, including empty input or a DOCTYPE
                // rejected by Prohibit. Callers cannot tell a failed parse from a document holding
                // default values.
                return new T();
            }
        }

        #endregion

        #region C Struct serialiazation

        /// <summary>
        /// Serialize a .Net structure to raw bytes using LayoutKind.Sequential. 
        /// </summary>
        /// <param name="aStruct">The structure to serialize.</param>
        /// <returns>The bytes containing the serialized structure.</returns>
        public static byte[] SerializeStruct(object aStruct)
        {
            // SizeOf throws for null or for a type without a marshalable layout. The buffer length
            // always equals the marshaled size.
            int size = System.Runtime.InteropServices.Marshal.SizeOf(aStruct);
            byte[] buffer = new byte[size];
            IntPtr mainPointer = IntPtr.Zero;
            try
            {
                mainPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure whose fields would need freeing.
                System.Runtime.InteropServices.Marshal.StructureToPtr(aStruct, mainPointer, false);
                System.Runtime.InteropServices.Marshal.Copy(mainPointer, buffer, 0, size);
                return buffer;
            }
            finally
            {
                // AllocHGlobal can throw before the assignment, which leaves the pointer at Zero,
                // so the free is guarded.
                if (mainPointer != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(mainPointer);
                }
            }
        }

        /// <summary>
        /// Unserialize a raw buffer to a structure. The structure must have LayoutKind.Sequential, CharSet.Ansi, Pack=1.
        /// The structure size declared must be equal or greater than the data size received.
        /// </summary>
        /// <typeparam name="S">The type of structure to unserialize.</typeparam>
        /// <param name="aBuffer">The data containing the serialized structure.</param>
        /// <param name="aDataSize">The size of the data received.</param>
        /// <returns>An instance of the structure if success.</returns>
        /// <exception cref="ArgumentException">If the given data was null or empty.</exception>
        public static S UnserializeToStruct<S>(byte[] aBuffer, uint aDataSize)
        {
            S structure;
            // The data must be at least the marshaled size of S. Only the first SizeOf(S) bytes
            // are read and extra bytes are ignored. Example: for an 8-byte S, aDataSize 12 reads
            // bytes 0 to 7, and aDataSize 6 throws.
            if (aDataSize > 0 && System.Runtime.InteropServices.Marshal.SizeOf(typeof(S)) <= aDataSize)
            {
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(S));
                // The allocation sits outside the try, so a failed allocation leaves nothing to
                // free.
                IntPtr mainPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                try
                {
                    // aDataSize is not compared with aBuffer.Length. Marshal.Copy throws if
                    // aBuffer is null or shorter than SizeOf(S).
                    System.Runtime.InteropServices.Marshal.Copy(aBuffer, 0, mainPointer, size);
                    structure = (S)System.Runtime.InteropServices.Marshal.PtrToStructure(mainPointer, typeof(S));
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(mainPointer);
                }
            }
            else
            {
                throw new System.ArgumentException(string.Format("SerializationHelper - UnserializeToStruct : {0} struct size: {1}, receive size: {2}", typeof(S), System.Runtime.InteropServices.Marshal.SizeOf(typeof(S)), aDataSize));
            }
            return structure;
        }

        #endregion
    }
}
#pragma warning restore S1944 // We need reflection in this class
