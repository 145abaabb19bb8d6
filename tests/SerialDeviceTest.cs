/*
 * Tests discovery, connection, measurement, keys, commands and monitoring end to end. Each test
 * starts one or two StandIn scripts whose arguments set the device type, serial number, version,
 * 3D mode and measured values. It then joins a Rig and compares the commands the script received
 * with the events the Rig recorded. Rig is disposed before its StandIns, so open ports are closed
 * before the scripts are killed. Tests that change DeviceInterface.UnitFactor or the monitor_sleep
 * setting restore it in finally, because both are shared by the whole process.
 */
using System.Linq;
using System.Threading;
using mxLaserSettings;
using Xunit;

namespace mxLaserDevice.Tests
{
    // Discovery, connection, measurements, keys, commands and monitoring against stubs/disto.py, through DeviceInterface
    // as a host program joins it (.NET only: Mono raises no DataReceived).
    public class SerialDeviceTest
    {
        [Fact]
        public void DiscoversDistoAndStopsAfterTheFirst()
        {
            using (StandIn a = new StandIn(StandIn.PortA))
            using (StandIn b = new StandIn(StandIn.PortB))
            using (Rig rig = new Rig())
            {
                // Discovery stops once one DISTO has answered, so the script on port B never
                // receives N00N and only port A becomes a device.
                rig.Discover();

                Assert.True(rig.Began);
                DiscoverEventArgs id = Assert.Single(rig.Identifications);
                Assert.Equal(new[] { StandIn.PortA, "DISTO", "0001" }, new[] { id.Port, id.Name, id.Type });
                Assert.Equal(new[] { StandIn.PortA }, rig.Device.PortNames);
                Assert.Equal("0001", rig.Device.Device(StandIn.PortA).DeviceType);
                Assert.Contains(rig.Messages, m => m.Type == MessageEventArgs.MessageEventType.STATUS && m.Port == StandIn.PortA);
                Assert.Contains(rig.Messages, m => m.Type == MessageEventArgs.MessageEventType.SUCCESS && m.Port == StandIn.PortA);
                Assert.DoesNotContain("N00N", b.Received);
            }
        }

        [Fact]
        public void DiscoversDisto3DWhereN00NGetsNoAnswer()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--3d", "--type", "0007", "--serial", "4711", "--version", "2105"))
            using (Rig rig = new Rig())
            {
                rig.Discover();

                DiscoverEventArgs id = Assert.Single(rig.Identifications);
                Assert.Equal(new[] { StandIn.PortA, "3D Disto", "7" }, new[] { id.Port, id.Name, id.Type });
                DeviceItem item = rig.Device.Device(StandIn.PortA);
                Assert.True(item.Is3DDisto);
                Assert.Equal(new[] { "3D Disto", "7", "4711", "V2.1.0.5" }, new[] { item.DeviceName, item.DeviceType, item.DeviceNumber, item.SoftwareVersion });
                Assert.Contains("N00N", standIn.Received);
            }
        }

        [Fact]
        public void ToggleConnectsWithKeyboardLayoutAndDisconnects()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA))
            using (Rig rig = new Rig())
            {
                DeviceItem item = rig.Connect(standIn, "sk 2 2");
                // Connecting sends N01N, N02N and N03N, then sm 1 and the keyboard layout;
                // ConfigDevice sends the same sequence again.
                string[] config = { "N01N", "N02N", "N03N", "sm 1", "sk 1 1", "sk 2 2" };
                Assert.Equal(config, standIn.Commands);
                Assert.True(item.IsOpen);

                standIn.Clear();
                rig.Device.ConfigDevice(StandIn.PortA);
                Assert.True(standIn.WaitFor("sk 2 2"));
                Assert.Equal(config, standIn.Commands);

                item.Toggle();
                Assert.False(item.IsOpen);
                item.Port.Dispose(); // a closed port is disposed without an error
            }
        }

        [Fact]
        public void ToggleSendsNoLayoutWhereItIsDisabled()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--type", "0002"))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn);
                // Type 0002 gets no layout, and the pause gives late sm or sk commands time to
                // show up.
                Thread.Sleep(1500);

                Assert.Equal(new[] { "N01N", "N02N", "N03N" }, standIn.Commands);
            }
        }

        [Fact]
        public void ToggleConnectsAndDisconnectsDisto3D()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--3d"))
            using (Rig rig = new Rig())
            {
                DeviceItem item = rig.Connect(standIn, "SET/41/0");
                // A 3D DISTO is configured with x followed by three SET commands instead of the N
                // commands.
                Assert.Equal(new[] { "x", "SET/36/1", "SET/40/1", "SET/41/0" }, standIn.Commands);

                standIn.Clear();
                item.Toggle();

                // laser off goes first; the disconnect follows only if the send thread writes it before the port closes
                Assert.Equal("SET/36/0", standIn.Commands.First());
                // Subset lets the disconnect b be absent, but allows no command other than these
                // two.
                Assert.Subset(new System.Collections.Generic.HashSet<string> { "SET/36/0", "b" }, standIn.Commands.ToHashSet());
                Assert.False(item.IsOpen);
            }
        }

        [Fact]
        public void MeasuresDistanceInclinationAndTemperatureAndConfirms()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--distance", "12345", "--inclination", "1234", "--temperature", "215"))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn, "sk 2 2");
                standIn.Clear();

                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("g") });
                Assert.True(Wait.Until(() => rig.Distances.Count == 1));
                DoubleDataEventArgs distance = rig.Distances.Single();
                // Raw distance 12345 becomes 1234.5, inclination 1234 becomes 12.34 and
                // temperature 215 becomes 21.5; each distance is answered with cfm.
                Assert.Equal(1234.5, distance.Value, 6);
                Assert.Equal(StandIn.PortA, distance.Param["device_port"]);
                Assert.Equal("DISTO", distance.Param["device_name"]);
                Assert.Equal("12345678", distance.Param["device_number"]);
                Assert.Equal("1234.5", distance.Param["device_value"]);
                Assert.Equal("m", distance.Param["unit"]);
                Assert.False(string.IsNullOrEmpty(distance.Param["time"]));
                Assert.False(string.IsNullOrEmpty(distance.Param["date"]));
                Assert.True(standIn.WaitFor("cfm"));

                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("iv") });
                Assert.True(Wait.Until(() => rig.Inclinations.Count == 1));
                Assert.Equal(12.34, rig.Inclinations.Single().Value, 6);

                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("t") });
                Assert.True(Wait.Until(() => rig.Temperatures.Count == 1));
                Assert.Equal(21.5, rig.Temperatures.Single().Value, 6);
                Assert.Equal("21.5", rig.Temperatures.Single().Param["device_value"]);

                // data of no measurement kind goes to onData's handlers once more, with time and date
                DataEventArgs raw = null;
                rig.Device.onData += (sender, e) => raw = e;
                // Id 51 is none of the measurement kinds.
                rig.Device.onData(this, new DataEventArgs(51, "+00000007", "00", new System.Collections.Generic.Dictionary<string, string> { { "device_port", StandIn.PortA } }));
                Assert.True(raw.Param.ContainsKey("time") && raw.Param.ContainsKey("date"));
            }
        }

        [Fact]
        public void ConvertsDistanceUnitsToCentimetresTimesUnitFactor()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn, "sk 2 2");
                // Each unit code is sent with raw value 10000 and UnitFactor 2. For example, unit
                // 01 gives 10000 / 3.2808 * 2, about 6096.07, and unit 03 gives 255 * 2 = 510.
                // Unit 08 gives -1 * 2 = -2. Unit 09 is sent before 08, and values are matched in
                // arrival order.
                string[] units = { "00", "01", "02", "03", "04", "05", "06", "07", "09", "08" };
                double[] expected = { 1000, 10000 / 3.2808, 2540, 255, 1000, 10000, 100, 914.4, 10000 / 303.12, -1 };
                try
                {
                    DeviceInterface.UnitFactor = 2;
                    foreach (string unit in units)
                    {
                        standIn.Write("31.." + unit + "+00010000");
                        Thread.Sleep(300);
                    }
                    Assert.True(Wait.Until(() => rig.Distances.Count == units.Length));
                }
                finally
                {
                    // UnitFactor is static, so it is reset even if the wait fails.
                    DeviceInterface.UnitFactor = 1.0;
                }

                double[] values = rig.Distances.Select(d => d.Value).ToArray();
                for (int i = 0; i < units.Length; i++)
                    Assert.Equal(2 * expected[i], values[i], 6);
            }
        }

        [Fact]
        public void ConfirmsNothingWhereTheLayoutDoesNot()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--type", "0002"))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn);
                standIn.Clear();

                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("g") });
                standIn.Write("5000..+00000003");

                // Type 0002 gets a distance and a key reported, but the pause shows that no cfm
                // follows either of them.
                Assert.True(Wait.Until(() => rig.Distances.Count == 1 && rig.Keys.Count == 1));
                Thread.Sleep(1500);
                Assert.Equal(new[] { "g" }, standIn.Commands);
            }
        }

        [Fact]
        public void DisabledDeviceSendsAndReportsNothing()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn, "sk 2 2");
                // After EnableDevice false, the command is not sent, and the distance and key
                // lines coming from the port raise no events.
                rig.Device.EnableDevice(StandIn.PortA, false);
                standIn.Clear();

                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("g") });
                standIn.Write("31..00+00010000");
                standIn.Write("5000..+00000003");
                Thread.Sleep(2500);

                Assert.Empty(standIn.Commands);
                Assert.Empty(rig.Distances);
                Assert.Empty(rig.Keys);
            }
        }

        [Fact]
        public void MeasuresDisto3DWithoutUnitFactorAndReportsErrorsAndAnswers()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--3d", "--distance", "12345", "--coordinates", "1000", "2000", "-300"))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn, "SET/41/0");
                try
                {
                    // UnitFactor 2 is set, but the 3D values below come out unscaled.
                    DeviceInterface.UnitFactor = 2;
                    rig.Device.Send(StandIn.PortA, new[] { new PortCommand(Disto3DCommands.cmdMeasureDistance) });
                    Assert.True(Wait.Until(() => rig.Distances.Count == 1));
                    rig.Device.Send(StandIn.PortA, new[] { new PortCommand(Disto3DCommands.cmdMeasureCoordinate) });
                    Assert.True(Wait.Until(() => rig.Distances.Count == 4));
                }
                finally
                {
                    DeviceInterface.UnitFactor = 1.0;
                }
                // One coordinate measurement yields three distances with ids 81, 82 and 83. The
                // raw values 1000, 2000 and -300 are divided by 10, and distance 12345 gives
                // 1234.5.
                Assert.Equal(new[] { 31, 81, 82, 83 }, rig.Distances.Select(d => d.Id));
                Assert.Equal(new[] { 1234.5, 100, 200, -30 }, rig.Distances.Select(d => d.Value));

                standIn.Write("@E 160");
                // A "@E" line from the device becomes an ERROR message that carries the whole line
                // as its value.
                Assert.True(Wait.Until(() => rig.Messages.Any(m => m.Type == MessageEventArgs.MessageEventType.ERROR && m.Value == "@E 160")));

                int verifications = rig.Verifications.Count;
                standIn.Write("?");
                // A "?" line from the device raises exactly one more verification, named after the
                // 3D device.
                Assert.True(Wait.Until(() => rig.Verifications.Count == verifications + 1));
                Assert.Equal("3D Disto", rig.Verifications.Last().Name);
            }
        }

        [Fact]
        public void ReportsDeviceKeysAndConfirms()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn, "sk 2 2");
                standIn.Clear();

                standIn.Write("5000..+00000003");
                Assert.True(Wait.Until(() => rig.Keys.Count == 1));
                standIn.Write("5001..+00000012");
                Assert.True(Wait.Until(() => rig.Keys.Count == 2));

                // Key words 5000 and 5001 report their id and key code, here 3 and 12, with the
                // port name. Each is answered with one cfm, so two commands are expected in all.
                Assert.Equal(new[] { "5000 3", "5001 12" }, rig.Keys.Select(k => k.ID + " " + k.KeyCode));
                Assert.All(rig.Keys, k => Assert.Equal(StandIn.PortA, k.PortName));
                Assert.True(Wait.Until(() => standIn.Commands.Length == 2));
                Assert.Equal(new[] { "cfm", "cfm" }, standIn.Commands);
            }
        }

        [Fact]
        public void SendsCommandsSplitAtTheDelimiter()
        {
            using (StandIn standIn = new StandIn(StandIn.PortA, "--type", "0002"))
            using (Rig rig = new Rig())
            {
                rig.Connect(standIn);
                standIn.Clear();

                // "sm 3;cr" is split at ';' into two commands; all three go out in the order
                // given.
                rig.Device.Send(StandIn.PortA, new[] { new PortCommand("sm 3;cr"), new PortCommand("sp") });

                Assert.True(standIn.WaitFor("sp"));
                Assert.Equal(new[] { "sm 3", "cr", "sp" }, standIn.Commands);
            }
        }

        [Fact]
        public void MonitorsWithN00NEachRound()
        {
            // The setting is changed before the Rig is created and restored in finally, because
            // settings are shared by the process.
            string monitorSleep = Settings.Base.Base["monitor_sleep"].Value;
            Settings.Base.Base["monitor_sleep"].Value = "1000";
            using (StandIn standIn = new StandIn(StandIn.PortA, "--type", "0002"))
            using (Rig rig = new Rig())
            {
                try
                {
                    rig.Discover();
                    DeviceItem item = rig.Device.Device(StandIn.PortA);
                    item.Toggle();
                    System.DateTime connected = item.lastMonitoring;
                    int monitors = rig.Monitors;
                    standIn.Clear();

                    Thread.Sleep(5000);

                    // Only lower bounds are checked, as the number of rounds in five seconds
                    // depends on timing; each round sends N00N, gives a verification, raises
                    // onMonitor and moves lastMonitoring forward.
                    Assert.True(standIn.Received.Count(c => c == "N00N") >= 2);
                    Assert.True(rig.Verifications.Count >= 2);
                    Assert.True(item.lastMonitoring > connected);
                    Assert.True(rig.Monitors >= monitors + 3);
                }
                finally
                {
                    Settings.Base.Base["monitor_sleep"].Value = monitorSleep;
                }
            }
        }
    }
}
