/*
 * Checks that a HexLine cell ignores text that is not hex. The cell keeps both its previous value
 * and the matching Dump character, such as 0x41 shown as 'A'.
 */
using Origa2;
using Xunit;

namespace O2cmd.Tests
{
    public class HexLineTests
    {
        [Fact]
        public void CellsKeepTheirTextAndByteWhenTheInputIsNotHex()
        {
            HexLine line = new HexLine();
            line.Val0 = "41";
            line.Val0 = "ZZ";
            Assert.Equal("41", line.Val0);
            Assert.Equal('A', line.Dump[0]);
            line.Val1 = "42";
            line.Val1 = "G1";
            Assert.Equal("42", line.Val1);
            Assert.Equal('B', line.Dump[1]);
        }
    }
}
