/*
 * Finds measuring devices on serial ports in a background scan and relays the events of the
 * devices it registers. DoDiscover builds a queue of port names from the preferred list and the
 * system list. It opens each port with the configured settings, queues an identification command
 * on the shared send thread and waits, while OnSerialDataReceived parses replies on the port's
 * event thread. Either an identification reply or a successful second discovery pass on the closed
 * port creates a DeviceItem, wires its events to the relay methods here and starts it. The device
 * list is rebuilt at the start of every scan, and the per-port methods read that list.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

using mxLaserSettings;

namespace mxLaserDevice
{
    public class DeviceDiscover
    {
        /// <summary>
        /// Devices registered during the current scan. This is null until the first scan starts, so
        /// Device, EnableDevice, ConfigDevice, AutoConnectDevice and Send(string, ...) throw if
        /// called before Discover, while PortNames returns an empty array.
        /// </summary>
        DeviceList devices = null;
        /// <summary>
        /// Thread running DoDiscover; Discover starts a new one only when this is null or has
        /// finished.
        /// </summary>
        Thread discoverThread = null;

        /// <summary>
        /// Shared queue thread for outgoing port commands, created on first use by Send(SerialPort,
        /// ...) or ClearSend.
        /// </summary>
        DeviceSendThread sendThread = null;

        /// <summary>
        /// Raised when a port is identified, either from a reply in OnSerialDataReceived (sender is
        /// the port) or by the second discovery pass in DoDiscover (sender is also the port).
        /// </summary>
        public DiscoverEventHandler onIdentification;
        public DiscoverEventHandler onVerification;
        public DiscoverEventHandler onDiscover;

        public EventHandler onBeginDiscover;
        public EventHandler onEndDiscover;
        /// <summary>
        /// Subscribers of these receive the events that every registered DeviceItem forwards
        /// through the OnDevice... relay methods below.
        /// </summary>
        public MonitorEventHandler onMonitor;
        public MessageEventHandler onMessage;
        public DataEventHandler onData;
        public KeyPressedEventHandler onKeyPressed;

        StringResources resources = null;

        /// <summary>
        /// Set once any port is identified in the current scan; together with the
        /// stop_search_after_first_laser setting it ends the port loop early.
        /// </summary>
        bool deviceFound = false;
        /// <summary>
        /// Reset before each port and set by OnSerialDataReceived when that port answers the
        /// identification command; if it is still false after the wait, DoDiscover tries the second
        /// discovery pass on the same port.
        /// </summary>
        bool distoFoundAtPort;

        /// <summary>
        /// Subscribes this class's own handlers first, so the begin, end, discover, message, data
        /// and key delegates are not null after construction and messages are logged through
        /// OnMessage; outside subscribers add to these chains. onIdentification, onVerification and
        /// onMonitor start empty.
        /// </summary>
        public DeviceDiscover(StringResources resources)
        {
            this.resources = resources;

            // begin
            onBeginDiscover += new EventHandler(OnBeginDiscover);
            onEndDiscover += new EventHandler(OnEndDiscover);

            // discover
            onDiscover += new DiscoverEventHandler(OnDiscover);
            
            // message
            onMessage += new MessageEventHandler(OnMessage);
            
            // device data
            onData += new DataEventHandler(OnData);

            // key
            onKeyPressed += new KeyPressedEventHandler(OnKeyPressed);
        }

        // on events
        public void OnBeginDiscover(object sender, EventArgs e)
        {
        }
        public void OnEndDiscover(object sender, EventArgs e)
        {
        }

        public void OnDiscover(object sender, EventArgs e)
        {
        }


        // a device
        public void OnDeviceMonitor(object sender, MonitorEventArgs e)
        {
            if(onMonitor != null)
                onMonitor(sender, e);
        }

        public void OnData(object sender, DataEventArgs e)
        {
        }

        public void OnDeviceData(object sender, DataEventArgs e)
        {
            if(onData != null)
                onData(sender, e);
        }

        public void OnDeviceKeyPressed(object sender, KeyPressedEventArgs e)
        {
            if (onKeyPressed != null)
                onKeyPressed(sender, e);
        }

        public void OnKeyPressed(object sender, KeyPressedEventArgs e)
        {
        }

        /// <summary>
        /// Default message handler: ERROR goes to the error log, MESSAGE and STATUS to the info
        /// log, each prefixed by the port name; other types, such as SUCCESS, are not logged.
        /// </summary>
        public void OnMessage(object sender, MessageEventArgs e)
        {
            switch (e.Type)
            {
                case MessageEventArgs.MessageEventType.ERROR:
                    if (Logger.IsErrorEnabled)
                        Logger.L.Error(e.Port + " " + e.Value);
                    break;
                case MessageEventArgs.MessageEventType.MESSAGE:
                case MessageEventArgs.MessageEventType.STATUS:
                    if (Logger.IsInfoEnabled)
                        Logger.L.Info(e.Port + " " + e.Value);
                    break;
            }
        }

        public void OnDeviceMessage(object sender, MessageEventArgs e)
        {
            if (onMessage != null)
                onMessage(sender, e);
        }

        public void OnIdentification(object sender, DiscoverEventArgs e)
        {
        }

        public void OnDeviceVerification(object sender, DiscoverEventArgs e)
        {
            if (onVerification != null)
                onVerification(sender, e);
        }

        /// <summary>
        /// Callers in this class treat a null result as no registered device on that port and then
        /// do nothing.
        /// </summary>
        public DeviceItem Device(string port)
        {
            return devices.Device(port);
        }

        public void EnableDevice(string port, bool enabled)
        {
            DeviceItem item = Device(port);
            if (item != null)
                item.Enabled = enabled;
        }

        public void ConfigDevice(string port)
        {
            DeviceItem item = Device(port);
            if (item != null)
                item.Config();
        }

        public void AutoConnectDevice(string port, bool enabled)
        {
            DeviceItem item = Device(port);
            if (item != null)
                item.AutoConnect = enabled;
        }

        public string[] PortNames
        {
            get
            {
                if (devices != null)
                    return devices.PortNames;
                return new string[] { };
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread while DoDiscover sleeps after sending the
        /// identification command. ReadLine reads up to the \r\n terminator set in DoDiscover and
        /// throws when ReadTimeout expires; that and any parse or cast failure land in the catch
        /// below, which reports the port name or NONE.
        /// </summary>
        void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort port = (SerialPort)sender;

                // read data
                string data = port.ReadLine();

                // parse data
                WIItem[] wips = DeviceParse.ParseData(data);

                // process wi items
                foreach (WIItem wii in wips)
                {
                    // Items with Id -1, the WIItem default, are skipped.
                    if (wii.Id != -1)
                    {
                        // look for a device
                        DeviceItem item = devices.Device(port.PortName);

                        // exists ?
                        if (item == null)
                        {
                            // create
                            item = new DeviceItem(port, resources, false);
                            // A DeviceItem created here gets false as its last argument, while the
                            // second discovery pass in DoDiscover passes true. Because the
                            // identification id is also one of the IsDeviceType ids, an
                            // identification reply that creates the device is also stored on it as
                            // its first item.
                            item.onMonitor += new MonitorEventHandler(OnDeviceMonitor);
                            item.onData += new DataEventHandler(OnDeviceData);
                            item.onKeyPressed += new KeyPressedEventHandler(OnDeviceKeyPressed);
                            item.onMessage += new MessageEventHandler(OnDeviceMessage);
                            item.onVerification += new DiscoverEventHandler(OnDeviceVerification);

                            // add
                            devices.Add(item);

                            // add startup items
                            if (wii.IsDeviceType)
                                item.Add(wii);
                        }

                        // send ?
                        if (wii.IsDeviceIdentification)
                        {
                            // drop terminating events
                            port.DataReceived -= new SerialDataReceivedEventHandler(OnSerialDataReceived);
                            port.ErrorReceived -= new SerialErrorReceivedEventHandler(OnSerialErrorReceived);
                            port.PinChanged -= new SerialPinChangedEventHandler(OnSerialPinChanged);

                            // With the handlers removed above, further lines on this port no
                            // longer reach this method; removal works with new delegate objects
                            // because delegates compare by target and method. distoFoundAtPort
                            // tells DoDiscover, still sleeping on this port, to skip the second
                            // discovery pass.
                            deviceFound = true;
                            distoFoundAtPort = true;

                            // event
                            if (onIdentification != null)
                                onIdentification(sender, new DiscoverEventArgs(port.PortName, (string)(wii.Value[(int)Disto.DistoIdentity.NAME]), (string)(wii.Value[(int)Disto.DistoIdentity.TYPE])));

                            // message
                            if (onMessage != null)
                                onMessage(this, new MessageEventArgs(port.PortName, MessageEventArgs.MessageEventType.SUCCESS, "Device at port '" + port.PortName + "' identified."));

                            // Only identification items start a device, and only after the
                            // identification event and success message have been raised.
                            item.Start();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // error
                if (onMessage != null)
                    onMessage(this, new MessageEventArgs(((SerialPort)sender != null) ? ((SerialPort)sender).PortName : "NONE" , MessageEventArgs.MessageEventType.ERROR, ex.Message));

                if (Logger.IsErrorEnabled)
                    Logger.L.Error("", ex);
            }
        }

        void OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        void OnSerialPinChanged(object sender, SerialPinChangedEventArgs e)
        {
        }

        /// <summary>
        /// Body of the discovery thread. onBeginDiscover is raised first and onEndDiscover last,
        /// through the outer finally, even when reading the port settings fails.
        /// </summary>
        void DoDiscover()
        {
            if (onBeginDiscover != null)
                onBeginDiscover(this, EventArgs.Empty);

            // Disposes the previous scan's devices and starts an empty list, so each scan
            // registers devices from scratch.
            ResetDevices();
            deviceFound = false;
            bool stopSearchAfterFirstLaser = false;

            try
            {
                // A missing or unconvertible stop_search_after_first_laser setting leaves the flag
                // false, so every queued port is probed.
                if (Settings.Base.Base["stop_search_after_first_laser"] != null)
                    stopSearchAfterFirstLaser = Convert.ToBoolean(Settings.Base.Base["stop_search_after_first_laser"].Value);
            }
            catch { }

            try
            {
                // settings      
                DeviceSection section = Settings.Device;

                // Every port value must convert; one that cannot throws here, and the outer catch
                // ends the whole scan before any port is opened.
                int baudRate = Convert.ToInt32(section.PortProperties["baudrate"].Value);
                // Parity, stop bits and handshake are stored as numbers and cast to the SerialPort
                // enums below, so the configured values must match those enums' numeric values.
                byte parity = Convert.ToByte(section.PortProperties["parity"].Value);
                int dataBits = Convert.ToInt32(section.PortProperties["databits"].Value);
                byte stopBits = Convert.ToByte(section.PortProperties["stopbits"].Value);
                byte handShake = Convert.ToByte(section.PortProperties["handshake"].Value);
                bool rtsEnable = Convert.ToBoolean(section.PortProperties["rtsenable"].Value);
                bool dtrEnable = Convert.ToBoolean(section.PortProperties["dtrenable"].Value);
                int readTimeout = Convert.ToInt32(section.PortProperties["readtimeout"].Value);
                int writeTimeout = Convert.ToInt32(section.PortProperties["writetimeout"].Value);
                // Pause in milliseconds after opening the port and again after sending; the second
                // pause is the only window in which a reply can arrive through
                // OnSerialDataReceived.
                int waittosendtimeout = Convert.ToInt32(section.PortProperties["waittosendtimeout"].Value);

                // preferred
                List<string> jobs = new List<string>();
                // Preferred port names are queued first, so they are probed before the system's
                // names.
                for (int count = 0; count < section.PortNamesPreferred.Count; count++)
                {
                    jobs.Add(section.PortNamesPreferred[count].Name);
                }

                // startup
                string[] names = Settings.SystemSettings.PortNames;

                // reverse order                
                List<char> numbers = new List<char>() { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
                // System names are walked from last to first and appended unless already queued. A
                // name longer than three characters that ends in a non-digit is cut by one
                // character, so COM7x becomes COM7. One that ends in a digit is queued as is and
                // then also cut, so COM12 queues COM12 and then COM1.
                for (int ports = names.Length - 1; ports >= 0; ports--)
                {
                    string portname = names[ports];

                    // shorten name to COMx
                    int n = portname.Length;
                    if(n > 3)
                    {
                        if (!numbers.Contains(portname[n - 1]))
                            portname = portname.Substring(0, portname.Length - 1);
                        else
                        {
                            if (!jobs.Contains(portname))
                                jobs.Add(portname);
                            portname = portname.Substring(0, portname.Length - 1);
                        }
                    }

                    if(!jobs.Contains(portname))
                        jobs.Add(portname);
                }

                // loop
                foreach (string portname in jobs)
                {
                    // Cleared per port so the flag reflects only the reply of the port being
                    // probed.
                    distoFoundAtPort = false;
                    if (onMessage != null)
                        onMessage(this, new MessageEventArgs(portname, MessageEventArgs.MessageEventType.STATUS, "Identify device at port '" + portname + "'."));
                    
                    // device found ?
                    if (deviceFound && stopSearchAfterFirstLaser)
                        break;
                    
                    // thread lock, because the identification is syncron anf after the event this thread ends
                    lock (doDiscover_lock)
                    {
                        // Declared outside the try so the catch blocks can close it; if the
                        // constructor throws, port stays null and the close attempt fails inside
                        // its own empty catch.
                        SerialPort port = null;
                        try
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.L.Debug("Discover " + portname + ".");

                            // switch to property
                            port = new SerialPort(portname);

                            // Must match the reply line terminator, since OnSerialDataReceived
                            // reads whole lines with ReadLine.
                            port.NewLine = "\r\n";

                            // basic events
                            port.DataReceived += new SerialDataReceivedEventHandler(OnSerialDataReceived);
                            // The handlers are attached before Open so a reply arriving right
                            // after the send is caught.
                            port.ErrorReceived += new SerialErrorReceivedEventHandler(OnSerialErrorReceived);
                            port.PinChanged += new SerialPinChangedEventHandler(OnSerialPinChanged);

                            // settings
                            port.BaudRate = baudRate;
                            port.Parity = (Parity)parity;
                            port.DataBits = dataBits;
                            port.StopBits = (StopBits)stopBits;
                            port.Handshake = (Handshake)handShake;
                            port.RtsEnable = rtsEnable;
                            port.DtrEnable = dtrEnable;
                            port.ReadTimeout = readTimeout;
                            port.WriteTimeout = writeTimeout;

                            if (!port.IsOpen)
                                port.Open();
                            Thread.Sleep(waittosendtimeout);

                            // early identification
                            Send(port, new PortCommand[] { new PortCommand(Commands.cmdIdentification) });
                            // The reply is handled asynchronously; after this sleep the port is
                            // closed whether or not an answer came.
                            Thread.Sleep(waittosendtimeout);

                            // close
                            port.Close();
                            
                            // No identification reply arrived in time, so the serial handlers are
                            // detached and a second discoverer probes the same, now closed,
                            // SerialPort object without this class reading its data.
                            if(!distoFoundAtPort)
                            {
                                // drop terminating events
                                port.DataReceived -= new SerialDataReceivedEventHandler(OnSerialDataReceived);
                                port.ErrorReceived -= new SerialErrorReceivedEventHandler(OnSerialErrorReceived);
                                port.PinChanged -= new SerialPinChangedEventHandler(OnSerialPinChanged);
                                
                                Disto3DDeviceDiscover discover = new Disto3DDeviceDiscover(port);
                                try
                                {
                                    // look for a device
                                    discover.Discover();

                                    // success !!!
                                    if (discover.Discovered)
                                    {
                                        // Marks the scan as successful even when the port already
                                        // has a device, so the stop-after-first setting still
                                        // applies.
                                        deviceFound = true;

                                        // parse the identification block
                                        DeviceItem item = devices.Device(port.PortName);
                                        // A device is created only when none is registered for
                                        // this port; it is filled with the second pass's
                                        // identification items and announced with the port as
                                        // sender.
                                        if (item == null)
                                        {
                                            // create
                                            item = new DeviceItem(port, resources, true);
                                            item.onMonitor += new MonitorEventHandler(OnDeviceMonitor);
                                            item.onData += new DataEventHandler(OnDeviceData);
                                            item.onKeyPressed += new KeyPressedEventHandler(OnDeviceKeyPressed);
                                            item.onMessage += new MessageEventHandler(OnDeviceMessage);
                                            item.onVerification += new DiscoverEventHandler(OnDeviceVerification);

                                            // add
                                            devices.Add(item);
                                               
                                            foreach (WIItem wii in discover.GetIdentificationItems())
                                            {
                                                item.Add(wii);
                                            }

                                            // event
                                            if (onIdentification != null)
                                                onIdentification(port, new DiscoverEventArgs(port.PortName, Disto3DDeviceDiscover.DeviceName , discover.InstrumentType));

                                            // message
                                            if (onMessage != null)
                                                onMessage(this, new MessageEventArgs(port.PortName, MessageEventArgs.MessageEventType.SUCCESS, "Device at port '" + port.PortName + "' identified."));

                                            item.Start();
                                        }
                                    }
                                }
                                finally
                                {
                                    // Disposed whether the pass succeeded, found nothing or threw.
                                    if (discover != null)
                                        discover.Dispose();
                                }
                            }
                        }
                        catch (ObjectDisposedException ex)
                        {
                            // Releases the port; BaseStream throws when the port is not open, and
                            // any failure here is ignored so the error can still be reported.
                            try
                            {
                                port.BaseStream.Close();
                                port.Close();
                            }
                            catch { }

                            if (onMessage != null)
                                onMessage(this, new MessageEventArgs(portname, MessageEventArgs.MessageEventType.ERROR, ex.Message));
                            if (Logger.IsErrorEnabled)
                                Logger.L.Error("Disposed error at device identification!", ex);
                        }
                        catch (System.Exception ex)
                        {
                            // error
                            try
                            {
                                port.BaseStream.Close();
                                port.Close();
                            }
                            catch { }

                            if (onMessage != null)
                                onMessage(this, new MessageEventArgs(portname, MessageEventArgs.MessageEventType.ERROR, ex.Message));
                            if (Logger.IsErrorEnabled)
                                Logger.L.Error("Error at device identification!", ex);
                        }
                        finally
                        {
                            // message
                            if (onMessage != null)
                                onMessage(this, new MessageEventArgs(portname, MessageEventArgs.MessageEventType.MESSAGE, "Discovering at port '" + portname + "' done."));
                            // Runs for every probed port, after success or failure.
                            if (Logger.IsDebugEnabled)
                                Logger.L.Debug("Discovering at " + portname + " DONE.");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // error
                if (onMessage != null)
                    onMessage(this, new MessageEventArgs(MessageEventArgs.MessageEventType.ERROR, ex.Message));

                if (Logger.IsErrorEnabled)
                    Logger.L.Error("", ex);
            }
            finally
            {
                // Raised even when the scan fails, so listeners can pair it with onBeginDiscover.
                if (onEndDiscover != null)
                    onEndDiscover(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts a scan on a new thread when none is running; calling it while a scan runs aborts
        /// that scan instead, so the same call both starts and cancels.
        /// </summary>
        public void Discover()
        {
            if (discoverThread == null || !discoverThread.IsAlive)
            {
                discoverThread = new Thread(new ThreadStart(this.DoDiscover));
                discoverThread.Start();
            }
            else
                discoverThread.Abort();
        }

        void ResetDevices()
        {
            if (devices != null)
                devices.Dispose();
            devices = new DeviceList();
        }

        // send command to a port
        public void Send(string port, PortCommand[] cmd)
        {
            // Only enabled devices receive commands; an unknown port or a disabled device drops
            // them without notice.
            DeviceItem item = Device(port);
            if (item != null && item.Enabled)
            {
                item.Send(cmd);
            }
        }

        // new send
        public void Send(SerialPort p, PortCommand[] cmd)
        {
            // Creates the shared send thread on first use and queues the commands for the given
            // port on it.
            lock ("Send")
            {
                if (sendThread == null)
                    sendThread = new DeviceSendThread();

                sendThread.push(p, cmd);
            }
        }

        public void ClearSend(SerialPort p)
        {
            // When no send thread exists, one is created and nothing is cleared; otherwise the
            // existing thread is asked to clear this port.
            lock ("ClearSend")
            {
                if (sendThread == null)
                    sendThread = new DeviceSendThread();
                else
                    sendThread.clear(p);
            }
        }

        /// <summary>
        /// Stops the registered devices, then the discovery thread and the send thread, each only
        /// if it exists and, for threads, is still alive.
        /// </summary>
        public void Abort()
        {
            if (devices != null)
                devices.Abort();
            if (discoverThread != null)
            {
                if(discoverThread.IsAlive)
                    discoverThread.Abort();
                
            }
            if (sendThread != null)
            {
                if (sendThread.IsAlive)
                    sendThread.Abort();
            }
        }

        /// <summary>
        /// Static, so it is shared by every DeviceDiscover instance and only one port is probed at
        /// a time across instances.
        /// </summary>
        private static string doDiscover_lock = "DoDiscover";
    }
}
