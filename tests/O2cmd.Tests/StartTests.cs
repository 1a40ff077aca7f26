/*
 * Starts both console programs through Tool.Run and checks how they behave at start. It covers the
 * banner and help with no arguments, the kit reset, how an unknown command ends the run, and that
 * 001_O2cmd still runs a chip sequence.
 */
using Xunit;

namespace O2cmd.Tests
{
    public class StartTests
    {
        [Fact]
        public void NoArgumentsShowsBannerAndHelpAndOpensNothing()
        {
            string output = Tool.Run("002_O2cmd");
            Assert.Contains("| ORIGA2 tool", output);
            Assert.Contains("write-nvm-verify address data", output);
            Assert.DoesNotContain("------------------------------------------------------------------", output);
        }

        [Fact]
        public void ResetResetsTheKit()
        {
            string output = Tool.Run("002_O2cmd", "reset");
            Assert.Contains("Origa evaluation kit is reset.", output);
        }

        [Fact]
        public void UnknownCommandStopsTheRun()
        {
            string output = Tool.Run("002_O2cmd", "foo", "reset");
            Assert.Contains("ERROR: unknown command foo -> ignore", output);
            // The later reset never runs, so the first unknown command ends the whole run.
            Assert.DoesNotContain("reset.", output);
        }

        [Fact]
        public void OlderProgramStartsAndRunsItsCommands()
        {
            string output = Tool.Run("001_O2cmd");
            Assert.Contains("| ORIGA tool                                                v1.0 |", output);
            Assert.Contains("setpwd           old-pwd new-pwd  set password", output);
            // The second read-nvm lacks its byte count and must end in the missing-parameter
            // error.
            output = Tool.Run("001_O2cmd", "uid-search", "1", "select", "2", "read-nvm", "0", "16", "read-nvm", "0");
            Assert.Contains("select 2 :               success", output);
            Assert.Contains("0x000 00000000 00000000 00000000 00000000", output);
            Assert.Contains("ERROR: missing parameter for NVM read!", output);
        }
    }
}
