/*
 * Drives the static MSStackInterface calls against a native library whose behaviour is set through
 * environment variables. BTHPROPS_DEVICES lists the devices it reports, separated by semicolons.
 * BTHPROPS_LOG names a file that gets one line for each authenticate, service or dialog call. The
 * test walks through the states in order (no devices, a new DISTO, an authenticated one, a
 * vanished one, none), so each step depends on which device the previous search found.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace mxLaserDevice.Tests
{
    // Bluetooth (Microsoft stack) through MSStackInterface, against stubs/bthprops.c (libbthprops.cpl.so beside the tests).
    public class BluetoothTest
    {
        /// <summary>
        /// The variables are set through libc so that they reach the process environment the native
        /// library reads.
        /// </summary>
        [DllImport("libc.so.6")]
        static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc.so.6")]
        static extern int unsetenv(string name);

        [Fact]
        public void FindsAuthenticatesAndConnectsDisto()
        {
            string log = Path.GetTempFileName();
            setenv("BTHPROPS_LOG", log, 1);
            try
            {
                unsetenv("BTHPROPS_DEVICES");
                // With BTHPROPS_DEVICES unset, the stack, the search and the connection all report
                // false.
                Assert.False(MSStackInterface.dllMicrosoftStackAvailable());
                Assert.False(MSStackInterface.dllSearchLaser(1));
                Assert.False(MSStackInterface.dllConnectCOMPort());

                // Headset is no DISTO, so DISTO D510 is the one found; as it has no leading +, it
                // is authenticated before its service is enabled, while the log shows nothing for
                // DISTO X4.
                setenv("BTHPROPS_DEVICES", "Headset;DISTO D510;+DISTO X4", 1);
                Assert.True(MSStackInterface.dllMicrosoftStackAvailable());
                Assert.True(MSStackInterface.dllSearchLaser(1));
                Assert.True(MSStackInterface.dllConnectCOMPort());
                Assert.Equal(new[] { "authenticate DISTO D510 1", "service DISTO D510 00001101-0000-1000 1" }, File.ReadAllLines(log));

                // an authenticated DISTO is not authenticated again
                setenv("BTHPROPS_DEVICES", "+DISTO X4", 1);
                Assert.True(MSStackInterface.dllSearchLaser(1));
                Assert.True(MSStackInterface.dllConnectCOMPort());
                // Index 2 is the first line added by this step, after the two lines above; no
                // authenticate line comes before it.
                Assert.Equal("service DISTO X4 00001101-0000-1000 1", File.ReadAllLines(log)[2]);

                // the DISTO found is gone: its service cannot be enabled
                setenv("BTHPROPS_DEVICES", "Headset", 1);
                // dllConnectCOMPort works on the device of the last successful search; that device
                // is no longer listed, so enabling its service fails.
                Assert.False(MSStackInterface.dllConnectCOMPort());

                // no DISTO among the devices
                Assert.False(MSStackInterface.dllSearchLaser(1));
                Assert.False(MSStackInterface.dllConnectCOMPort());

                Assert.True(MSStackInterface.dllShowBluetoothDialog());
                // Skip(3) passes over the three earlier lines: the failed calls logged nothing,
                // and the dialog added one line.
                Assert.Equal(new[] { "select dialog 1" }, File.ReadAllLines(log).Skip(3));
            }
            finally
            {
                // Unsetting the device list in finally leaves later native calls reporting no
                // devices, even if an assertion failed.
                unsetenv("BTHPROPS_DEVICES");
                File.Delete(log);
            }
        }
    }
}
