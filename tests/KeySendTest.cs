/*
 * Checks that an inclination passed to DeviceInterface.onData is typed as keystrokes into the
 * window that has focus, and that nothing is typed while EnableSendKey or CanSendKey is off. A
 * form holding a multiline text box runs its own message loop on an STA thread. The test thread
 * waits until the form is shown and focused, raises data, and reads the box's text back through
 * Invoke.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mxLaserDevice.Tests
{
    // Key send under Mono: measured values typed into the focused window (Xvfb and a window manager, see tests/run).
    public class KeySendTest
    {
        static string Typed(TextBox box)
        {
            // The text is read on the UI thread through Invoke, and CRLF is turned into LF so that
            // the comparison does not depend on the platform's line break.
            return (string)box.Invoke(new System.Func<string>(() => box.Text.Replace("\r\n", "\n")));
        }

        [Fact]
        public void TypesInclinationAndEnterIntoTheFocusedWindow()
        {
            DeviceInterface device = new DeviceInterface(new StringResources());
            device.onInclination += (sender, e) => { };
            Form form = null;
            TextBox box = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new Form();
                box = new TextBox { Multiline = true, AcceptsReturn = true, Dock = DockStyle.Fill };
                form.Controls.Add(box);
                // Focus is set only once the form is shown, and the waiting test thread is
                // released only after that.
                form.Shown += (sender, e) => { form.Activate(); box.Focus(); shown.Set(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                Assert.True(shown.WaitOne(10000), "window not shown");
                // Gives the window time to hold the focus before any key is sent.
                Thread.Sleep(1000);

                // an inclination as DeviceDiscover hands it on
                device.onData(this, new DataEventArgs(22, "00001234", "00", new Dictionary<string, string> { { "device_port", "COM1" } }));
                Assert.True(Wait.Until(() => Typed(box) == "12.34\n"), "typed: '" + Typed(box) + "'");

                // Each of the next three values is suppressed in its own way: sending disabled,
                // CanSendKey off, and CanSendKey still off after an Abort.
                device.EnableSendKey = false;
                device.onData(this, new DataEventArgs(22, "00000100", "00", new Dictionary<string, string> { { "device_port", "COM1" } }));
                device.EnableSendKey = true;
                device.CanSendKey = false;
                device.onData(this, new DataEventArgs(22, "00000200", "00", new Dictionary<string, string> { { "device_port", "COM1" } }));
                device.Abort(); // the key-send thread ends; the next one keeps CanSendKey false
                Thread.Sleep(1000);
                device.onData(this, new DataEventArgs(22, "00000300", "00", new Dictionary<string, string> { { "device_port", "COM1" } }));
                Thread.Sleep(2000);
                // The box holds only the first value, so none of the three suppressed values was
                // typed.
                Assert.Equal("12.34\n", Typed(box));
            }
            finally
            {
                device.Abort();
                // Close must run on the UI thread; it ends Application.Run, which lets Join
                // return.
                form.Invoke(new MethodInvoker(form.Close));
                ui.Join();
            }
        }
    }
}
