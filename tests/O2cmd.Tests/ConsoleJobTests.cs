/*
 * Runs the 002_O2cmd console program with chains of commands and checks what it prints. Every
 * command after the program name runs in one process, in order, so uid-search must come before
 * select, and select must come before any chip command. Each Tool.Run starts a new process. Per
 * the assertions, channels 1 and 2 each hold two chips, and only a channel 2 chip accepts verified
 * writes, temperature reads and certificate checks.
 */
using Xunit;

namespace O2cmd.Tests
{
    /// <summary>
    /// The console jobs, run as the user runs them, against the kit stand-in.
    /// </summary>
    public class ConsoleJobTests
    {
        [Fact]
        public void UidSearchListsTheChipsOfEachChannel()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "1", "uid-search", "2");
            Assert.Contains("Found 2 Origas on channel 1", output);
            // Twenty-four hex digits make a 12-byte UID and twenty make a 10-byte one; each
            // listing line starts with the chip's index.
            Assert.Matches(@"   2  [0-9A-F]{24}\n", output);
            Assert.Contains("Found 2 Origas on channel 2", output);
            Assert.Matches(@"   1  [0-9A-F]{20}\n", output);
        }

        [Fact]
        public void SelectSucceedsAgainOnTheSameChip()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "uid-search", "2", "select", "1", "read-nvm", "0", "4");
            // Splitting on the success line and subtracting one counts its occurrences: two
            // matches give three pieces, so both select 1 commands must succeed.
            Assert.Equal(2, output.Split("select 1 :               success").Length - 1);
            Assert.Contains("0x000 00000000", output);
        }

        [Fact]
        public void WriteNvmIsReadBackAcrossChunks()
        {
            // The data is 128 hex digits, so 64 bytes valued 0x00 through 0x3F.
            string data = "000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F202122232425262728292A2B2C2D2E2F303132333435363738393A3B3C3D3E3F";
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "2", "write-nvm", "0x30", data, "read-nvm", "0x60", "20");
            Assert.Contains("write-nvm 0x30 " + data + " : success", output);
            // The data is written at 0x30, so address 0x60 holds data byte number 0x30, whose
            // value is 0x30. The write ends at 0x6F (0x30 + 64 - 1), so the 0x070 line reads
            // zeros.
            Assert.Contains("0x060 30313233 34353637 38393A3B 3C3D3E3F \n0x070 00000000", output);
        }

        [Fact]
        public void WriteNvmVerifyWritesOnOriga2Only()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "write-nvm-verify", "0x100", "CAFE", "read-nvm", "0x100", "2");
            Assert.Contains("write-nvm-verify 0x100 CAFE : success", output);
            Assert.Contains("0x100 CAFE", output);
            output = Tool.Run("002_O2cmd", "uid-search", "1", "select", "1", "write-nvm-verify", "0x10", "CAFE");
            // On a channel 1 chip the same command ends in an error instead of a write.
            Assert.Contains("ERROR: Origa does not support MAC", output);
        }

        [Fact]
        public void ReadTempShowsTheKitsReadingOnOriga2Only()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "read-temp");
            // 0x00EB is 235, ten times the printed 23.5.
            Assert.Contains("read-temp :              23.5°C / 0x00EB", output);
            output = Tool.Run("002_O2cmd", "uid-search", "1", "select", "1", "read-temp");
            Assert.Contains("ERROR: Origa does not support temperature measurement", output);
        }

        [Fact]
        public void AuthenticateRunsTheOrigaSequence()
        {
            // The key is 21 bytes, written as 42 hex digits.
            string output = Tool.Run("002_O2cmd", "uid-search", "1", "select", "1", "authenticate", "F23AB9CE4B3828F4B4E105F01E4E2511BB4AC9D06A", "163");
            Assert.Contains(" - send public key:      F23AB9CE4B3828F4B4E105F01E4E2511BB4AC9D06A", output);
            Assert.Matches(@" - get response X value: 00[0-9A-F]+\n", output);
            // The timing patterns accept any number of milliseconds with one decimal place.
            Assert.Matches(@" - verify response:      \d+\.\d ms\n total cycle time:       \d+\.\d ms", output);
        }

        [Fact]
        public void AuthenticateRunsTheOriga2SequenceWithOdc()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "2", "authenticate", "00", "8");
            Assert.Contains(" - certificate:          success", output);
            Assert.Matches(@" - get response MAC:     02[0-9A-F]+\n", output);
            Assert.Contains(" total cycle time:", output);
        }

        [Fact]
        public void OdcChecksTheCertificateOfAnOriga2()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "odc");
            Assert.Contains(" - Verify Certificate:          success", output);
            output = Tool.Run("002_O2cmd", "uid-search", "1", "select", "1", "odc");
            Assert.Contains("ERROR: not an ORIGA2 device selected", output);
        }

        [Fact]
        public void BadInputEndsInItsError()
        {
            // Each line checks one refusal: a chip command with no chip selected, a channel other
            // than 1 or 2, an index past the two chips found, and a write with no data.
            Assert.Contains("read-nvm 0 4 : ERROR: no ORIGA device selected", Tool.Run("002_O2cmd", "read-nvm", "0", "4"));
            Assert.Contains("ERROR: invalid channel '3'", Tool.Run("002_O2cmd", "uid-search", "3"));
            Assert.Contains("ERROR: invalid index 3", Tool.Run("002_O2cmd", "uid-search", "2", "select", "3"));
            Assert.Contains("ERROR: missing parameter for NVM write!", Tool.Run("002_O2cmd", "uid-search", "2", "write-nvm", "0"));
        }

        [Fact]
        public void CountersCountAndAreReadBack()
        {
            // In this run the lifespan counter starts at 1000 and the transition counter at 0, so
            // two inc-transition commands read 2.
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "show-lifespan", "inc-lifespan", "dec-lifespan", "dec-lifespan", "inc-transition", "inc-transition");
            Assert.Contains("show-lifespan :          1000", output);
            Assert.Contains("inc-lifespan :           1001", output);
            // One increment and then two decrements leave 1000 + 1 - 2 = 999.
            Assert.Contains("dec-lifespan :           999", output);
            Assert.Contains("inc-transition :         2", output);
        }

        [Fact]
        public void LockNvmRefusesWritesBelowTheOffsetUntilUnlocked()
        {
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "write-nvm", "0x20", "AA", "lock-nvm", "0x20", "write-nvm", "0x20", "BB", "write-nvm", "0x10", "CC");
            // Locking at 0x20 still lets writes at 0x20 through, but a write at 0x10 below it is
            // refused with error 0xFE.
            Assert.Contains("write-nvm 0x20 BB : success", output);
            Assert.Contains("write-nvm 0x10 CC : ERROR", output);
            Assert.Contains("ERROR: 0xFE : The command", output);
            // unlock-nvm with password 0 lifts the lock within the same run.
            output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "lock-nvm", "0x20", "unlock-nvm", "0", "write-nvm", "0x10", "CC");
            Assert.Contains("write-nvm 0x10 CC : success", output);
        }

        [Fact]
        public void PasswordIsChangedAndAWrongOneRefused()
        {
            // setpwd takes the old password and then the new one. Afterwards only the new 1234 is
            // accepted, and the old 0 fails with 0xFC.
            string output = Tool.Run("002_O2cmd", "uid-search", "2", "select", "1", "setpwd", "0", "1234", "unlock-nvm", "1234", "reset-lifespan", "1234", "reset-lifespan", "0");
            Assert.Contains("setpwd 0 1234 : success", output);
            Assert.Contains("unlock-nvm 1234 : success", output);
            Assert.Contains("reset-lifespan 1234 : success", output);
            Assert.Contains("reset-lifespan 0 : ERROR", output);
            Assert.Contains("ERROR: 0xFC : The function execution failed", output);
        }
    }
}
