/*
 * Wires console output to the events of one DeviceInterface, starts discovery, and then forwards
 * each typed line to the discovered ports. When discovery ends, the handler calls Toggle on the
 * device at each port, waits, and prints each device's Tooltip. The main thread meanwhile reads
 * standard input and sends each line as one command to every port. The loop stops only at end of
 * input.
 */
using System;
using System.Threading;
using mxLaserDevice;

// Finds the DISTOs, connects them and prints what they measure; each line typed is sent to them as a command.
class Program
{
    static void Main()
    {
        DeviceInterface device = new DeviceInterface(new StringResources());

        device.onMessage += (sender, e) => Console.WriteLine("message " + e.Type + " " + e.Port + ": " + e.Value);
        device.onIdentification += (sender, e) => Console.WriteLine("identification " + e.Port + ": " + e.Name + " type " + e.Type);
        device.onVerification += (sender, e) => Console.WriteLine("verification " + e.Port + ": " + e.Name + " type " + e.Type);
        device.onDistance += (sender, e) => Console.WriteLine("distance " + e.Value + " cm at " + e.Port);
        device.onInclination += (sender, e) => Console.WriteLine("inclination " + e.Value + " at " + e.Port);
        device.onTemperature += (sender, e) => Console.WriteLine("temperature " + e.Value + " " + e.Param["unit"] + " at " + e.Port);
        device.onKeyPressed += (sender, e) => Console.WriteLine("key " + e.KeyCode + " (WI " + e.ID + ") at " + e.PortName);
        // PortNames is read here, after discovery has ended, so both loops below go over the ports
        // that discovery found.
        device.onEndDiscover += (sender, e) =>
        {
            foreach (string port in device.PortNames)
                device.Device(port).Toggle();
            // let the devices answer their configuration (N01N, N02N, N03N)
            Thread.Sleep(3000);
            foreach (string port in device.PortNames)
                Console.WriteLine(device.Device(port).Tooltip);
            Console.WriteLine("ready: type a command (g, iv, t, ...), end with Ctrl-D");
        };

        device.Discover();

        string line;
        // ReadLine gives null at end of input, which ends the loop.
        while ((line = Console.ReadLine()) != null)
        {
            // Each line becomes one PortCommand, sent to every port in turn; with no ports,
            // nothing is sent.
            foreach (string port in device.PortNames)
                device.Send(port, new PortCommand[] { new PortCommand(line) });
        }
        // Environment.Exit ends the process with code 0 even while other foreground threads still
        // run.
        Environment.Exit(0);
    }
}
