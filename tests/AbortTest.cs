/*
 * Checks that a separate program which starts discovery on a DeviceInterface and then calls Abort
 * exits on its own under Mono, and that onEndDiscover was raised. The test writes the program's
 * source next to the test assembly, compiles it with mcs against mxLaserDevice.dll, runs it with
 * mono, and reads what it printed.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace mxLaserDevice.Tests
{
    // Shutting down under Mono: a program that aborts its DeviceInterface ends; its threads are foreground threads.
    public class AbortTest
    {
        [Fact]
        public void ProgramEndsAfterAbortDuringDiscovery()
        {
            string dir = Path.GetDirectoryName(typeof(AbortTest).Assembly.Location);
            string source = Path.Combine(dir, "abort.cs"), program = Path.Combine(dir, "abort.exe");
            // The generated program sleeps one second so that discovery is running when Abort is
            // called, then gives onEndDiscover half a second before it prints which case happened.
            File.WriteAllText(source, @"
class Abort
{
    static void Main()
    {
        mxLaserDevice.DeviceInterface device = new mxLaserDevice.DeviceInterface(new mxLaserDevice.StringResources());
        bool ended = false;
        device.onEndDiscover += (sender, e) => ended = true;
        device.Discover();
        System.Threading.Thread.Sleep(1000);
        device.Abort();
        System.Threading.Thread.Sleep(500);
        System.Console.WriteLine(ended ? ""discovery ended"" : ""discovery runs"");
    }
}");
            Process mcs = Process.Start(new ProcessStartInfo("mcs", "-r:mxLaserDevice.dll -out:abort.exe abort.cs") { WorkingDirectory = dir, UseShellExecute = false });
            mcs.WaitForExit();
            Assert.Equal(0, mcs.ExitCode);

            Process run = Process.Start(new ProcessStartInfo("mono", program) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // If threads keep the program alive, it is killed after 15 seconds so that the test
            // cannot hang; exited stays false and the next assertion fails.
            bool exited = run.WaitForExit(15000);
            if (!exited)
                run.Kill();

            Assert.True(exited, "the program still runs");
            Assert.Equal("discovery ended", run.StandardOutput.ReadToEnd().Trim());
        }
    }
}
