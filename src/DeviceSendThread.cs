using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace mxLaserDevice
{
	/// <summary>
	/// Queues batches of port commands and sends them from one background thread, which the
	/// constructor starts, in the order they were pushed.
	/// </summary>
	public class DeviceSendThread
	{
		///////////////////////////////////////////////////////////////////
		// Fields
		///////////////////////////////////////////////////////////////////
		private static string doSend_lock = "doSendLock_DeviceSendThread";
		/// <summary>
		/// Both lock objects are static, so all instances share them. A push on one instance waits
		/// for a pop on any other, and only one instance writes a command at a time.
		/// </summary>
		private static string fifo_lock = "fifoLock_DeviceSendThread";

		// Delimiter for the description of commands
		private string _delimiter;

		private List<FIFOItem> fifo;

		// Wait time between sending commands in ms
		private int _sleep = -1;

		private Thread sendThread;

		// Wait time between receiving and send next device command in ms.
		private int _wait = -1;

		///////////////////////////////////////////////////////////////////
		// Events
		///////////////////////////////////////////////////////////////////
		public FIFOItemEventHandler onBeginSend;

		public FIFOItemEventHandler onEndSend;

		public MessageEventHandler onMessage;

		///////////////////////////////////////////////////////////////////
		// Constructors
		///////////////////////////////////////////////////////////////////
		public DeviceSendThread()
		{
			if (mxLaserSettings.Logger.IsDebugEnabled)
				mxLaserSettings.Logger.L.Debug("Start device send thread.");
			this.fifo = new List<FIFOItem>();
			// These empty handlers keep onBeginSend and onEndSend non-null, so DoSend always
			// raises them. onMessage gets no default and stays null until a caller attaches one.
			this.onBeginSend += new FIFOItemEventHandler(OnBeginSend);
			this.onEndSend += new FIFOItemEventHandler(OnEndSend);
			// sendThread Thread initialisieren
			this.sendThread = new Thread(new ThreadStart(this.DoSend));
			// sendThread Thread starten
			this.sendThread.Start();
		}

		/// <summary>
		/// Lets the sendThread be alive?
		/// </summary>
		public bool IsAlive
		{
			get { return this.sendThread != null ? this.sendThread.IsAlive : false; }
		}

		///////////////////////////////////////////////////////////////////
		// Public methods
		///////////////////////////////////////////////////////////////////
		public void push(SerialPort p, PortCommand[] cmd, bool ac)
		{
			// Items are appended at the end and DoSend takes them from the front, so they are sent
			// in push order.
			lock (fifo_lock)
			{
				this.fifo.Add(new FIFOItem(p, cmd, ac));
			}
		}

		public void push(SerialPort p, List<PortCommand> cmd, bool ac)
		{
			lock (fifo_lock)
			{
				this.fifo.Add(new FIFOItem(p, cmd, ac));
			}
		}

		public void push(SerialPort p, PortCommand[] cmd)
		{
			lock (fifo_lock)
			{
				this.fifo.Add(new FIFOItem(p, cmd));
			}
		}

		public void push(SerialPort p, List<PortCommand> cmd)
		{
			lock (fifo_lock)
			{
				this.fifo.Add(new FIFOItem(p, cmd));
			}
		}

		/// <summary>
		/// Returns null when the queue is empty. The check and the removal happen under one lock,
		/// so an item is handed out once.
		/// </summary>
		private FIFOItem pop()
		{
			FIFOItem r = null;
			lock (fifo_lock)
			{
				if (!this.empty())
				{
					r = this.fifo[0];
					this.fifo.RemoveAt(0);
				}
			}
			return r;
		}

		/// <summary>
		/// Removes every queued item whose port has the same name, comparing case-sensitively. An
		/// item already taken by DoSend is still sent. A null port or an empty name removes
		/// nothing.
		/// </summary>
		public void clear(SerialPort p)
		{
			if (p != null && !string.IsNullOrEmpty(p.PortName))
			{
				lock (fifo_lock)
				{
					// Walking backwards keeps the remaining indices valid after RemoveAt.
					for (int i = this.fifo.Count - 1; i >= 0; i--)
					{
						if (this.fifo[i].p.PortName.Equals(p.PortName))
						{
							this.fifo.RemoveAt(i);
						}
					}
				}
			}
		}

		// Muss durch aufrufende Methode mit lock (fifo_lock) synchronisiert werden
		private bool empty()
		{
			return this.fifo.Count == 0;
		}

		public void Abort()
		{
			this.sendThread.Abort();
		}

		public void OnBeginSend(object sender, FIFOItemEventArgs e)
		{
		}

		public void OnEndSend(object sender, FIFOItemEventArgs e)
		{
		}

		/// <summary>
		/// Only logs. The constructor doesn't attach it, so it runs only if a caller adds it to
		/// onMessage. COMMAND messages pass through without logging.
		/// </summary>
		public void OnMessage(object sender, MessageEventArgs e)
		{
			switch (e.Type)
			{
				case MessageEventArgs.MessageEventType.MESSAGE:
					String mmessage = "Received message at " + e.Port + " with " + e.Value;
					if (mxLaserSettings.Logger.IsDebugEnabled)
						mxLaserSettings.Logger.L.Debug(mmessage);
					break;
				case MessageEventArgs.MessageEventType.ERROR:
					String emessage = "Received error message at " + e.Port + " with " + e.Value;
					if (mxLaserSettings.Logger.IsErrorEnabled)
						mxLaserSettings.Logger.L.Error(emessage);
					break;
			}
		}

		///////////////////////////////////////////////////////////////////
		// Private methods
		///////////////////////////////////////////////////////////////////

		/// <summary>
		/// Lazily loads the individual wait duration from the settings
		/// to reduce overhead in the busy loop.
		/// </summary>
		/// <returns></returns>
		private int getWait()
		{
			// -1 marks "not loaded yet". A missing or non-numeric "wait" setting falls back to 500
			// ms.
			if (-1 == this._wait)
			{
				try
				{
					// Get wait duration value before receiving response of device
					this._wait = Convert.ToInt32(mxLaserSettings.Settings.Base.Send["wait"].Value);
				}
				catch
				{
					this._wait = 500; // milliseconds
				}
			}
			return this._wait;
		}

		/// <summary>
		/// Using _sleep now.
		/// @see getWait();
		/// </summary>
		/// <returns></returns>
		private int getSleep()
		{
			// Read once and cached, with a fallback of 200 ms. DoSend sleeps this long after every
			// single command, not once per item.
			if (-1 == this._sleep)
			{
				try
				{
					// Get wait duration before sending the next device command in the schedule
					this._sleep = Convert.ToInt32(mxLaserSettings.Settings.Base.Send["sleep"].Value);
				}
				catch
				{
					this._sleep = 200; // milliseconds
				}
			}
			return this._sleep;
		}

		/// <summary>
		/// Using _delimiter now.
		/// @see getWait();
		/// </summary>
		/// <returns></returns>
		private string getDelimiter()
		{
			// null marks "not loaded yet", and a missing setting falls back to ";". Each character
			// is a separator on its own, so ";," splits "A;B,C" into three commands.
			if (null == this._delimiter)
			{
				try
				{
					// Get command delimiter
					this._delimiter = mxLaserSettings.Settings.Base.Send["delimiter"].Value;
				}
				catch
				{
					this._delimiter = ";";
				}
			}
			return this._delimiter;
		}

		private void DoSend()
		{
			// The loop has no exit, so the thread stops only through Abort. With an empty queue it
			// polls once a second, so a new item can wait up to 1 s.
			while (true)
			{
				FIFOItem fi = this.pop();

				if (fi == null)
				{
					// Wait a second before processing the schedules
					Thread.Sleep(1000);
				}
				else
				{
					if (mxLaserSettings.Logger.IsDebugEnabled && fi.p != null)
					{
						mxLaserSettings.Logger.L.Debug("Sending command by fifo item to port " + fi.p.PortName + "...");
					}

					// onEndSend is raised in the finally block, so it follows the begin event
					// whether sending succeeded or failed.
					if (this.onBeginSend != null)
						this.onBeginSend(this, new FIFOItemEventArgs(fi));

					try
					{
						if (mxLaserSettings.Logger.IsDebugEnabled)
							mxLaserSettings.Logger.L.Debug("Connect port.");

						if (mxLaserSettings.Logger.IsDebugEnabled)
							mxLaserSettings.Logger.L.Debug("Loop commands.");
						// An empty delimiter gives an empty separator array, and String.Split then
						// splits on white space.
						foreach (PortCommand pc in fi.cmd)
						{
							// split by delimiter iff defined (may be null or empty)
							string[] strCmds = pc.cmd.Split(this.getDelimiter().ToCharArray());

							// Send individual delimiter-splitted commands -
							// each with an delay within.
							foreach (String command in strCmds)
							{
								// Empty pieces from repeated or trailing delimiters are skipped,
								// e.g. "A;;B;" sends only A and B.
								if (command.Length > 0)
								{
									// This lock synchronizes doSend concurrency!
									lock (doSend_lock)
									{
										// The lock covers the message, the write and the pause
										// after it. So the pause also holds off writes from other
										// instances.
										if (this.onMessage != null)
											this.onMessage(this, new MessageEventArgs(fi.p.PortName, MessageEventArgs.MessageEventType.COMMAND, "Send '" + command + "'"));

										// A closed or missing port ends the whole item: the
										// remaining commands are skipped and the catch below
										// reports it.
										if (fi.p == null || !fi.p.IsOpen || fi.p.BaseStream == null)
											throw new System.Exception();
										// WriteLine appends the port's NewLine to each command.
										fi.p.WriteLine(command);
										Thread.Sleep(this.getSleep());
									} // End of do lock
								}
							}
						}
					} // try
					catch (System.Exception ex)
					{
						// With no port, the error is reported under "NONE".
						string p = fi.p != null ? fi.p.PortName : "NONE";
						if (this.onMessage != null)
							this.onMessage(this, new MessageEventArgs(p, MessageEventArgs.MessageEventType.ERROR, ex.Message));
						if (mxLaserSettings.Logger.IsErrorEnabled)
						{
							mxLaserSettings.Logger.L.Error("Error sending item to port " + p + "!", ex);
						}
					}
					finally
					{
						if (this.onEndSend != null)
							this.onEndSend(this, new FIFOItemEventArgs(fi));
					}

					if (mxLaserSettings.Logger.IsDebugEnabled)
					{
						mxLaserSettings.Logger.L.Debug("DONE.");
					}
				}
			}
		}
	}

	// ##############################################
	// ##-------self defined classes-------------# ##
	// ##############################################
	//

	public class FIFOItem
	{
		private SerialPort _p;
		private PortCommand[] _cmd;

		/// <summary>
		/// Constructors without an ac argument leave this true.
		/// </summary>
		private bool _ac = true; // automatically close port?

		public bool ac
		{
			get { return this._ac; }
			set { this._ac = value; }
		}

		public SerialPort p
		{
			get { return _p; }
			set { _p = value; }
		}

		public PortCommand[] cmd
		{
			get { return _cmd; }
			set { _cmd = value; }
		}

		public FIFOItem(SerialPort p, PortCommand[] cmd)
		{
			_p = p;
			// The caller's array is stored, not copied, so later changes to its elements reach the
			// queued item.
			_cmd = cmd;
		}

		public FIFOItem(SerialPort p, List<PortCommand> cmd)
		{
			_p = p;
			// ToArray copies the list, so later changes to the caller's list don't reach the
			// queued item.
			_cmd = cmd.ToArray();
		}

		/// <summary>
		/// Additional param to distinguish auto close port.
		/// </summary>
		/// <param name="p"></param>
		/// <param name="cmd"></param>
		/// <param name="ac"></param>
		public FIFOItem(SerialPort p, PortCommand[] cmd, bool ac)
		{
			_p = p;
			_cmd = cmd;
			this._ac = ac;
		}

		/// <summary>
		/// Additional param to distinguish auto close port.
		/// </summary>
		/// <param name="p"></param>
		/// <param name="cmd"></param>
		/// <param name="ac"></param>
		public FIFOItem(SerialPort p, List<PortCommand> cmd, bool ac)
		{
			_p = p;
			_cmd = cmd.ToArray();
			this._ac = ac;
		}
	} // EOF class FIFOItem
}
