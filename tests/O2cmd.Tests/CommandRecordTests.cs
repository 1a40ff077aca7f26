/*
 * Checks CommandRecord directly: how BuildCommand lays out a frame with and without an NVM offset,
 * which category GetCat gives each command code, and how ErroText words an answer. The expected
 * frames are 0x00, the total frame length, the code byte, an optional three-byte offset, the data
 * length, the data, and an XOR check byte.
 */
using Origa2;
using Xunit;

namespace O2cmd.Tests
{
    public class CommandRecordTests
    {
        [Fact]
        public void BuildCommandFramesCodeDataAndCheckByte()
        {
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.readNVM;
            cr.data = new byte[] { 0x01, 0x02 };
            cr.DataLength = 2;
            cr.BuildCommand();
            // The frame is seven bytes in all, hence 0x07. The check byte is 0x51 ^ 0x02 ^ 0x01 ^
            // 0x02 = 0x50, the XOR over everything from the code byte through the last data byte.
            Assert.Equal(new byte[] { 0x00, 0x07, 0x51, 0x02, 0x01, 0x02, 0x50 }, cr.RawData);
        }

        [Fact]
        public void BuildCommandWithOffsetPutsTheAddressBeforeTheLength()
        {
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.nvmData;
            cr.data = new byte[] { 0xAA };
            cr.DataLength = 1;
            cr.BuildCommand(0x012345);
            // The offset 0x012345 is written high byte first as 01 23 45, between the code byte
            // and the data length, and it is folded into the check byte.
            Assert.Equal(new byte[] { 0x00, 0x09, 0x53, 0x01, 0x23, 0x45, 0x01, 0xAA, 0x53 ^ 0x01 ^ 0x23 ^ 0x45 ^ 0x01 ^ 0xAA }, cr.RawData);
            Assert.True(CommandRecord.WithOffset(0x53));
            Assert.False(CommandRecord.WithOffset(0x54));
        }

        [Theory]
        [InlineData(CommandRecord.CommandCode.xmcReset, CommandRecord.CommandCat.l0l0)]
        [InlineData(CommandRecord.CommandCode.detectUID, CommandRecord.CommandCat.l1l1)]
        [InlineData(CommandRecord.CommandCode.uniqueID, CommandRecord.CommandCat.l1ln)]
        [InlineData(CommandRecord.CommandCode.selectOriga, CommandRecord.CommandCat.l1l0)]
        [InlineData(CommandRecord.CommandCode.sendChallenge, CommandRecord.CommandCat.l0l4)]
        [InlineData(CommandRecord.CommandCode.adcReadValue, CommandRecord.CommandCat.l0l3)]
        [InlineData(CommandRecord.CommandCode.setPassword, CommandRecord.CommandCat.lnl0)]
        [InlineData(CommandRecord.CommandCode.configuration, CommandRecord.CommandCat.lnl1)]
        [InlineData(CommandRecord.CommandCode.error, CommandRecord.CommandCat.invalid)]
        public void GetCatGivesTheSendAndAnswerLengths(CommandRecord.CommandCode code, CommandRecord.CommandCat cat)
        {
            CommandRecord cr = new CommandRecord();
            cr.code = code;
            Assert.Equal(cat, cr.GetCat());
        }

        [Fact]
        public void GetCatOfKeyAndResponseDependsOnTheData()
        {
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.getPublicKey;
            // A fresh record already counts as lnl0 for getPublicKey, while setting data to null
            // turns it to l0ln, so the category depends on the data and not only on the code.
            Assert.Equal(CommandRecord.CommandCat.lnl0, cr.GetCat());
            cr.data = null;
            Assert.Equal(CommandRecord.CommandCat.l0ln, cr.GetCat());
            cr.code = CommandRecord.CommandCode.responseValue;
            cr.data = new byte[] { 1 };
            Assert.Equal(CommandRecord.CommandCat.l1ln, cr.GetCat());
        }

        [Fact]
        public void ErroTextTranslatesTheCauseOfAnErrorAnswer()
        {
            CommandRecord cr = new CommandRecord();
            cr.code = CommandRecord.CommandCode.error;
            cr.data = new byte[] { 0xFC };
            Assert.Equal("0xFC : The function execution failed", cr.ErroText());
            cr.data = new byte[] { 0x12 };
            Assert.Equal("0x12 : undefined error answer", cr.ErroText());
            cr.code = CommandRecord.CommandCode.readNVM;
            // The data is still 0x12 here, yet a non-error code reads as success.
            Assert.Equal("success", cr.ErroText());
        }
    }
}
