/*
 * Wraps one serial-port laser device: it opens and configures the port, parses the lines the
 * device sends and republishes them as verification, data, key and message events, and polls the
 * device on a background thread to track whether it still answers. Two protocols run side by side,
 * chosen by the constructor's isDisto3D flag, which picks the DataReceived handler in Start and
 * Stop, the command set in Config or ConfigDisto3D and the shutdown in Close. Identification
 * replies are stored in the Values table, which the name, type and version properties read and
 * which refreshes _lastMonitoring for the monitor. All outgoing commands go through one lazily
 * created DeviceSendThread guarded by sendLock.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Ports;
using System.Threading;

using mxLaserSettings;

namespace mxLaserDevice
{
    public class DeviceItem
    {

        #region Events

        /// <summary>
        /// Raised on the serial event thread: in the standard protocol when an identification reply
        /// arrives while one is already stored, in the 3D protocol when a line starts with '?'.
        /// </summary>
        public DiscoverEventHandler onVerification;

        /// <summary>
        /// Receives each measurement with a dictionary of device details; in the standard protocol
        /// only while Enabled is true.
        /// </summary>
        public DataEventHandler onData;

        /// <summary>
        /// Raised for key-code items while Enabled is true; the key code is 0 when the item has no
        /// value or the value does not parse as an integer.
        /// </summary>
        public KeyPressedEventHandler onKeyPressed;

        public MessageEventHandler onMessage;
        #endregion

        #region Properties

        public DeviceSerialPort Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Keyed by item id; each value is the object[] from WIItem.Value, which the Device*
        /// properties index into. Replacing the table changes what those properties and
        /// HasIdentification read.
        /// </summary>
        public Hashtable Values
        {
            get { return _values; }
            set { _values = value; }
        }

        /// <summary>
        /// False when no keyboard layout matches DeviceType; when true, every data item is
        /// acknowledged with cmdCFM before onData is raised.
        /// </summary>
        public bool ConfirmData
        {
            get
            {
                return KeyboardLayout != null && KeyboardLayout.Confirm_values; 
            }
        }

        public bool ConfirmKey
        {
            get
            {
                return KeyboardLayout != null && KeyboardLayout.Confirm_keys; 
            }
        }

        #endregion

        #region Functions
        /// <summary>
        /// Replaces any earlier entry with the same id, so the table holds only the latest reply
        /// per id. Storing an identification also resets _lastMonitoring, which is what lets the
        /// monitor loop count the device as responding. Always returns true.
        /// </summary>
        public bool Add(WIItem wii)
        {
            if (Values.ContainsKey(wii.Id))
                Values.Remove(wii.Id);
            Values.Add(wii.Id, wii.Value);
            if (wii.IsDeviceIdentification)
                _lastMonitoring = DateTime.Now;
            return true;
        }
        /// <summary>
        /// True once an identification reply has been stored; DeviceName, DeviceType and
        /// SoftwareVersion return resources.NN until then.
        /// </summary>
        public bool HasIdentification
        {
            get
            {
                return Values.ContainsKey(Commands.cmdIdentificationId);
            }
        }
        /// <summary>
        /// Gates onData and onKeyPressed in the standard protocol only; the 3D handler does not
        /// read it.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        /// <summary>
        /// Handed to the send thread with each batch queued by the port-less Send overloads and by
        /// the array overload with a port.
        /// </summary>
        public bool AutoConnect
        {
            get { return _autoconnect; }
            set { _autoconnect = value; }
        }
        /// <summary>
        /// Reads the live state of the port, not the _isopen field the monitor maintains.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return Port.IsOpen;
            }
        }

        public bool Is3DDisto
        {
            get
            {
                return isDisto3D;
            }
        }
        /// <summary>
        /// Any exception from opening is discarded, so callers learn the outcome only through
        /// IsOpen.
        /// </summary>
        public void Open()
        {
            try
            {
                Port.Open();
            }
            catch { }
            
        }
        public void Close()
        {
            try
            {
                if (Logger.IsDebugEnabled)
                    Logger.L.Debug("Close device at port " + PortName + ".");
                // The 3D shutdown has to run before Port.Close, because Send queues commands only
                // while the port is open.
                if (isDisto3D)
                {
                    ShutdownDisto3D();
                }
                Port.Close();
                _isopen = false;
                // Raised after closing so listeners can refresh the port's status.
                if (onMonitor != null)
                    onMonitor(this, new MonitorEventArgs(Port.PortName));
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("Closing port at device.", ex);
            }
        }

        /// <summary>
        /// Disables the laser, then disconnects, pausing 500 ms after each, so the call blocks for
        /// about one second.
        /// </summary>
        public void ShutdownDisto3D()
        {
            Send(new PortCommand[] { new PortCommand(Disto3DCommands.cmdDisableLaser) });
            Thread.Sleep(500);
            Send(new PortCommand[] { new PortCommand(Disto3DCommands.cmdDisconnect) });
            Thread.Sleep(500);
        }

        /// <summary>
        /// Order matters: Stop detaches the serial handlers so no more lines are parsed, Abort ends
        /// the monitor and send threads, and only then is the port closed and disposed. Any
        /// exception is logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
                Abort();
                Port.Close();
                Port.Dispose();
                _isopen = false;
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("disposing device item", ex);
            }
        }

        /// <summary>
        /// Open has to come before the configuration step, because configuration goes through Send,
        /// which drops commands while the port is closed. The 3D flag picks ConfigDisto3D over
        /// Config.
        /// </summary>
        public void Toggle()
        {
            try
            {
                if (IsOpen)
                    Close();
                else
                {
                    Open();
                    if (!isDisto3D) Config();
                    else ConfigDisto3D();
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("toggle device item opening state", ex);
            }
        }


        public string PortName
        {
            get
            {
                return Port.PortName;
            }
        }

        /// <summary>
        /// Formats lastMonitoring with DateTime's default string conversion.
        /// </summary>
        public string Time
        {
            get
            {
                return "" + lastMonitoring;
            }
        }
        
        /// <summary>
        /// Each Device* property casts its stored entry to object[] and picks one element: the
        /// serial number at [0], and from the identification entry the name at [0], the type at [1]
        /// and the software version at [2]. A missing entry yields resources.NN.
        /// </summary>
        public string DeviceNumber
        {
            get
            {
                if (!Values.ContainsKey(Commands.cmdSerialNumberId))
                    return resources.NN;

                return (string)((object[])Values[Commands.cmdSerialNumberId])[0];
            }
        }

        public string DeviceName
        {
            get
            {
                if (!Values.ContainsKey(Commands.cmdIdentificationId))
                    return resources.NN;

                return (string)((object[])Values[Commands.cmdIdentificationId])[0];
            }
        }

        public string DeviceType
        {
            get
            {
                if (!Values.ContainsKey(Commands.cmdIdentificationId))
                    return resources.NN;

                return (string)((object[])Values[Commands.cmdIdentificationId])[1];
            }
        }

        public string SoftwareVersion
        {
            get
            {
                if (!Values.ContainsKey(Commands.cmdIdentificationId))
                    return resources.NN;

                return (string)((object[])Values[Commands.cmdIdentificationId])[2];
            }
        }

        public string DateOfProduction
        {
            get
            {
                if (!Values.ContainsKey(Commands.cmdDateOfProductionId))
                    return resources.NN;

                return (string)((object[])Values[Commands.cmdDateOfProductionId])[0];
            }
        }

        /// <summary>
        /// Looks up the layout keyed by DeviceType; any failure, such as no matching key or missing
        /// settings, yields null, which ConfirmData, ConfirmKey and Config treat as having no
        /// layout.
        /// </summary>
        public KeyboardLayout KeyboardLayout { 
            get
            {
                try
                {
                    return Settings.KeyboardLayout.Layouts[this.DeviceType];
                }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// Multi-line tooltip text; each value falls back to resources.NN when the device has not
        /// reported it.
        /// </summary>
        public string Tooltip
        {
            get
            {
                string txt = "";

                txt += DeviceName + "\n\n";

                txt += resources.DEVICE_PORT + ": " + PortName + "\n";
                txt += resources.DEVICE_NUMBER + ": " + DeviceNumber + "\n";
                txt += resources.DEVICE_TYPE + ": " + DeviceType + "\n";
                txt += resources.DEVICE_CONNECTION + ": " + (IsOpen ? resources.YES : resources.NO) + "\n\n";
                txt += resources.DEVICE_SOFTWARE_VERSION + ": " + SoftwareVersion + "\n";
                txt += resources.DEVICE_DATE_OF_PRODUCTION + ": " + DateOfProduction + "\n";

                return txt;
            }
        }

        /// <summary>
        /// Queues the three fixed setup commands. If a layout is found and enabled, it adds cmdSM
        /// with the layout map and one cmdSK per key, then sends everything as one batch. Nothing
        /// is queued while the port is closed.
        /// </summary>
        public void Config()
        {
            if (Logger.IsDebugEnabled)
                Logger.L.Debug("Configure device at port " + PortName + ".");

            List<PortCommand> lpc = new List<PortCommand>();

            lpc.Add(new PortCommand(Commands.cmdN01N));
            lpc.Add(new PortCommand(Commands.cmdN02N));
            lpc.Add(new PortCommand(Commands.cmdN03N));


            KeyboardLayout kl = this.KeyboardLayout;
            if (kl != null && kl.Enabled)
            {
                if (Logger.IsDebugEnabled)
                    Logger.L.Debug("Configure device at port " + PortName + " with keyboard layout " + kl.Map + " enabled " + kl.Enabled + ".");

                lpc.Add(new PortCommand(Commands.cmdSM + " " + kl.Map));

                // For example, a key with Number 3 and Code 65 adds cmdSK followed by " 3 65".
                foreach (KeyboardLayoutKey key in kl.Keys)
                    lpc.Add(new PortCommand(Commands.cmdSK + " " + key.Number + " " + key.Code));
            }

            Send(lpc);
        }

        /// <summary>
        /// Queues the connect, enable-laser, angle-unit and distance-unit commands as one batch for
        /// the 3D protocol, then raises onMonitor.
        /// </summary>
        public void ConfigDisto3D()
        {
            if (Logger.IsDebugEnabled)
                Logger.L.Debug("Configure device at port " + PortName + ".");

            List<PortCommand> lpc = new List<PortCommand>();

            lpc.Add(new PortCommand(Disto3DCommands.cmdConnect));
            Thread.Sleep(500);
            lpc.Add(new PortCommand(Disto3DCommands.cmdEnableLaser));
            lpc.Add(new PortCommand(Disto3DCommands.cmdSetAngleUnit));
            lpc.Add(new PortCommand(Disto3DCommands.cmdSetDistanceUnit));

            Send(lpc);
            if (onMonitor != null)
                onMonitor(this, new MonitorEventArgs(Port.PortName));
        }

        private bool _enabled = true;
        private bool _autoconnect = true;
        /// <summary>
        /// Holds the monitor's latest responding verdict; Close and Dispose set it to false.
        /// </summary>
        private bool _isopen = true;
        /// <summary>
        /// Starts at construction time, so the first monitor pass counts the device as responding.
        /// </summary>
        private DateTime _lastMonitoring = System.DateTime.Now;
        /// <summary>
        /// -1 means the value has not yet been read from settings; getMonitorSleepMax and
        /// getMonitorSleep fill these fields on first use.
        /// </summary>
        private int _monitor_sleep_max = -1;
        private int _monitor_sleep = -1;
        /// <summary>
        /// Wraps the given SerialPort. The isDisto3D flag cannot change later and decides which
        /// protocol every other method uses.
        /// </summary>
        public DeviceItem(SerialPort port, StringResources resources, bool isDisto3D = false):base()
        {
            this.resources = resources;
            _port = new DeviceSerialPort(port);
            _values = new Hashtable();
            this.isDisto3D = isDisto3D;
        }
        /// <summary>
        /// Attaches the protocol's serial handlers and starts monitoring; the standard protocol
        /// also sends Config, which only takes effect if the port is already open. Pair each Start
        /// with a Stop, because a second Start attaches the handlers again and each line would then
        /// be handled twice.
        /// </summary>
        public void Start()
        {
            if(isDisto3D)
            {
                _port.Port.DataReceived += OnDisto3DSerialDataReceived;
            }
            else
            {
                _port.Port.DataReceived += OnSerialDataReceived;
                _port.Port.ErrorReceived += OnSerialErrorReceived;
                _port.Port.PinChanged += OnSerialPinChanged;
                Config();
            }
            // start monitoring
            Monitor();
        }

        /// <summary>
        /// Detaches exactly the handlers that Start attached for the same protocol; the monitor
        /// thread keeps running until Abort.
        /// </summary>
        public void Stop()
        {
            if (isDisto3D)
            {
                _port.Port.DataReceived -= OnDisto3DSerialDataReceived;
            }
            else
            {
                _port.Port.DataReceived -= OnSerialDataReceived;
                _port.Port.ErrorReceived -= OnSerialErrorReceived;
                _port.Port.PinChanged -= OnSerialPinChanged;
            }
        }

        StringResources resources;

        bool isDisto3D;
        DeviceSerialPort _port;
        Hashtable _values;
        /// <summary>
        /// Shared between the serial event thread and the monitor thread: while it is true,
        /// DoMonitor sends no identification polls.
        /// </summary>
        bool skipMonitor = false;
        
        private void OnDisto3DSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Set here and never cleared; the monitor loop skips 3D devices anyway.
            skipMonitor = true;
            try
            {
                SerialPort p = (SerialPort)sender;
                string data = p.ReadLine();
                if (data.Length > 0)
                {
                    if (data.StartsWith("@E"))
                    {
                        // Error
                        if (onMessage != null)
                            onMessage(sender, new MessageEventArgs(MessageEventArgs.MessageEventType.ERROR, data));
                    }
                    else if (data[0] == '?')
                    {
                        if (onVerification != null)
                            onVerification(sender, new DiscoverEventArgs(Port.PortName, DeviceName, DeviceType));
                    }
                    else if (data[0] == '*')
                    {
                        string strdata = data.Substring(1);
                        string[] srows = strdata.Split(' ');
                        int id;
                        foreach (string rowdata in srows)
                        {
                            // Each field is read by position: two digits of id, two skipped
                            // characters, two characters of unit, then the value. For example,
                            // "12ab34567" gives id 12, unit "34" and value "567". A field too
                            // short for these positions throws, which ends processing of the whole
                            // line through the catch below.
                            if (int.TryParse(rowdata.Substring(0, 2), out id))
                            {

                                string val = rowdata.Substring(4);
                                switch (id)
                                {
                                    case Disto3DCommands.idMeasureDistance:
                                    case Disto3DCommands.idMeasureTargetEasting:
                                    case Disto3DCommands.idMeasureTargetNorthing:
                                    case Disto3DCommands.idMeasureTargetElevation:
                                        string unit = val.Substring(0, 2);

                                        string value = val.Substring(2);
                                        if (onData != null)
                                        {
                                            Dictionary<string, string> dic = new Dictionary<string, string>();
                                            dic.Add("device_port", p.PortName);
                                            dic.Add("device_name", DeviceName);
                                            dic.Add("device_number", DeviceNumber);
                                            dic.Add("device_type", DeviceType);
                                            dic.Add("device_date_of_production", DateOfProduction);
                                            dic.Add("device_software_version", SoftwareVersion);
                                            DataEventArgs dea = new DataEventArgs(id, value, unit, dic);
                                            onData(sender, dea);
                                        }
                                        break;


                                }

                            }
                            else
                            {
                                // A non-numeric id reports an error, but the remaining fields are
                                // still processed.
                                if (onMessage != null)
                                    onMessage(sender, new MessageEventArgs(MessageEventArgs.MessageEventType.ERROR, "error while parsing data line"));
                            }
                        }
                    }

                    
                }
            }
            catch (Exception ex)
            {
                // Reports the exception with the port name, or with "NONE" when the sender is not
                // a SerialPort.
                if (onMessage != null)
                    onMessage(this, new MessageEventArgs(
                        (sender as SerialPort) != null ? (sender as SerialPort).PortName : "NONE",
                        MessageEventArgs.MessageEventType.ERROR,
                        ex.Message));
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("Error in serial data processing!", ex);
            }
        }

        /// <summary>
        /// Parses one line into items with DeviceParse.ParseData and handles each item in turn. Any
        /// exception stops the remaining items and is reported through onMessage and the log.
        /// </summary>
        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            skipMonitor = true;
            bool confirmed = false;
            try
            {
                SerialPort p = (SerialPort)sender;
                string data = p.ReadLine();
                WIItem[] wips = DeviceParse.ParseData(data);

                foreach (WIItem wii in wips)
                {
                    // Items with id -1 are skipped.
                    if (-1 == wii.Id)
                        continue;
                    
                    // Captured before Add, so the first identification is only stored and only
                    // later ones raise onVerification.
                    bool oldidentification = HasIdentification;
                    
                    // Only device-type items are stored; storing an identification also refreshes
                    // the monitor's timestamp.
                    if (wii.IsDeviceType)
                        Add(wii);


                    if (wii.IsDeviceIdentification)
                    {
                        if(oldidentification)
                            if (onVerification != null)
                                onVerification(sender, new DiscoverEventArgs(p.PortName, (string)wii.Value[0], (string)wii.Value[1]));
                    }
                    else if (wii.IsData)
                    {
                        if (onData != null && this.Enabled)
                        {
                            DataEventArgs dea = new DataEventArgs(wii.Id, wii.Value[0], wii.Unit, new Dictionary<string, string>() {
                                {"device_port", p.PortName},
                                {"device_name", this.DeviceName},
                                {"device_number", this.DeviceNumber},
                                {"device_type", this.DeviceType},
                                {"device_date_of_production", this.DateOfProduction},
                                {"device_software_version", this.SoftwareVersion}
                            });

                            // The acknowledgement is queued before listeners are notified.
                            if (ConfirmData)
                            {
                                confirmed = true;
                                Send(new PortCommand[] { new PortCommand(Commands.cmdCFM) });
                            }
                            onData(sender, dea);
                        }
                    }
                    else if (wii.IsKeyCode)
                    {
                        if (this.onKeyPressed != null && this.Enabled)
                        {
                            KeyPressedEventArgs kpressedea = new KeyPressedEventArgs();
                            kpressedea.ID = wii.Id;
                            kpressedea.PortName = p.PortName;
                            int _intval;
                            if (wii.Value != null && wii.Value.Length > 0)
                            {
                                // A value that does not parse leaves _intval at 0.
                                int.TryParse((string)wii.Value[0], out _intval);
                                kpressedea.KeyCode = _intval;
                            }
                            else
                                kpressedea.KeyCode = 0;
                            if (ConfirmKey)
                            {
                                confirmed = true;
                                Send(new PortCommand[] { new PortCommand(Commands.cmdCFM) });
                            }
                            onKeyPressed(sender, kpressedea);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                if (onMessage != null)
                    onMessage(this, new MessageEventArgs(
                        (sender as SerialPort) != null ? (sender as SerialPort).PortName : "NONE",
                        MessageEventArgs.MessageEventType.ERROR,
                        ex.Message));
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("Error in serial data processing!", ex);
            }
            // Stays true after this call only if cmdCFM was sent, which holds off DoMonitor's
            // polls until a later line resets it; after an exception it keeps whatever confirmed
            // had reached.
            skipMonitor = confirmed;
        }

        private void OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {

        }

        /// <summary>
        /// Builds a localized description for the debug log only; the one pin change acted on is
        /// carrier detect going low, which closes the device.
        /// </summary>
        private void OnSerialPinChanged(object sender, SerialPinChangedEventArgs e)
        {
            SerialPort p = (SerialPort)sender;
            string op = "";
            switch (e.EventType)
            {
                case SerialPinChange.Break:
                    op = resources.SERIALPINCHANGE_BREAK;
                    break;
                case SerialPinChange.CDChanged:
                    op = string.Format(resources.SERIALPINCHANGE_CDCHANGED, (p.CDHolding ? resources.ON : resources.OFF));
                    break;
                case SerialPinChange.CtsChanged:
                    op = string.Format(resources.SERIALPINCHANGE_CTSCHANGED, (p.CtsHolding ? resources.ON : resources.OFF));
                    break;
                case SerialPinChange.DsrChanged:
                    op = string.Format(resources.SERIALPINCHANGE_DSRCHANGED, (p.DsrHolding ? resources.ON : resources.OFF));
                    break;
                case SerialPinChange.Ring:
                    op = resources.SERIALPINCHANGE_RING;
                    break;
                default:
                    op = "";
                    break;
            }
            if(Logger.IsDebugEnabled)
                Logger.L.Debug("Serial pin changed received at port " + p.PortName + " with message " + op);
            if (e.EventType == SerialPinChange.CDChanged)
                if (!p.CDHolding)
                    this.Close();
        }

        public MonitorEventHandler onMonitor;
        public MonitorEventHandler onBeginMonitor;
        public MonitorEventHandler onEndMonitor;

        /// <summary>
        /// Empty handlers that Monitor subscribes so the three delegates are not null; each Monitor
        /// call adds them again.
        /// </summary>
        public void OnBeginMonitor(object sender, MonitorEventArgs e) { }
        public void OnEndMonitor(object sender, MonitorEventArgs e) { }
        public void OnMonitor(object sender, MonitorEventArgs e) { }

        public DateTime lastMonitoring { get { return _lastMonitoring; } set { _lastMonitoring = value; } }
        /// <summary>
        /// Starts the monitor thread only when none is running, so repeated calls start at most one
        /// thread.
        /// </summary>
        public void Monitor()
        {
            if (Logger.IsDebugEnabled)
                Logger.L.Debug("Start device monitoring at port " + PortName + ".");

            onBeginMonitor += OnBeginMonitor;
            onEndMonitor += OnEndMonitor;
            onMonitor += OnMonitor;

            if (monitorThread == null || !monitorThread.IsAlive)
            {
                monitorThread = new Thread(DoMonitor);
                monitorThread.Start();
            }
        }

        /// <summary>
        /// Reads monitor_sleep_max from the settings once and caches it; if the setting is missing
        /// or not a number, the value becomes 6000 ms.
        /// </summary>
        private int getMonitorSleepMax()
        {
            if (-1 == _monitor_sleep_max)
            {
                try
                {
                    _monitor_sleep_max = Convert.ToInt32(Settings.Base.Base["monitor_sleep_max"].Value);
                }
                catch
                {
                    _monitor_sleep_max = 6000;
                }
            }
            return _monitor_sleep_max;
        }

        /// <summary>
        /// Same lazy pattern for the poll interval, with a fallback of 2000 ms.
        /// </summary>
        private int getMonitorSleep()
        {
            if (-1 == _monitor_sleep)
            {
                try
                {
                    _monitor_sleep = Convert.ToInt32(Settings.Base.Base["monitor_sleep"].Value);
                }
                catch
                {
                    _monitor_sleep = 2000;
                }
            }
            return _monitor_sleep;
        }

        /// <summary>
        /// On each pass, unless a reply is being handled or the device uses the 3D protocol, the
        /// loop compares the time since the last stored identification with getMonitorSleepMax,
        /// raises onMonitor, drops commands still queued for the port and queues a new
        /// cmdIdentification. It then sleeps for getMonitorSleep milliseconds and runs until Abort
        /// ends the thread.
        /// </summary>
        private void DoMonitor()
        {
            while (monitorThread.IsAlive)
            {
                if (!skipMonitor && !isDisto3D)
                {
                    TimeSpan ts = System.DateTime.Now - _lastMonitoring;
                    // Elapsed time in whole milliseconds, the same as ts.TotalMilliseconds
                    // truncated. Example: 7 s 250 ms gives 7250, above the 6000 ms fallback, so
                    // the device counts as not responding; 1 s 500 ms gives 1500 and counts as
                    // responding.
                    long ts_difference =
                        (((((ts.Days * 24 + ts.Hours) * 60) + ts.Minutes) * 60) + ts.Seconds) * 1000 + ts.Milliseconds;

                    bool responding = ts_difference <= getMonitorSleepMax();
                    if (responding != _isopen)
                        _isopen = responding;

                    if (onMonitor != null)
                        onMonitor(this, new MonitorEventArgs(Port.Port.PortName));
                    if (Port.Port != null && Port.Port.IsOpen)
                    {
                        // Pending commands for this port are dropped before the poll is queued.
                        ClearSend(Port.Port);
                    }
                    // The reply arrives through OnSerialDataReceived, whose Add call refreshes
                    // _lastMonitoring.
                    Send(Port.Port, new PortCommand[] { new PortCommand(Commands.cmdIdentification) });
                }
                Thread.Sleep(getMonitorSleep());
            }
        }

        private Thread monitorThread;
        DeviceSendThread sendThread;
        /// <summary>
        /// Serializes the lazy creation of the single DeviceSendThread and every push to it or
        /// clear on it.
        /// </summary>
        private object sendLock = new object();
        /// <summary>
        /// Queues commands for an explicit port without checking whether it is open, passing
        /// AutoConnect.
        /// </summary>
        public void Send(SerialPort p, PortCommand[] cmd)
        {
            lock (sendLock)
            {
                if (sendThread == null)
                    sendThread = new DeviceSendThread();
                sendThread.push(p, cmd, this.AutoConnect);
            }
        }

        /// <summary>
        /// Same as above for a list, without the AutoConnect argument.
        /// </summary>
        public void Send(SerialPort p, List<PortCommand> cmd)
        {
            lock (sendLock)
            {
                if (sendThread == null)
                    sendThread = new DeviceSendThread();
                sendThread.push(p, cmd);
            }
        }

        /// <summary>
        /// Queues commands for the device's own port only while that port is open; otherwise the
        /// commands are dropped without notice.
        /// </summary>
        public void Send(PortCommand[] cmd)
        {
            lock (sendLock)
            {
                if (Port.Port != null && Port.Port.IsOpen)
                {
                    if (sendThread == null)
                        sendThread = new DeviceSendThread();
                    sendThread.push(Port.Port, cmd, this.AutoConnect);
                }
            }
        }

        public void Send(List<PortCommand> cmd)
        {
            lock (sendLock)
            {
                if (Port.Port != null && Port.Port.IsOpen)
                {
                    if (sendThread == null)
                        sendThread = new DeviceSendThread();
                    sendThread.push(Port.Port, cmd, this.AutoConnect);
                }
            }
        }

        /// <summary>
        /// When no send thread exists yet, one is created and there is nothing to clear; otherwise
        /// the commands queued for p are removed.
        /// </summary>
        public void ClearSend(SerialPort p)
        {
            lock (sendLock)
            {
                if (sendThread == null)
                    sendThread = new DeviceSendThread();
                else
                    sendThread.clear(p);
            }
        }
        
        /// <summary>
        /// Ends the monitor and send threads with Thread.Abort if they are running; Dispose calls
        /// this after Stop.
        /// </summary>
        public void Abort()
        {
            if (Logger.IsDebugEnabled)
                Logger.L.Debug("Abort device (monitor and send) threads at port " + PortName + ".");
            if (monitorThread != null && monitorThread.IsAlive)
                monitorThread.Abort();
            if (sendThread != null && sendThread.IsAlive)
                sendThread.Abort();
        }
        #endregion
    }
}
