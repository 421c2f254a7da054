/*
 * Checks the CRC helpers against the standard check values for "123456789", how
 * G709BTP7Updater.Firmware cuts an image into sectors and slices, and the byte conversions of
 * ByteBuffer and ThreadSafeBuffer.
 */
using System.Text;
using G70xSystem;
using ISerialNet;
using Xunit;

namespace G70x.Tests
{
    public class CrcTests
    {
        static readonly byte[] check = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Crc32EthernetMatchesMpeg2CheckValue()
        {
            // 0x0376E6E7 is the check value of the variant the unit stub's Crc32 computes: poly
            // 0x04C11DB7, initial value all ones, no reflection and no final xor.
            Assert.Equal(0x0376E6E7u, CRC.CRC32_Ethernet(check));
        }

        [Fact]
        public void Crc16CcittMatchesCcittFalseCheckValue()
        {
            // CCITT-FALSE starts at 0xFFFF, which is passed here as the second argument.
            Assert.Equal((ushort)0x29B1, CRC.CRC16_CCITT(check, 0xFFFF));
        }
    }

    public class FirmwareTests
    {
        [Fact]
        public void FirmwareIsCutInSectorsOf2048AndSlicesOf256()
        {
            byte[] image = new byte[5000];
            // A fixed seed makes the image the same on every run.
            new Random(7).NextBytes(image);
            var fw = new G709BTP7Updater.Firmware(0x8003800, image);

            Assert.Equal(5000, fw.Size);
            Assert.Equal(CRC.CRC32_Ethernet(image), fw.CRC32E);
            // 5000 bytes in 2048-byte sectors give 2048, 2048 and 904, each sector starting 0x800
            // after the one before.
            Assert.Equal([0x8003800, 0x8004000, 0x8004800], fw.Sectors.Select(s => s.Address));
            Assert.Equal([2048, 2048, 904], fw.Sectors.Select(s => s.Size));
            // Slices are 256 bytes: 2048 holds 8 of them, and 904 is 3 full slices plus one of
            // 136.
            Assert.Equal([8, 8, 4], fw.Sectors.Select(s => s.Slices.Count));
            Assert.Equal(136, fw.Sectors[2].Slices[3].Length);
            // A sector's CRC covers only its own bytes; the third sector starts at 4096.
            Assert.Equal(CRC.CRC32_Ethernet(image[4096..]), fw.Sectors[2].CRC32E);
            Assert.Equal(image[4096..4352], fw.Sectors[2].Slices[0]);
        }
    }

    public class ByteBufferTests
    {
        [Fact]
        public void NumbersAndStringsRoundTrip()
        {
            ByteBuffer b = new();
            b.AddInt16(-2); b.AddUInt16(65000); b.AddInt32(-70000); b.AddUInt32(4000000000);
            b.AddInt64(-5L << 40); b.AddUInt64(ulong.MaxValue); b.AddFloat(1.5f); b.AddDouble(-2.25);
            b.AddBool(true); b.AddString("TANK"); b.Add(0);

            Assert.Equal(-2, b.GetInt16());
            Assert.Equal(65000, b.GetUInt16());
            Assert.Equal(-70000, b.GetInt32());
            Assert.Equal(4000000000, b.GetUInt32());
            Assert.Equal(-5L << 40, b.GetInt64());
            Assert.Equal(ulong.MaxValue, b.GetUInt64());
            Assert.Equal(1.5f, b.GetFloat());
            Assert.Equal(-2.25, b.GetDouble());
            Assert.True(b.GetBool());
            Assert.Equal("TANK", b.GetString());
            // An index reads at that offset whatever the read position: the Int16 and UInt16 take
            // bytes 0 to 3, so the Int32 starts at 4.
            Assert.Equal(-70000, b.GetInt32(4));
        }

        [Fact]
        public void Base64RoundTripsAndABadStringIsRefused()
        {
            ByteBuffer b = new([0, 1, 2, 250]);
            b.ToBase64('\r');
            // After ToBase64, ToString gives the text followed by the given terminator.
            Assert.Equal("AAEC+g==\r", b.ToString());

            ByteBuffer back = new("AAEC+g==");
            Assert.True(back.FromBase64());
            Assert.Equal(new byte[] { 0, 1, 2, 250 }, back.ToArray());

            ByteBuffer bad = new("not base64!");
            Assert.False(bad.FromBase64());
            // A failed decode leaves the text as it was.
            Assert.Equal("not base64!", bad.ToString());
        }

        [Fact]
        public void RangesStartWhereTheyAreAsked()
        {
            Assert.Equal(new byte[] { 2, 3, 4 }, new ByteBuffer([0, 1, 2, 3, 4, 5], 2, 3).ToArray());

            ThreadSafeBuffer received = new();
            received.AddRange([1, 2, 3, 4, 5]);
            // TakeRange removes what it returns, so the elements before and after it stay in
            // order.
            Assert.Equal(new byte[] { 2, 3 }, received.TakeRange(1, 2));
            Assert.Equal(new byte[] { 1, 4, 5 }, received.ToArray());
        }
    }
}
