/*
 * Holds the process-wide registry of object types and the byte encoding that every request and
 * response body uses. Scalars go out as 4-byte little-endian integers, and text as a length
 * followed by bytes. Numbers, dates and most variant payloads go out as strings in the fixed
 * formats set up in the constructor. WriteVariant tags each value with a type code, and
 * ReadVariant dispatches on that code back to the matching Read method; arrays recurse per
 * element, and registered objects delegate to their own Writer and Reader. All reads and writes go
 * through FDataStream at its current position, so a body is written in one pass and parsed in the
 * same order after rewinding, framed by a 24-character length header.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace velteTix
{
    public class TkbmMWGlobal
    {
        /// <summary>
        /// Keys are upper-cased names, so lookups ignore case. Registering the same name again
        /// replaces the earlier type.
        /// </summary>
        public static Hashtable zenmeVioRegisteredObjects = new Hashtable();
        /// <summary>
        /// These codes are positive; the client compares a response status against their negatives,
        /// e.g. -100200 for failed authentication.
        /// </summary>
        public const int ZENMEVIO_ERR_EXCEPTION = 100000;
        public const int ZENMEVIO_ERR_ABORT = 100001;
        public const int ZENMEVIO_ERR_SERVICENOTAVAIL = 100100;
        public const int ZENMEVIO_ERR_FUNCNOTAVAIL = 100101;
        public const int ZENMEVIO_ERR_AUTHFAILED = 100200;
        public const int ZENMEVIO_ERR_MESSAGETYPE = 108000;
        public const int ZENMEVIO_SYS_REDIRECT = 110000;

        // Register given type under the given name.
        public static void zenmeVioRegisterObject(String AName, Type AObjectType)
        {
            zenmeVioRegisteredObjects[AName.ToUpper()] = AObjectType;
        }
        public static void zenmeVioRegisterObject(Type AObjectType)
        {
            zenmeVioRegisteredObjects[AObjectType.Name.ToUpper()] = AObjectType;
        }

        /// <summary>
        /// Returns null when the name was never registered, which ReadObject reports as an unknown
        /// type.
        /// </summary>
        public static Type zenmeVioGetObjectType(String ATypeName)
        {
            return (Type)zenmeVioRegisteredObjects[ATypeName.ToUpper()];
        }

    }

    public class TkbmMWCustomTransportStream
    {
        /// <summary>
        /// Type codes written before each variant payload. An array is the element code ORed with
        /// varArray, so varArray|varByte is 0x2011, and varTypeMask strips the flag.
        /// </summary>
        const int varEmpty = 0x0000;
        const int varNull = 0x0001;
        const int varSmallint = 0x0002;
        const int varInteger = 0x0003;
        const int varSingle = 0x0004;
        const int varDouble = 0x0005;
        const int varCurrency = 0x0006;
        const int varDate = 0x0007;
        const int varOleStr = 0x0008;
        const int varDispatch = 0x0009;
        const int varError = 0x000A;
        const int varBoolean = 0x000B;
        const int varVariant = 0x000C;
        const int varUnknown = 0x000D;
        const int varDecimal = 0x000E;
        const int varUndef0F = 0x000F;
        const int varShortInt = 0x0010;
        const int varByte = 0x0011;
        const int varWord = 0x0012;
        const int varLongWord = 0x0013;
        const int varInt64 = 0x0014;
        const int varWord64 = 0x0015;
        const int varStrArg = 0x0048;
        const int varString = 0x0100;
        const int varAny = 0x0101;
        const int varArray = 0x2000;
        const int varTypeMask = 0x0FFF;
        /// <summary>
        /// Tags a registered object, whose payload is its name, then its own fields, then its name
        /// again.
        /// </summary>
        const int varZENMEVIO_VARIANT_OBJECT_TYPE = 0x05A0;

        public const String StreamFormat = "STANDARD";
        /// <summary>
        /// The first integer of every body. ReadTransportStreamHeader rejects any stream that does
        /// not start with it.
        /// </summary>
        public const int StreamIdentifier = 0x0AAA0AFF;
        // "ZENMEVIO X", 8 size digits, a space, 'X', 2 checksum digits, CR LF.
        const int VerificationHeaderSize = 24;

        /// <summary>
        /// FDataStream holds the encoded body being written or parsed. Stream is a separate side
        /// payload, sent after the arguments or received after the result.
        /// </summary>
        public MemoryStream FDataStream;
        public MemoryStream Stream;
        /// <summary>
        /// Written into each transport header, and replaced by the peer's value on reading;
        /// ReadResponseHeader then checks it.
        /// </summary>
        public String Version;
        public NumberFormatInfo zenmeVioNumberFormat = new NumberFormatInfo();
        public DateTimeFormatInfo zenmeVioDateTimeFormat = new DateTimeFormatInfo();

        public TkbmMWCustomTransportStream()
        {
            this.FDataStream = new MemoryStream();
            this.Stream = new MemoryStream();
            this.Version = "102";
            // Eight decimals, a '.' separator, no digit grouping and a leading '-'. So 1234.5 goes
            // out as "1234.50000000" and -0.5 as "-0.50000000".
            this.zenmeVioNumberFormat.NumberDecimalDigits = 8;
            this.zenmeVioNumberFormat.NumberDecimalSeparator = ".";
            zenmeVioNumberFormat.NumberGroupSizes = new int[] {0};
            this.zenmeVioNumberFormat.NumberNegativePattern = 1;
            this.zenmeVioNumberFormat.NegativeSign = "-";
            // Date-times go out as 17 digits, e.g. 2020-01-02 03:04:05.006 becomes
            // "20200102030405006".
            // Set last, since setting the long date or time pattern resets the full pattern.
            this.zenmeVioDateTimeFormat.LongDatePattern = "yyyyMMdd";
            this.zenmeVioDateTimeFormat.LongTimePattern = "HHmmssfff";
            this.zenmeVioDateTimeFormat.FullDateTimePattern = "yyyyMMddHHmmssfff";
        }

        // Write an integer
        public void WriteInteger(int aInt)
        {
            WriteInteger((Int64)aInt);
        }

        /// <summary>
        /// Only the low 32 bits go out, least significant byte first. For example, 300 becomes 2C
        /// 01 00 00 and -1 becomes FF FF FF FF.
        /// </summary>
        public void WriteInteger(Int64 aInt)
        {
            FDataStream.WriteByte((byte)(aInt & 0xFF));
            FDataStream.WriteByte((byte)((aInt & 0xFF00) >> 8));
            FDataStream.WriteByte((byte)((aInt & 0xFF0000) >> 16));
            FDataStream.WriteByte((byte)((aInt & 0xFF000000) >> 24));
        }

        // Write an count
        public void WriteCount(int aCount)
        {
            WriteInteger(aCount);
        }

        // Write a size
        public void WriteSize(int aSize)
        {
            WriteInteger(aSize);
        }

        // Write an identifier
        public void WriteIdentifier(int aIdentifier)
        {
            WriteInteger(aIdentifier);
        }

        // Write a type
        public void WriteType(int aType)
        {
            WriteInteger(aType);
        }

        // Write a float in string format
        public void WriteFloat(double aFloat)
        {
            // The "N" format rounds to eight decimals, so 0.123456789 is sent as "0.12345679".
            String S = aFloat.ToString("N", zenmeVioNumberFormat);
            WriteString(S);
        }

        // Write a date in string format
        public void WriteDate(DateTime aDate)
        {
            String S = aDate.ToString("D", zenmeVioDateTimeFormat);
            WriteString(S);
        }

        // Write a time in string format
        public void WriteTime(DateTime aTime)
        {
            String S = aTime.ToString("T", zenmeVioDateTimeFormat);
            WriteString(S);
        }

        // Write a datetime in string format
        public void WriteDateTime(DateTime aDateTime)
        {
            String S = aDateTime.ToString("F", zenmeVioDateTimeFormat);
            WriteString(S);
        }

        // Write a widestring in string format
        public void WriteWideString(String aString)
        {
            Byte[] F;
            int Size;

            // A null string and an empty one both write a length of 0 and read back as "".
            if (aString == null)
            {
                Size = 0;
                WriteInteger(Size);
            }
            else
            {
                UTF8Encoding encoding = new UTF8Encoding();
                F = encoding.GetBytes(aString);
                // The length is the UTF-8 byte count, not the char count; "é" writes a length of
                // 2.
                Size = F.Length;
                WriteInteger(Size);
                FDataStream.Write(F,0,Size);
            }
        }

        // Write a string.
        public void WriteString(String aString)
        {
            long Size;
            if (aString == null)
            {
                Size = 0;
                WriteInteger(Size);
            }
            else
            {
                // Each char is narrowed to its low byte, so the length written equals the number
                // of bytes that follow. ReadString widens each byte back to a char, so only
                // characters up to U+00FF keep their value.
                Size = aString.Length;
                char[] C = aString.ToCharArray();
                byte[] B = new byte[C.Length];
                for (int i = 0; i < C.Length; i++)
                    B[i] = (byte)C[i];
                WriteInteger(Size);
                FDataStream.Write(B, 0, B.Length);
            }
        }

        // Write a range
        public void WriteRange(int aFrom, int aTo)
        {
            WriteInteger(aFrom);
            WriteInteger(aTo);
        }

        // Write a stream
        public void WriteStream(MemoryStream aStream)
        {
            // The length prefix lets ReadStream copy exactly that many bytes. WriteTo copies the
            // whole buffer regardless of aStream.Position.
            WriteInteger(aStream.Length);
            aStream.WriteTo(this.FDataStream);
        }

        public void WriteVariantArray(Object aVariant)
        {
            if (!aVariant.GetType().IsArray)
                return;             // Exit if it's not an array.
            // The cast needs an array of references, such as string[] or object[]; a value-type
            // array like int[] fails it.
            object[] A = (object[])aVariant;
            int L = A.Length;
            int i;

            // One dimension with bounds 0..L-1. Three items write the range 0,2, and an empty
            // array writes 0,-1, which the reader turns back into 0 elements.
            WriteCount(1);
            WriteRange(0,L-1);
            for (i=0;i<L;i++)
            {
                WriteVariant(A[i]);
            }
        }

        /// <summary>
        /// Called by WriteVariant for byte[], which goes out as type varArray|varByte.
        /// </summary>
        public void WriteVariantByteArray(Object aVariant)
        {
            int L;
            byte[] A = (byte[])aVariant;

            WriteCount(1);
            L = A.Length;
            WriteRange(0, L - 1);
            // The raw bytes follow the range with no per-item type code, unlike WriteVariantArray.
            this.FDataStream.Write(A, 0, L);
        }

        public void WriteObject(Object aObject)
        {
            Type T;

            T = aObject.GetType();
            // The name is written before and after the object's own fields. ReadObject looks up
            // the first one in the registry, so the receiving side must register this type under
            // the same name.
            WriteString(T.Name);

            (aObject as IkbmMWObject).Writer(aObject, this);

            WriteString(T.Name);
        }

        // Write an object as a variant.
        public void WriteVariant(Object aVariant)
        {
            if (aVariant == null)
            {
                // A null carries only its type code and no payload.
                WriteInteger(varNull);
                return;
            }

            Type T = aVariant.GetType();

            // Arrays are checked first; byte[] is sent as a byte array, others as variant arrays.
            if (T.IsArray)
            {
                if (aVariant is byte[])
                {
                    WriteType(varArray | varByte);
                    WriteVariantByteArray(aVariant);
                }
                else
                {
                    WriteType(varArray | varVariant);
                    WriteVariantArray(aVariant);
                }
            }
            else
                if (aVariant is IkbmMWObject)
                {
                    WriteType(varZENMEVIO_VARIANT_OBJECT_TYPE);
                    WriteObject(aVariant);
                }
                else
                {
                    String S;

                    // Booleans go out as "TRUE" or "FALSE". ReadVariant maps any text other than
                    // exactly "TRUE" to false.
                    if (aVariant is bool)
                    {
                        if ((bool)aVariant)
                            S = "TRUE";
                        else
                            S = "FALSE";
                        WriteType(varBoolean);
                        WriteString(S);
                    }
                    else
                        if (aVariant is byte)
                        {
                            S = aVariant.ToString();
                            WriteType(varByte);
                            WriteString(S);
                        }
                        else
                            if (aVariant is int)
                            {
                                // Integers are sent as decimal text after their code, so the int
                                // 42 writes 3 and then "42".
                                S = aVariant.ToString();
                                WriteType(varInteger);
                                WriteString(S);
                            }
                            else
                                if (aVariant is Int64)
                                {
                                    S = aVariant.ToString();
                                    WriteType(varInt64);
                                    WriteString(S);
                                }
                                else
                                    if (aVariant is short)
                                    {
                                        S = aVariant.ToString();
                                        WriteType(varShortInt);
                                        WriteString(S);
                                    }
                                    else
                                        if (aVariant is DateTime)
                                        {
                                            WriteType(varDate);
                                            WriteDateTime((DateTime)aVariant);
                                        }
                                        else
                                            if (aVariant is string)
                                            {
                                                S = aVariant.ToString();
                                                WriteType(varOleStr);
                                                WriteWideString(S);
                                            }
                                            else
                                                if (aVariant is double || aVariant is float)
                                                {
                                                    WriteType(varDouble);
                                                    // A float is widened to double first, so both arrive
                                                    // as double.
                                                    WriteFloat(Convert.ToDouble(aVariant));
                                                }
                                                else
                                                    // Nothing else has a wire form; skipping it would leave arrays a value short.
                                                    throw new Exception("Unsupported datatype " + T.Name);
                }
            }

        // Returns the length of the entire block.
        public Int64 GetVerificationHeader(TkbmMWCustomTransport ATransport)
        {
            String S, SS;
            byte XORSum;
            int l, i, L;
            char[] C;
            byte[] B = new byte[VerificationHeaderSize];

            // Returns -1 for a short read. Malformed size digits or a checksum mismatch throw
            // instead.
            l = ATransport.Read(B, 0, B.Length);
            if (l != VerificationHeaderSize)
                return -1;

            C = new char[VerificationHeaderSize];
            for (i = 0; i < VerificationHeaderSize; i++)
                C[i] = (char)B[i];
            S = new String(C);

            // Characters 10 to 17 are the size, as GenerateVerificationHeader writes them.
            SS = S.Substring(10, 8);
            try
            {
                L = int.Parse(SS, NumberStyles.HexNumber);
            }
            catch
            {
                throw new Exception("Invalid data");
            }

            XORSum = 0x00;
            C = S.ToCharArray();
            // The checksum covers the first 16 characters: "ZENMEVIO X" and the
            // first 6 size digits.
            for (i = 0; i < 16; i++)
                XORSum = (byte)((XORSum ^ C[i]) & 0xFF);

            // Reads the two hex checksum digits at offset 20, after the space and 'X'.
            SS = S.Substring(20, 2);
            // The inner throw on a mismatch is caught by the outer catch and rethrown with the
            // same message.
            try
            {
                if (int.Parse(SS, NumberStyles.HexNumber) != XORSum)
                    throw new Exception("Invalid data");
            }
            catch
            {
                throw new Exception("Invalid data");
            }
            // L is the byte count of the body that follows the 24 header characters.
            return L;
        }

        public String GenerateVerificationHeader(Int64 Size)
        {
            String S, SS;
            byte XORSum;
            
            // Upper-case hex, left-padded to eight digits, so 500 becomes "000001F4".
            SS = Size.ToString("X");
            while (SS.Length < 8)
                SS = '0' + SS;

            S = "ZENMEVIO X" + SS + ' ';
            XORSum = 0x00;
            char[] c = S.ToCharArray();
            for (int i = 0; i < 16; i++)
                XORSum = (byte)((XORSum ^ (byte)c[i]) & 0xFF);

            SS = XORSum.ToString("X");
            while (SS.Length < 2)
                SS = '0' + SS;

            // Returned as a string; SendRequestEx narrows each char to one byte before sending it
            // ahead of the body.
            S = S + 'X' + SS + "\r\n";
            return S;
        }

        /// <summary>
        /// Every body starts with the identifier, the format name and then Version. The peer's
        /// ReadTransportStreamHeader consumes them in the same order.
        /// </summary>
        public void WriteTransportStreamHeader()
        {
            WriteIdentifier(StreamIdentifier);
            WriteString(StreamFormat);
            WriteString(Version);
        }

        // Validates a length read from the stream against the bytes that remain in it.
        private int CheckLength(Int64 aLength)
        {
            // With 10 bytes left, a length of 12 or -1 throws. This stops a corrupt length from
            // allocating a large buffer or reading past the body.
            if (aLength < 0 || aLength > FDataStream.Length - FDataStream.Position)
                throw new Exception("Invalid data");
            return (int)aLength;
        }

        public Int64 ReadInteger()
        {
            Int64 L;
            // The bytes combine as int, so a top byte of 0x80 or more gives a negative result. FF
            // FF FF FF therefore reads back as -1, matching how WriteInteger stores negatives.
            L = FDataStream.ReadByte() + (FDataStream.ReadByte() << 8) + (FDataStream.ReadByte() << 16) + (FDataStream.ReadByte() << 24);
            return L;
        }

        public int ReadCount()
        {
            return (int)ReadInteger();
        }

        public int ReadType()
        {
            return (int)ReadInteger();
        }

        public double ReadFloat()
        {
            // Parses with the same decimal separator used for writing, independent of the current
            // culture.
            return double.Parse(ReadString(), zenmeVioNumberFormat);
        }

        public DateTime ReadDate()
        {
            // ParseExact uses the same pattern letters as the writers, so "D" expects exactly
            // eight digits and "F" seventeen.
            return DateTime.ParseExact(ReadString(), "D", zenmeVioDateTimeFormat);
        }

        public DateTime ReadTime()
        {
            return DateTime.ParseExact(ReadString(), "T", zenmeVioDateTimeFormat);
        }

        public DateTime ReadDateTime()
        {
            return DateTime.ParseExact(ReadString(), "F", zenmeVioDateTimeFormat);
        }

        public int ReadSize()
        {
            return (int)ReadInteger();
        }

        public int ReadIdentifier()
        {
            return (int)ReadInteger();
        }

        public String ReadWideString()
        {
            int l;
            byte[] B;

            // CheckLength also rejects negative lengths, such as one read from the bytes FF FF FF
            // FF. A nonzero length is then decoded as UTF-8.
            l = CheckLength(ReadInteger());
            if (l == 0)
                return "";
            else
            {
                B = new byte[l];
                FDataStream.Read(B, 0, l);
                UTF8Encoding encoding = new UTF8Encoding();
                return encoding.GetString(B, 0, l);
            }
        }

        public String ReadString()
        {
            int l;
            byte[] B;
            char[] C;

            l = CheckLength(ReadInteger());
            if (l == 0)
                return "";
            else
            {
                int i;
                B = new byte[l];
                FDataStream.Read(B, 0, l);
                C = new char[l];
                for (i = 0; i < C.Length; i++)
                    C[i] = (char)B[i];
                return new String(C);
            }
        }

        public void ReadRange(ref int aFrom, ref int aTo)
        {
            aFrom = (int)ReadInteger();
            aTo = (int)ReadInteger();
        }

        public void ReadStream(MemoryStream aStream)
        {
            int l;
            byte[] B;
            l = CheckLength(ReadInteger());
            B = new byte[l];
            FDataStream.Read(B, 0, l);
            aStream.Write(B, 0, l);
        }

        public Object ReadVariantArray()
        {
            object[] A;
            int l, L;

            l = ReadCount();
            int from = 0;
            L = 0;
            ReadRange(ref from, ref L);
            // The element count is hi - lo + 1, so the range 0,2 gives 3 and 0,-1 gives 0. The
            // Int64 cast keeps extreme bounds from wrapping before CheckLength sees them.
            L = CheckLength((Int64)L - from + 1);
            A = new object[L];
            for (l = 0; l < L; l++)
            {
                // Each element carries its own type code, so arrays may mix types and nest.
                A[l] = ReadVariant();
            }
            return A;
        }

        public Object ReadVariantByteArray()
        {
            int l, L;
            Byte[] A;

            l = ReadCount();
            // Unlike ReadVariantArray, a byte array with any dimension count other than 1 is
            // refused.
            if (l !=1)
                throw new Exception("Variant byte array only support one dimension");
            L = 0;
            int from = 0;
            ReadRange(ref from, ref L);
            L = CheckLength((Int64)L - from + 1);
            A = new Byte[L];
            FDataStream.Read(A, 0, L);
            return A;
        }

        public Object ReadObject()
        {
            String S;
            Object O;
            Type T;

            S = ReadString();
            O = null;

            T = TkbmMWGlobal.zenmeVioGetObjectType(S);
            if (T == null)
                throw new Exception("Unknown object type " + S);
            // Relies on the registered type having a public parameterless constructor and
            // implementing IkbmMWObject, whose Reader then consumes the fields.
            O = Activator.CreateInstance(T);
            (O as IkbmMWObject).Reader(O, this);
            // Reads past the trailing type name that WriteObject appends; the name is not
            // compared.
            ReadString();
            return O;
        }

        // Read an variant from the stream.
        public Object ReadVariant()
        {
            int varType;

            varType = ReadType();
            // The array flag is tested before the switch. So 0x2011 reads a byte array, and any
            // other array code reads a variant array.
            if ((varType & varArray) == varArray)
            {
                if ((varType & varTypeMask) == varByte)
                    return ReadVariantByteArray();
                else
                    return ReadVariantArray();
            }
            else
            {
                String S;
                switch (varType)
                {
                    // varEmpty and varNull both come back as null. Several codes share readers:
                    // varLongWord reads as Int64 and varCurrency as double.
                    case varEmpty:
                    case varNull:
                        return null;
                    case varByte:
                        S = ReadString();
                        return byte.Parse(S);
                    case varBoolean:
                        S = ReadString();
                        return S.Equals("TRUE");
                    case varInteger:
                        S = ReadString();
                        return int.Parse(S);
                    case varLongWord:
                    case varInt64:
                        S = ReadString();
                        return Int64.Parse(S);
                    case varSmallint:
                    case varShortInt:
                        S = ReadString();
                        return short.Parse(S);
                    case varDate:
                        return ReadDateTime();
                    case varOleStr:
                        return ReadWideString();
                    case varString:
                        return ReadString();
                    case varCurrency:
                    case varDouble:
                        return ReadFloat();
                    case varZENMEVIO_VARIANT_OBJECT_TYPE:
                        return ReadObject();
                    default:
                        throw new Exception("Unsupported datatype " + varType.ToString());
                }
            }
        }

        public void ReadTransportStreamHeader()
        {
            int I = ReadIdentifier();
            if (I != StreamIdentifier)
                throw new Exception("Invalid datastream");
            // The format name is read and not checked.
            ReadString();
            Version = ReadString();
        }
    }
}
