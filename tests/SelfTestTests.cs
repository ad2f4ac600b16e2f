/*
 * Runs the built launcher under mono with "--self-test" as a separate process, and expects exit
 * code 0 and the pass message on standard output.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public sealed class SelfTestTests
{
    [Fact]
    public void SelfTestSwitchExitsZero()
    {
        var start = new ProcessStartInfo("mono", "\"" + typeof(LoginForm).Assembly.Location + "\" --self-test") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(start))
        {
            // Reading all output before waiting means a full pipe cannot block the child process.
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            Assert.Equal(0, process.ExitCode); Assert.Contains("통과", output);
        }
    }
}
