/*
 * The start: Main serves a command-line mode with that mode's own code before anything of the
 * window is touched, so under Mono, where no WPF assembly exists, the built launcher still answers
 * the mode with its exit code. The window's start reads the records workspace's query choice from
 * the command line as its documented-integration flag.
 */
using System.Diagnostics;
using Xunit;

namespace SelreRa.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainRefusesAMalformedBrowserReturnWithoutLoadingTheWindow()
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Preferences).Assembly.Location + "\" \"cymetix://login/complete?pid=1&request=short\"") { UseShellExecute = false, RedirectStandardError = true };
            using (Process launcher = Process.Start(start))
            {
                string errors = launcher.StandardError.ReadToEnd();
                launcher.WaitForExit();
                Assert.Equal(3, launcher.ExitCode);
                Assert.Equal("", errors);
            }
        }

        [Fact]
        public void QueryFlagChoosesTheWorkspacesIntegrationFlagAndNoFlagItsDefault()
        {
            Assert.True(Program.QueryIntegration(new[] { "--updated-launcher", "--query-integration" }));
            Assert.False(Program.QueryIntegration(new[] { "--query-live", "--query-integration" }));
            Assert.Equal(WorkspaceQueryDeployment.IntegrationPreview, Program.QueryIntegration(new string[0]));
        }
    }
}
