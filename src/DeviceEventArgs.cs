/*
 * Event argument types and delegate signatures for device traffic: connection state, port
 * commands, discovery, monitoring, key presses, parsed data values and log-style messages.
 * DataEventArgs carries an id, a value object, a unit and a string dictionary of parameters, with
 * Port stored under the "device_port" key. StringDataEventArgs and DoubleDataEventArgs reuse its
 * protected _value and expose a typed Value that hides the base one. Constructors store the
 * dictionary they are given rather than a copy, so args built from one dictionary see each other's
 * changes.
 */
using System;
using System.Collections.Generic;

namespace mxLaserDevice {
    public class ConnectionStateArgs : EventArgs {
        /// <summary>
        /// Defaults to true, so args created without setting Connected report a connected state.
        /// </summary>
        private bool _connected = true;

        public bool Connected {
            get { return _connected; }
            set { _connected = value; }
        }
    }

    public class PortCommandEventArgs : EventArgs {
        private PortCommand _cmd;

        public PortCommand Cmd {
            get { return _cmd; }
            set { _cmd = value; }
        }

        public PortCommandEventArgs() : base() {
            this._cmd = null;
        }

        public PortCommandEventArgs(PortCommand cmd) : base() {
            this._cmd = cmd;
        }

        /// <summary>
        /// Wraps a raw command string in a new PortCommand.
        /// </summary>
        public PortCommandEventArgs(string cmd) : base() {
            this._cmd = new PortCommand(cmd);
        }
    } // PortCommandEventArgs.

    public class DiscoverEventArgs : EventArgs {
        private string _port;
        private string _name;
        private string _type;

        public string Port {
            get { return _port; }
            set { _port = value; }
        }
        public string Name {
            get { return _name; }
            set { _name = value; }
        }
        public string Type {
            get { return _type; }
            set { _type = value; }
        }

        public DiscoverEventArgs(string port, string name, string type)
            : base() {
            _port = port;
            _name = name;
            _type = type;
        }
    } // DiscoverEventArgs.

    public class MonitorEventArgs : EventArgs {
        private string _port;

        public string Port {
            get { return _port; }
            set { _port = value; }
        }

        public MonitorEventArgs(string port) : base() {
            _port = port;
        }
    } // MonitorEventArgs.

	/// <summary>
	/// Plain holder filled through setters after construction; ID and KeyCode start at zero and
	/// PortName at null.
	/// </summary>
	public class KeyPressedEventArgs : EventArgs {

		#region constructor

		public KeyPressedEventArgs() {
		}

		#endregion

		#region ivars

		private int _id;

		public int ID {
			set { _id = value; }
			get { return _id; }
		}

		private string _portName;

		public string PortName {
			get => _portName;
			set => _portName = value;
		}


		int key_code;

		public int KeyCode {
			get => key_code;
			set => key_code = value;
		}

		#endregion

	}

	public class DataEventArgs : EventArgs {
        private int _id;
        protected object _value;
        protected string _unit ;

        public object Value {
            get { return _value; }
            set { _value = value; }
        }

        public string Unit {
            get { return _unit; }
            set { _unit = value; }
        }

        /// <summary>
        /// Starts empty, but every constructor replaces it with the caller's dictionary, which may
        /// be null.
        /// </summary>
        private Dictionary<string, string> _param = new Dictionary<string, string>();
        public Dictionary<string, string> Param {
            get { return this._param; }
            set { this._param = value; }
        }

        /// <summary>
        /// Reads throw KeyNotFoundException until "device_port" is set; writes add or overwrite
        /// that key in the shared dictionary.
        /// </summary>
        public string Port {
            get { return _param["device_port"]; }
            set { _param["device_port"] = value; }
        }

        public int Id {
            get { return _id; }
            set { _id = value; }
        }

        public DataEventArgs(int id, object value, string unit, Dictionary<string, string> param)
            : base() {
            _id = id;
            _value = value;
            _unit = unit ;
            _param = param;
        }

        /// <summary>
        /// Leaves Unit null.
        /// </summary>
        public DataEventArgs(int id, Dictionary<string, string> param)
            : base() {
            _id = id;
            _value = null;
            _param = param;
        }

        /// <summary>
        /// Id -1 marks args that carry parameters only.
        /// </summary>
        public DataEventArgs(Dictionary<string, string> param)
            : base() {
            _param = param;
            _value = null;
            _id = -1;
        }

        /// <summary>
        /// Copies Id and Value and shares the same Param dictionary; Unit is left null.
        /// </summary>
        public DataEventArgs(DataEventArgs e)
            : base() {
            _id = e.Id;
            _value = e.Value;
            _param = e.Param;
        }
    }

    public class StringDataEventArgs : DataEventArgs {
        /// <summary>
        /// Read-only string view of _value; the cast throws InvalidCastException if _value holds a
        /// non-string.
        /// </summary>
        public string Value {
            get { return (string)this._value; }
        }

        public StringDataEventArgs(int id, string value, Dictionary<string, string> param)
            : base(id, param) {
            this._value = value;
        }

        public StringDataEventArgs(Dictionary<string, string> param)
            : base(param) {
            this._value = null;
        }
    }

    public class DoubleDataEventArgs : DataEventArgs {
        /// <summary>
        /// The getter unboxes _value, so it throws if _value holds anything but a boxed double;
        /// each constructor below stores one.
        /// </summary>
        public double Value {
            get { return (double)this._value; }
            set {
                this._value = value;
            }
        }

        public DoubleDataEventArgs(DataEventArgs e) : base(e.Id, e.Param) {
            // Parses the incoming value as a string using the current culture: "12.5" gives 12.5
            // where the decimal separator is a dot; a non-string value throws InvalidCastException
            // and non-numeric text throws FormatException.
            this._value = double.Parse((string)e.Value);
            this._unit = e.Unit;
        }

        public DoubleDataEventArgs(int id, double value, Dictionary<string, string> param)
            : base(id, param) {
            this._value = value;
        }

        public DoubleDataEventArgs(Dictionary<string, string> param)
            : base(param) {
            // Starts at 0.0 so Value can be read before it is set.
            this._value = 0.0;
        }
    }

    public delegate void KeyPressedEventHandler(object sender, KeyPressedEventArgs e);
    public delegate void DataEventHandler(object sender, DataEventArgs e);
    public delegate void DoubleDataEventHandler(object sender, DoubleDataEventArgs e);
    public delegate void StringDataEventHandler(object sender, StringDataEventArgs e);
    public delegate void DiscoverEventHandler(object sender, DiscoverEventArgs e);
    public delegate void FIFOItemEventHandler(object sender, FIFOItemEventArgs e);
    public delegate void KeySendItemEventHandler(object sender, KeySendItemEventArgs e);

    public delegate void PortCommandEventHandler(object sender, PortCommandEventArgs e);
    public delegate void MonitorEventHandler(object sender, MonitorEventArgs e);

    public class MessageEventArgs : EventArgs {
        public enum MessageEventType {
            ERROR = 1,
            MESSAGE = 2,
            SUCCESS = 3,
            COMMAND = 4,
            STATUS = 5,
        }

        private string _port;
        /// <summary>
        /// Both constructors overwrite this default.
        /// </summary>
        private MessageEventType _type = MessageEventType.ERROR;
        private string _value;

        public string Port {
            get { return _port; }
            set { _port = value; }
        }

        public MessageEventType Type {
            get { return _type; }
            set { _type = value; }
        }

        public string Value {
            get { return _value; }
            set { _value = value; }
        }

        public MessageEventArgs(MessageEventType type, string value) {
            // Messages created without a port get the literal "NONE".
            _port = "NONE";
            _type = type;
            _value = value;
        }

        public MessageEventArgs(string port, MessageEventType type, string value) {
            _port = port;
            _type = type;
            _value = value;
        }
    }

    public delegate void MessageEventHandler(object sender, MessageEventArgs e);
}
