/*
 * Checks TkbmMWCustomTransportStream and its request and response forms in memory, without a
 * connection: every value is written to FDataStream, rewound and read back. The tests cover typed
 * variants and nested arrays, fixed date strings, objects written through registered TkbmMWObject
 * classes, and the verification header, which is served through a transport that only replays
 * bytes. Object registration is global to the process.
 */
using System;
using System.IO;
using velteTix;
using Xunit;

namespace velteTix.Tests
{
    public class TransportStreamTests
    {
        /// <summary>
        /// Write, rewind to 0, then read: the reader sees exactly the bytes the writer left.
        /// </summary>
        private static object RoundTrip(object value)
        {
            TkbmMWCustomTransportStream s = new TkbmMWCustomTransportStream();
            s.WriteVariant(value);
            s.FDataStream.Seek(0, SeekOrigin.Begin);
            return s.ReadVariant();
        }

        [Fact]
        public void VariantsRoundTripWithTheirTypes()
        {
            // One value per wire type, plus non-ASCII text, milliseconds in the date and an empty
            // byte array; IsType requires the exact type, so a short must come back as a short.
            object[] values = { true, false, (byte)200, (short)-1234, -100101, 5000000000L, -1234.5,
                "Grüße €", new DateTime(2020, 1, 2, 3, 4, 5, 6), new byte[] { 0, 1, 255 }, new byte[0] };
            foreach (object v in values)
            {
                object back = RoundTrip(v);
                Assert.IsType(v.GetType(), back);
                Assert.Equal(v, back);
            }
            Assert.Null(RoundTrip(null));

            object[] nested = (object[])RoundTrip(new object[] { 1, new object[] { "a", new byte[] { 7 } }, null });
            Assert.Equal(1, nested[0]);
            object[] inner = Assert.IsType<object[]>(nested[1]);
            Assert.Equal("a", inner[0]);
            Assert.Equal(new byte[] { 7 }, Assert.IsType<byte[]>(inner[1]));
            Assert.Null(nested[2]);

            // A type with no wire form fails rather than leave the array a value short.
            Exception e = Assert.Throws<Exception>(() => new TkbmMWCustomTransportStream().WriteVariant(new object[] { 1.5m, 2 }));
            Assert.Equal("Unsupported datatype Decimal", e.Message);
        }

        [Fact]
        public void ResultStreamHoldsOnlyTheLastResponsesStream()
        {
            TkbmMWCustomResponseStream r = new TkbmMWCustomResponseStream();
            foreach (byte[] data in new[] { new byte[] { 1, 2, 3 }, new byte[] { 7 } })
            {
                // Clearing the buffer each pass means the second read sees only [7]; any leftover
                // bytes from [1, 2, 3] would fail the check.
                r.FDataStream.SetLength(0);
                r.WriteVariant(null);
                r.WriteCount(1);
                r.WriteStream(new MemoryStream(data));
                r.FDataStream.Position = 0;
                r.ReadResponse();
                Assert.Equal(data, r.Stream.ToArray());
            }
        }

        [Fact]
        public void DatesGoOutInTheirFixedForms()
        {
            TkbmMWCustomTransportStream s = new TkbmMWCustomTransportStream();
            DateTime d = new DateTime(2020, 1, 2, 3, 4, 5, 6);
            s.WriteDateTime(d);
            s.WriteDate(d);
            s.WriteTime(d);
            s.FDataStream.Seek(0, SeekOrigin.Begin);
            // The fixed forms are yyyyMMddHHmmssfff, yyyyMMdd and HHmmssfff, checked here as raw
            // strings.
            Assert.Equal("20200102030405006", s.ReadString());
            Assert.Equal("20200102", s.ReadString());
            Assert.Equal("030405006", s.ReadString());
            s.FDataStream.Seek(0, SeekOrigin.Begin);
            Assert.Equal(d, s.ReadDateTime());
            Assert.Equal(d.Date, s.ReadDate());
            // Only the time of day is compared, since the time form carries no date.
            Assert.Equal(d.TimeOfDay, s.ReadTime().TimeOfDay);
        }

        public class Point : TkbmMWObject
        {
            public int X;
            public string Name;

            public override void Writer(object AObject, TkbmMWCustomTransportStream ATransportStream)
            {
                ATransportStream.WriteInteger(X);
                ATransportStream.WriteVariant(Name);
            }

            public override void Reader(object AObject, TkbmMWCustomTransportStream ATransportStream)
            {
                X = ATransportStream.ReadCount();
                Name = (string)ATransportStream.ReadVariant();
            }
        }

        /// <summary>
        /// It inherits everything from Point but is never registered itself, so writing it fails by
        /// its own name.
        /// </summary>
        public class Unregistered : Point
        {
        }

        [Fact]
        public void RegisteredObjectsRoundTripAndOthersFail()
        {
            // Point must be registered before it is written or read.
            TkbmMWGlobal.zenmeVioRegisterObject(typeof(Point));
            object[] back = (object[])RoundTrip(new object[] { new Point { X = -7, Name = "here" }, 3 });
            Point p = Assert.IsType<Point>(back[0]);
            Assert.Equal(-7, p.X);
            Assert.Equal("here", p.Name);
            Assert.Equal(3, back[1]);

            Exception e = Assert.Throws<Exception>(() => RoundTrip(new Unregistered()));
            Assert.Equal("Unknown object type Unregistered", e.Message);
        }

        // Serves a fixed run of bytes, as a connection would.
        private class BytesTransport : TkbmMWCustomTransport
        {
            /// <summary>
            /// Read returns fewer bytes than asked once the text runs out, and 0 at its end.
            /// </summary>
            private readonly MemoryStream FBytes;

            public BytesTransport(string AText)
            {
                FBytes = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(AText));
            }

            public override int Read(byte[] Buffer, int Ofs, int Size)
            {
                return FBytes.Read(Buffer, Ofs, Size);
            }
        }

        [Fact]
        public void VerificationHeaderIsReadAsItIsWritten()
        {
            TkbmMWCustomTransportStream s = new TkbmMWCustomTransportStream();
            // 0x12C is 300, and the header always comes to 24 characters.
            string header = s.GenerateVerificationHeader(0x12C);
            Assert.Equal(24, header.Length);
            Assert.Equal(0x12C, s.GetVerificationHeader(new BytesTransport(header)));

            char[] bad = header.ToCharArray();
            // Character 21 becomes '1' if it was '0' and '0' otherwise, so the header no longer
            // matches its own check.
            bad[21] = bad[21] == '0' ? '1' : '0';
            Exception e = Assert.Throws<Exception>(() => s.GetVerificationHeader(new BytesTransport(new string(bad))));
            Assert.Equal("Invalid data", e.Message);

            Assert.Equal(-1, s.GetVerificationHeader(new BytesTransport(header.Substring(0, 23))));
        }
    }
}
