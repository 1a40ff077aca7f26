/*
 * Checks Util's byte and number helpers against small worked inputs.
 */
using Origa2;
using Xunit;

namespace O2cmd.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ConvertBytesReadsBigEndianAndConvertToBytesWritesLittleEndian()
        {
            Assert.Equal(0x1234u, Util.ConvertBytes(new byte[] { 0x00, 0x12, 0x34 }, 2, 1));
            // Only two bytes exist although four are asked for, and the result is 0xFF9C, so
            // reading stops at the end of the array.
            Assert.Equal(0xFF9Cu, Util.ConvertBytes(new byte[] { 0xFF, 0x9C }, 4, 0));
            byte[] b = new byte[6];
            Util.ConvertToBytes(0x12345678, b, 4, 1);
            // 0x12345678 is written low byte first from index 1, leaving bytes 0 and 5 untouched.
            Assert.Equal(new byte[] { 0x00, 0x78, 0x56, 0x34, 0x12, 0x00 }, b);
        }

        [Fact]
        public void Convert4BytesDoubleReadsABigEndianFloat()
        {
            Assert.Equal(1.0, Util.Convert4BytesDouble(new byte[] { 0x3F, 0x80, 0x00, 0x00 }));
            // With only 3F 80 after offset 1, the missing bytes count as zero and the result is
            // still 1.0, the float 0x3F800000.
            Assert.Equal(1.0, Util.Convert4BytesDouble(new byte[] { 0x00, 0x3F, 0x80 }, 1));
        }

        [Fact]
        public void HexToByteArrayPadsAndDropsThePrefix()
        {
            // The 0x prefix is dropped, the odd trailing digit 1 is lost, and zeros pad the result
            // to four bytes.
            Assert.Equal(new byte[] { 0x0A, 0x00, 0x00, 0x00 }, Util.HexToByteArray("0x0A1", 4));
            Assert.Equal(new byte[] { 0xA1, 0x00 }, Util.HexToByteArray("A1ZZB2", 2));
            // Only the first two bytes are written, as two uppercase digits each.
            Assert.Equal("0AFF", Util.ByteArrayToHex(new byte[] { 0x0A, 0xFF, 0x01 }, 2));
        }

        [Fact]
        public void ToUintReadsHexAndDecimal()
        {
            uint val;
            Assert.True(Util.ToUint(" 0x1F ", out val));
            Assert.Equal(31u, val);
            Assert.True(Util.ToUint("56", out val));
            Assert.Equal(56u, val);
            Assert.False(Util.ToUint("0xZZ", out val));
            Assert.Equal(0u, val);
        }
    }
}
