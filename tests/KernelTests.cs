using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class KernelTests {

    [Fact]
    public async Task ShellRunsCommandsRebootsAndShutsDown() {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MellaRia.exe") + "\"") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process kernel = Process.Start(start)) {
            kernel.StandardInput.Write("manual\ndir\nreboot\nmanual\nshutdown\n");
            kernel.StandardInput.Close();
            var read = kernel.StandardOutput.ReadToEndAsync();
            bool exited = kernel.WaitForExit(20000);
            if (!exited) kernel.Kill();
            Assert.True(exited);
            string output = await read;
            Assert.Equal(0, kernel.ExitCode);
            Assert.Equal(2, Regex.Matches(output, "MellaRia Kernal 1.0  Please edit for your needs.").Count);
            Assert.Equal(2, Regex.Matches(output, "MellaRia Shell 1.0").Count);
            Assert.Single(Regex.Matches(output, "No such command"));
        }
    }
}
