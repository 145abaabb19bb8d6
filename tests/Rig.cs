/*
 * Provides the two fixtures the serial tests share. StandIn starts stubs/disto.py with python3 on
 * a pseudo-terminal path and reads its standard error. Lines starting "<- " are commands the
 * script received and are kept in order; any other line marks it ready. Tests write lines to its
 * standard input for the script to send, and wait for commands it received. Rig creates one
 * DeviceInterface and records each event in thread-safe queues, counters or flags. Its Discover
 * and Connect return only once discovery has ended or the connection's configuration has been
 * sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using mxLaserDevice;
using Xunit;

namespace mxLaserDevice.Tests
{
    /// <summary>stubs/disto.py on a pseudo-terminal: what it was sent, and lines to send from it.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The two pseudo-terminal paths the tests pass to the script; Dispose deletes the path
        /// used.
        /// </summary>
        public const string PortA = "/tmp/mxlaser-disto-a";
        public const string PortB = "/tmp/mxlaser-disto-b";

        readonly Process process;
        /// <summary>
        /// Written by the ErrorDataReceived callback on another thread, so each access to this list
        /// and to ready goes through its lock.
        /// </summary>
        readonly List<string> received = new List<string>();
        bool ready;

        public string Port { get; }

        public StandIn(string port, params string[] args)
        {
            Port = port;
            string dir = AppContext.BaseDirectory;
            // Climbs from the test binary folder through its parents until one holds
            // stubs/disto.py. The trailing '/' is trimmed so that GetDirectoryName returns the
            // parent rather than the same folder. If no folder holds the script, GetDirectoryName
            // gives null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "disto.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // ArgumentList passes each argument unchanged, so paths and negative numbers need no
            // quoting.
            ProcessStartInfo info = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(dir, "stubs", "disto.py"));
            info.ArgumentList.Add(port);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            process.ErrorDataReceived += (sender, e) =>
            {
                // A null line marks the end of the error stream once the process exits.
                if (e.Data == null)
                    return;
                lock (received)
                {
                    if (e.Data.StartsWith("<- "))
                        received.Add(e.Data.Substring(3));
                    else
                        ready = true;
                }
            };
            process.BeginErrorReadLine();
            // The constructor blocks up to ten seconds until the script reports that it has
            // started, so the port path exists when a test goes on.
            Assert.True(Wait.Until(() => { lock (received) return ready; }), "stand-in did not start");
        }

        public string[] Received
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new lines
            // arrive.
            get { lock (received) return received.ToArray(); }
        }

        // what it was sent since the last Clear, without the monitor's N00N
        public string[] Commands
        {
            get { return Received.Where(c => c != "N00N").ToArray(); }
        }

        public void Clear()
        {
            lock (received) received.Clear();
        }

        /// <summary>
        /// True as soon as the command appears anywhere among the lines received since the last
        /// Clear.
        /// </summary>
        public bool WaitFor(string command, int milliseconds = 10000)
        {
            return Wait.Until(() => Received.Contains(command), milliseconds);
        }

        public void Write(string line)
        {
            // Flush sends the line to the script at once instead of leaving it in the writer's
            // buffer.
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Waits for the killed process to end before the port path is deleted.
            process.Kill();
            process.WaitForExit();
            File.Delete(Port);
        }
    }

    /// <summary>A DeviceInterface as a host program joins it, with what its events bring.</summary>
    public sealed class Rig : IDisposable
    {
        public readonly DeviceInterface Device = new DeviceInterface(new StringResources());
        /// <summary>
        /// Events arrive on other threads while the test thread reads, hence the concurrent queues;
        /// Monitors is raised with Interlocked.
        /// </summary>
        public readonly ConcurrentQueue<DiscoverEventArgs> Identifications = new ConcurrentQueue<DiscoverEventArgs>();
        public readonly ConcurrentQueue<DiscoverEventArgs> Verifications = new ConcurrentQueue<DiscoverEventArgs>();
        public readonly ConcurrentQueue<DoubleDataEventArgs> Distances = new ConcurrentQueue<DoubleDataEventArgs>();
        public readonly ConcurrentQueue<DoubleDataEventArgs> Inclinations = new ConcurrentQueue<DoubleDataEventArgs>();
        public readonly ConcurrentQueue<DoubleDataEventArgs> Temperatures = new ConcurrentQueue<DoubleDataEventArgs>();
        public readonly ConcurrentQueue<KeyPressedEventArgs> Keys = new ConcurrentQueue<KeyPressedEventArgs>();
        public readonly ConcurrentQueue<MessageEventArgs> Messages = new ConcurrentQueue<MessageEventArgs>();
        public int Monitors;
        public bool Began, Ended;

        public Rig()
        {
            // the tests block pool threads while they wait; the port's DataReceived events need free ones
            ThreadPool.SetMinThreads(16, 16);
            Device.onBeginDiscover += (sender, e) => Began = true;
            Device.onEndDiscover += (sender, e) => Ended = true;
            Device.onIdentification += (sender, e) => Identifications.Enqueue(e);
            Device.onVerification += (sender, e) => Verifications.Enqueue(e);
            Device.onDistance += (sender, e) => Distances.Enqueue(e);
            Device.onInclination += (sender, e) => Inclinations.Enqueue(e);
            Device.onTemperature += (sender, e) => Temperatures.Enqueue(e);
            Device.onKeyPressed += (sender, e) => Keys.Enqueue(e);
            Device.onMessage += (sender, e) => Messages.Enqueue(e);
            Device.onMonitor += (sender, e) => Interlocked.Increment(ref Monitors);
        }

        public void Discover()
        {
            Device.Discover();
            // Device.Discover returns before discovery ends, so this waits up to 30 seconds for
            // onEndDiscover.
            Assert.True(Wait.Until(() => Ended, 30000), "discovery did not end");
        }

        // discovers the stand-in and connects it; its configuration has been answered on return
        public DeviceItem Connect(StandIn standIn, string lastConfigCommand = "N03N")
        {
            Discover();
            DeviceItem item = Device.Device(standIn.Port);
            Assert.NotNull(item);
            // Clearing before Toggle makes WaitFor look only at the configuration sent by this
            // connection.
            standIn.Clear();
            item.Toggle();
            Assert.True(standIn.WaitFor(lastConfigCommand), "configuration not sent: " + string.Join(",", standIn.Received));
            // Leaves time for the script's answer to the last configuration command to come back.
            Thread.Sleep(300);
            return item;
        }

        public void Dispose()
        {
            // Toggle on an open item closes it; only ports that discovery made into devices are
            // closed here.
            foreach (string port in Device.PortNames)
                if (Device.Device(port).IsOpen)
                    Device.Device(port).Toggle();
        }
    }
}
