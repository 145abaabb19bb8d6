/*
 * Turns incoming device data into typed events and queues key sending, and talks to the 3D device
 * over a serial port. Every data event passes through OnData, which picks a handler by id. The
 * distance, inclination and temperature handlers scale the value and fill in missing device_value,
 * time, date and unit entries before firing their event. Distance and inclination values are then
 * pushed to a KeySendThread, which is replaced when it has ended. Disto3DDeviceDiscover opens its
 * port and sends disconnect then connect; the first '?' reply triggers queries whose '*' replies
 * fill the properties that GetIdentificationItems later reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace mxLaserDevice
{
	// ##############################################
	// ##    Generic device interface           ##
	// ##############################################
	//
	//	DeviceInterface derives from the DeviceDiscover-class and manages a
	//	DataEventHandler (onData) internally to fire special event handlers
	//	for more particular device classes, like onTemperature or
	//	onInclination.
	//  The functionality of the Discover is inherited from the DeviceDiscover-Class.
	public class DeviceInterface : DeviceDiscover
	{
		///////////////////////////////////////////////////////////////////
		// Fields
		///////////////////////////////////////////////////////////////////

		public static Double UnitFactor = 1.0;

		public DoubleDataEventHandler onDistance;

		public DoubleDataEventHandler onInclination;

		public DoubleDataEventHandler onTemperature;


		/// <summary>
		/// Kept so InvokeDistance and InvokeInclination can fill the "unit" entry from localized
		/// strings.
		/// </summary>
		private StringResources resources;
		/// <summary>
		/// Replaced in InvokeKeySend whenever it is null or no longer alive, so it may refer to a
		/// different thread over time.
		/// </summary>
		KeySendThread keysendThread;

		// Extended on 2012-11-18 for DNKeySend
		private bool _canSendKey = true;

		// Extended on 2012-11-18 for DNKeySend
		private bool _enableSendKey = true;

		///////////////////////////////////////////////////////////////////
		// Constructors
		///////////////////////////////////////////////////////////////////
		public DeviceInterface(StringResources resources)
			: base(resources)
		{
			this.resources = resources;
			this.keysendThread = new KeySendThread();
			// Subscribing OnData here sends every data event through the id switch below;
			// InvokeData removes this handler again before raising raw data.
			this.onData += new DataEventHandler(this.OnData);
		}

		///////////////////////////////////////////////////////////////////
		// Public methods
		///////////////////////////////////////////////////////////////////
		public void Abort()
		{
			// Stops the key send worker first; InvokeKeySend later starts a new one if another
			// value arrives.
			if (keysendThread != null && keysendThread.IsAlive)
			{
				keysendThread.Abort();
			}
			base.Abort();
		}

		///////////////////////////////////////////////////////////////////
		// Event handler methods
		public void OnData(object sender, DataEventArgs e)
		{
			// Only the listed ids get typed handling; any other id is passed on unchanged as raw
			// data.
			switch (e.Id)
			{
				// tilt data
				case Commands.cmdInclinationId:
					InvokeInclination(sender, e);
					break;
				// distance measurement
				case Disto3DCommands.idMeasureDistance:
				case Disto3DCommands.idMeasureTargetEasting:
				case Disto3DCommands.idMeasureTargetNorthing:
				case Disto3DCommands.idMeasureTargetElevation:
					InvokeDistance(sender, e);
					break;
				// temperature measurement
				case Commands.cmdTemperatureId:
					InvokeTemperature(sender, e);
					break;
				// raw data, too
				default:
					InvokeData(sender, e);
					break;
			}
		}

		// fires onDistance event
		private void InvokeDistance(Object sender, DataEventArgs e)
		{
			// With no onDistance subscriber the whole step is skipped, including the key send, so
			// keys are only sent while something listens.
			if (onDistance != null)
			{
				// fire onDistance event
				DoubleDataEventArgs args = new DoubleDataEventArgs(e);
				// Set converted value.
				args.Value = convertValueToCm(args.Value, args.Unit);

				// Scaling comes after unit conversion and only for devices not flagged Is3DDisto;
				// for example raw 1234 with unit "00" becomes 123.4, and a UnitFactor of 1.0 keeps
				// it at 123.4.
				if (!Device(args.Port).Is3DDisto) args.Value = args.Value * UnitFactor;

				// ContainsKey checks keep any entry already in Param; only missing keys are added.
				if (!args.Param.ContainsKey("device_value"))
					args.Param.Add("device_value", Convert.ToString(args.Value));

				if (!args.Param.ContainsKey("time"))
					args.Param.Add("time", mxLaserSettings.SystemSettings.Time);

				if (!args.Param.ContainsKey("date"))
					args.Param.Add("date", mxLaserSettings.SystemSettings.Date);

				if (!args.Param.ContainsKey("unit"))
					args.Param.Add("unit", resources.UNIT_METER);

				// The same Param dictionary later goes to InvokeKeySend, so entries a subscriber
				// adds here also reach the key layout.
				onDistance(sender, args);

				// Don't send key for 3DDistos
				if (!Device(args.Port).Is3DDisto) InvokeKeySend(args.Value, args.Param);
			}
		}

		private void InvokeInclination(Object sender, DataEventArgs e)
		{
			if (onInclination != null)
			{
				// fire onInclination event
				DoubleDataEventArgs args = new DoubleDataEventArgs(e);

				// For example a raw 1525 becomes 15.25.
				args.Value = args.Value / 100.0;

				if (!args.Param.ContainsKey("device_value"))
					args.Param.Add("device_value", Convert.ToString(args.Value));

				if (!args.Param.ContainsKey("time"))
					args.Param.Add("time", mxLaserSettings.SystemSettings.Time);

				if (!args.Param.ContainsKey("date"))
					args.Param.Add("date", mxLaserSettings.SystemSettings.Date);

				if (!args.Param.ContainsKey("unit"))
					args.Param.Add("unit", resources.UNIT_METER);

				onInclination(sender, args);

				// Unlike distance, no Is3DDisto check applies here.
				InvokeKeySend(args.Value, args.Param);
			}
		}

		/// <summary>
		/// The unit checks are independent, but the codes are distinct, so at most one matches; an
		/// unknown or null code returns -1. For example unit "06" with value 250 gives 2.5.
		/// </summary>
		private double convertValueToCm(double value, string unit)
		{
			double converted = -1;

			if (unit == "00") converted = value / 10.0;

			if (unit == "01") converted = value / 3.2808;
			if (unit == "02") converted = value * 0.254;
			if (unit == "03") converted = value * 0.0255;
			if (unit == "04") converted = value / 10.0;
			if (unit == "05") converted = value;
			if (unit == "06") converted = value / 100.0;
			if (unit == "07") converted = value * 0.09144;
			if (unit == "09") converted = value / 303.12;

			return converted;
		}

		private void InvokeTemperature(Object sender, DataEventArgs e)
		{
			if (onTemperature != null)
			{
				// fire onTemperature event
				DoubleDataEventArgs args = new DoubleDataEventArgs(e);
				// For example a raw 235 becomes 23.5; temperature values are never passed to key
				// sending.
				args.Value = args.Value / 10.0;

				if (!args.Param.ContainsKey("device_value"))
					args.Param.Add("device_value", Convert.ToString(args.Value));

				if (!args.Param.ContainsKey("time"))
					args.Param.Add("time", mxLaserSettings.SystemSettings.Time);

				if (!args.Param.ContainsKey("date"))
					args.Param.Add("date", mxLaserSettings.SystemSettings.Date);

				if (!args.Param.ContainsKey("unit"))
					args.Param.Add("unit", resources.UNIT_DEGREE);

				onTemperature(sender, args);
			}
		}

		private void InvokeData(Object sender, DataEventArgs e)
		{
			// onData's other handlers: OnData itself would fire it again without end
			DataEventHandler handlers = onData - new DataEventHandler(this.OnData);
			// Removing OnData leaves null when it was the only subscriber, and then nothing is
			// raised.
			if (handlers != null)
			{
				// fire onData event
				DataEventArgs args = new DataEventArgs(e);

				if (!args.Param.ContainsKey("time"))
					args.Param.Add("time", mxLaserSettings.SystemSettings.Time);

				if (!args.Param.ContainsKey("date"))
					args.Param.Add("date", mxLaserSettings.SystemSettings.Date);

				handlers(sender, args);
			}
		}

		private void InvokeKeySend(double value, Dictionary<string, string> param)
		{
			// A thread that has ended is not reused; a fresh one takes its place before the push.
			if (this.keysendThread == null || !keysendThread.IsAlive)
			{
				// the new thread keeps the ended one's CanSendKey and EnableSendKey
				KeySendThread ended = this.keysendThread;
				this.keysendThread = new KeySendThread();
				if (ended != null)
				{
					this.keysendThread.CanSendKey = ended.CanSendKey;
					this.keysendThread.EnableSendKey = ended.EnableSendKey;
				}
			}

			// Dieser Konstruktor greift auf global Settings zu,
			// und liest dort die Layout-Configuration.
			KeySendConfiguration conf = new KeySendConfiguration();
			// Both callers above have already set device_value, so this only adds it for a param
			// that lacks it.
			if (!param.ContainsKey("device_value"))
				param.Add("device_value", Convert.ToString(value));

			// The configuration is rebuilt from settings on every call, so a changed key layout
			// applies to the next value.
			keysendThread.push(conf, param);
		}

		/// <summary>
		/// The setter stores the flag and passes it to the current thread; a thread made later in
		/// InvokeKeySend copies the ended thread's flags, not this field.
		/// </summary>
		public bool CanSendKey
		{
			get { return _canSendKey; }
			set
			{
				_canSendKey = value;
				if (this.keysendThread != null)
					this.keysendThread.CanSendKey = _canSendKey;
			}
		}

		/// <summary>
		/// Works like CanSendKey: the setter updates the field and the current thread.
		/// </summary>
		public bool EnableSendKey
		{
			get { return _enableSendKey; }
			set
			{
				_enableSendKey = value;
				if (this.keysendThread != null)
					this.keysendThread.EnableSendKey = _enableSendKey;
			}
		}
	}

	/// <summary>
	/// Command strings are built by joining ids with fixed prefixes; for example cmdMeasureDistance
	/// is "GET/M/WI31".
	/// </summary>
	public class Disto3DCommands
	{
		///////////////////////////////////////////////////////////////////
		// Constants
		///////////////////////////////////////////////////////////////////

		public const int idMeasureDistance = 31;

		/// <summary>
		/// Used with "/1" and "/0", giving "SET/36/1" to enable and "SET/36/0" to disable.
		/// </summary>
		public const int idSetLaser = 36;

		/// <summary>
		/// Enabled with "/2" and disabled with "/0".
		/// </summary>
		public const int idSetSensor = 173;

		/// <summary>
		/// This three-digit id is matched only after the reply parser first reads two digits, as
		/// "59".
		/// </summary>
		public const int idSoftwareVersion = 590;

		public const int idMeasureTargetEasting = 81;

		public const int idMeasureTargetNorthing = 82;

		public const int idMeasureTargetElevation = 83;

		public const string cmdbaseChangePosition = "POSIT";

		public static String cmdConnect = "x";

		public static String cmdDisconnect = "b";

		public static String cmdGetSerialNumber = "GET/I/WI" + Convert.ToString(Commands.cmdSerialNumberId);

		public static String cmdGetInstrumentType = "GET/I/WI" + Convert.ToString(Commands.cmdIdentificationId);

		public static String cmdGetSoftwareVersion = "GET/I/WI" + Convert.ToString(Disto3DCommands.idSoftwareVersion);

		public static String cmdEnableLaser = "SET/" + Convert.ToString(Disto3DCommands.idSetLaser) + "/1";

		public static String cmdDisableLaser = "SET/" + Convert.ToString(Disto3DCommands.idSetLaser) + "/0";

		public static String cmdEnableSensor = "SET/" + Convert.ToString(Disto3DCommands.idSetSensor) + "/2";

		public static String cmdDisableSensor = "SET/" + Convert.ToString(Disto3DCommands.idSetSensor) + "/0";

		public static String cmdMeasureDistance = "GET/M/WI" + Convert.ToString(Disto3DCommands.idMeasureDistance);

		// 3D Distomaster: Starte 3D-Messung
		public static String cmdMeasureCoordinate = "GET/M/WI" + Convert.ToString(Disto3DCommands.idMeasureTargetEasting) + "/WI" + Convert.ToString(Disto3DCommands.idMeasureTargetNorthing) + "/WI" + Convert.ToString(Disto3DCommands.idMeasureTargetElevation);

		/// <summary>
		/// Switch on polar angle units at 3D disto device.
		/// </summary>
		public static String cmdSetAngleUnit = "SET/40/1";

		/// <summary>
		/// Switch on distance units at 3D disto device.
		/// </summary>
		public static String cmdSetDistanceUnit = "SET/41/0";
	}

	/// <summary>
	/// Owns the serial port event subscriptions and a lazily created send thread; Dispose removes
	/// the subscriptions, closes the port if it is open and aborts that thread.
	/// </summary>
	public class Disto3DDeviceDiscover : IDisposable
	{
		///////////////////////////////////////////////////////////////////
		// Properties
		///////////////////////////////////////////////////////////////////
		public Boolean Discovered { get; private set; }

		/// <summary>
		/// Empty until a matching '*' reply arrives.
		/// </summary>
		public String InstrumentType { get; private set; }

		/// <summary>
		/// Stays 0 until a serial number reply is parsed.
		/// </summary>
		public int SerialNumber { get; private set; }

		/// <summary>
		/// Not set in the constructor, so it stays null until a version reply is parsed.
		/// </summary>
		public String SoftwareVersion { get; private set; }

		/// <summary>
		/// Static, so every instance reports the same name in GetIdentificationItems.
		/// </summary>
		public static String DeviceName = "3D Disto";

		///////////////////////////////////////////////////////////////////
		// Fields
		///////////////////////////////////////////////////////////////////
		private System.IO.Ports.SerialPort _port;
		/// <summary>
		/// Created on the first SendCommand call.
		/// </summary>
		private DeviceSendThread _sendthread;

		///////////////////////////////////////////////////////////////////
		// Constructors
		///////////////////////////////////////////////////////////////////
		public Disto3DDeviceDiscover(System.IO.Ports.SerialPort port)
		{
			this._port = port;
			this._port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(OnDataReceived);
			this._port.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(OnErrorReceived);
			this._port.PinChanged += new System.IO.Ports.SerialPinChangedEventHandler(OnPinChanged);
			// The port stays open from here until Dispose.
			if (!this._port.IsOpen) this._port.Open();

			this.Discovered = false;
			this.InstrumentType = String.Empty;
			this.SerialNumber = 0;
		}

		///////////////////////////////////////////////////////////////////
		// Public methods
		///////////////////////////////////////////////////////////////////
		public void Discover()
		{
			// dc-command may confuse existing master or repeater connection
			SendCommand(Disto3DCommands.cmdDisconnect);
			// Together with the 4000 ms below, this blocks the caller for about 4.5 s while
			// replies arrive on the port's DataReceived thread.
			Thread.Sleep(500);

			// send connect command
			SendCommand(Disto3DCommands.cmdConnect);
			Thread.Sleep(4000);
		}

		/// <summary>
		/// Create WIItem-Array by serial number, instrument type and software-version
		/// </summary>
		/// <returns></returns>
		public WIItem[] GetIdentificationItems()
		{
			// Values are read at call time; calling before replies arrive gives serial "0", an
			// empty type and a null version.
			WIItem[] ret = new WIItem[2];

			//create identification items: serial number (12), instrument type (13)
			ret[0] = new WIItem(Commands.cmdSerialNumberId, Convert.ToString(SerialNumber));
			ret[1] = new WIItem(Commands.cmdIdentificationId, Disto3DDeviceDiscover.DeviceName, InstrumentType, SoftwareVersion);

			return ret;
		}

		///////////////////////////////////////////////////////////////////
		// Event handler methods
		private void OnPinChanged(object sender, System.IO.Ports.SerialPinChangedEventArgs e)
		{
		}

		private void OnErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
		{
		}

		private void OnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
			// Events from any other port are ignored.
			if (!((System.IO.Ports.SerialPort)sender).Equals(this._port)) return;

			// ReadLine blocks until a full line arrives.
			String strRecvData = _port.ReadLine();

			if (strRecvData != null && !strRecvData.Equals(String.Empty))
			{
				if (strRecvData[0] == '?')
				{
					//discovery done after receiving one response of CI-USB/3D-Disto interface!
					if (!Discovered)
					{
						// Set before the queries so that a later '?' reply does not send them
						// again.
						Discovered = true;

						// These sleeps run inside the DataReceived handler, so reading further
						// replies waits about 2.5 s; the commands go out through the send thread,
						// ending with a disconnect.
						Thread.Sleep(500);
						SendCommand(Disto3DCommands.cmdGetSerialNumber);
						Thread.Sleep(500);
						SendCommand(Disto3DCommands.cmdGetInstrumentType);
						Thread.Sleep(500);
						SendCommand(Disto3DCommands.cmdGetSoftwareVersion);
						Thread.Sleep(500);
						SendCommand(Disto3DCommands.cmdDisconnect);
						Thread.Sleep(500);
					}
				}
				else if (strRecvData[0] == '*')
				{
					int id;
					// The id is read from the two characters after '*'; for example "*12..." gives
					// 12.
					if (int.TryParse(strRecvData.Substring(1, 2), out id))
					{
						// The payload is the 16 characters from index 8.
						String value = strRecvData.Substring(8, 16);

						switch (id)
						{
							// serial number
							case Commands.cmdSerialNumberId:
								this.SerialNumber = int.Parse(value);
								break;

							// instrument type
							case Commands.cmdIdentificationId:
								// Leading zeros are dropped; for example "00000123" becomes "123".
								this.InstrumentType = value.TrimStart('0');
								break;

							// software version
							case 59:
								// A three-digit id first parses as its first two digits, so
								// "*590..." matches 59 here, is reparsed as 590, and its value
								// begins one character later, at index 9.
								if (int.TryParse(strRecvData.Substring(1, 3), out id))
								{
									value = strRecvData.Substring(9, 16);
									if (id == Disto3DCommands.idSoftwareVersion)
										this.SoftwareVersion = ExtractVersion(value.TrimStart('0'));
								}
								break;
						}
					}
				}
			}
		}

		private String ExtractVersion(String gsiversion)
		{
			if (gsiversion.Length == 4)
				return "V" + gsiversion[0] + "." + gsiversion[1] + "." + gsiversion[2] + "." + gsiversion[3];
			else return "N.N.";
		}

		private void SendCommand(String command)
		{
			try
			{
				if (this._sendthread == null)
					this._sendthread = new DeviceSendThread();

				// Commands are only queued here; the send thread writes them later.
				this._sendthread.push(this._port, new PortCommand[] { new PortCommand(command) });
			}
			catch (TimeoutException)
			{
				// Likely the device didn't receive the command
			}
		}

		#region IDisposable-Implementierung

		public void Dispose()
		{
			if (_port != null)
			{
				// New delegate instances still remove the earlier subscriptions, since delegates
				// are matched by target and method.
				_port.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(OnDataReceived);
				_port.ErrorReceived -= new System.IO.Ports.SerialErrorReceivedEventHandler(OnErrorReceived);
				_port.PinChanged -= new System.IO.Ports.SerialPinChangedEventHandler(OnPinChanged);
				if (_port.IsOpen) _port.Close();
			}

			//Thread einfach beenden
			if (_sendthread != null)
				_sendthread.Abort();
		}

		#endregion IDisposable-Implementierung
	}
}
