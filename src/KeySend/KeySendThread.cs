/*
 * Runs a background loop that sends queued key items one at a time. push adds a KeySendItem to a
 * locked list only while both CanSendKey and EnableSendKey are true. The thread started in the
 * constructor pops items in order, raises onBeginSend, calls Send under a static lock and raises
 * onEndSend in a finally block. When the queue is empty or sending is disabled, the loop sleeps
 * for the configured keysend_wait, 500 ms by default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using mxLaserSettings;

namespace mxLaserDevice {
    public class KeySendThread {
        public KeySendItemEventHandler onBeginSend;
        public KeySendItemEventHandler onEndSend;
        public MessageEventHandler onMessage;

        /// <summary>
        /// Read once from settings when the object is built; non-boolean text makes
        /// Convert.ToBoolean throw during construction.
        /// </summary>
        private bool _enableSendKey = System.Convert.ToBoolean(mxLaserSettings.Settings.Base.Base["enable_sendkey"].Value);
        private bool _canSendKey = true;

        public bool EnableSendKey {
			get => _enableSendKey;
			set => _enableSendKey = value;
		}

        public bool CanSendKey {
            get => _canSendKey;
            set {
                _canSendKey = value;
            }
        }

		List<KeySendItem> fifo;
		Thread sendThread;

		public void push(KeySendConfiguration config, Dictionary<string, string> param)
		{
			lock (fifoLock)
			{
				// With either flag false the item is dropped, not kept for later.
				if (this.CanSendKey && this.EnableSendKey)
					fifo.Add(new KeySendItem(config, param));
			}
        }

		private KeySendItem pop()
		{
			KeySendItem item = null;
			lock (fifoLock)
			{
				if (!empty())
				{
					item = fifo[0];
					fifo.RemoveAt(0);
				}
			}
			return item;
		}

		public void clear()
		{
			lock (fifoLock)
			{
				// Removing from the end keeps the indexes of the remaining items from shifting.
				for (int i = fifo.Count - 1; i >= 0; i--)
					fifo.RemoveAt(i);
			}
		}

		private bool empty()
		{
			return (fifo.Count == 0);
		}

		public KeySendThread()
		{
			fifo = new List<KeySendItem>();

			// Empty handlers keep these delegates non-null; onMessage gets no default.
			onBeginSend += this.OnBeginSend;
			onEndSend += this.OnEndSend;
			// The thread starts immediately and loops forever; Abort is the only way shown to end
			// it.
			sendThread = new Thread(new ThreadStart(DoSend));
			sendThread.Start();
		}

		public bool IsAlive
		{
			get {
				return this.sendThread != null &&
				this.sendThread.IsAlive;
			}
		}

		public void Abort()
		{
			sendThread.Abort();
		}


		public void OnBeginSend(object sender, KeySendItemEventArgs e)
		{
		}

		public void OnEndSend(object sender, KeySendItemEventArgs e)
		{
		}

		/// <summary>
		/// Logs MESSAGE and ERROR types; other types are ignored.
		/// </summary>
		public void OnMessage(object sender, MessageEventArgs e)
		{
			string msg;
			switch (e.Type)
			{
				case MessageEventArgs.MessageEventType.MESSAGE:
					msg = "Received send key message " + e.Port + " " + e.Value + ".";
                    if (mxLaserSettings.Logger.IsDebugEnabled)
                        mxLaserSettings.Logger.L.Debug(msg);
					break;
				case MessageEventArgs.MessageEventType.ERROR:
					msg = "Received send key error " + e.Port + " " + e.Value + "!";
                    if (mxLaserSettings.Logger.IsErrorEnabled)
                        mxLaserSettings.Logger.L.Error(msg);
					break;
			}
		}


		/// <summary>
		/// Both locks are static, so all instances share one queue lock and one send lock, and
		/// sends are serialized across instances.
		/// </summary>
		private static string doSendLock = "doSendLock_KeySendThread";
		private static string fifoLock = "fifoLock_KeySendThread";

		private int _keysendwait = -1;
		private int getKeysendWait()
		{
			// -1 means not yet read; the setting is read once and cached, falling back to 500 ms
			// on any lookup or conversion failure.
			if (-1 == _keysendwait) {
				try {
					_keysendwait = System.Convert.ToInt32(mxLaserSettings.Settings.Base.Base["keysend_wait"].Value);
				}
				catch {
					_keysendwait = 500;
				}
			}
			return _keysendwait;
		}

		private void DoSend()
		{
			while (true) {
				KeySendItem item = pop();
				// An item popped while a flag is false is not put back, so it is lost; the loop
				// then sleeps.
				if ((empty() && item == null) || !this.CanSendKey || !this.EnableSendKey ) {
					Thread.Sleep(getKeysendWait());
				}
				else {
					// onBeginSend runs outside doSendLock, before the send.
					if (onBeginSend != null)
						onBeginSend(this, new KeySendItemEventArgs(item));
					lock (doSendLock) {
						try {
							// Exceptions from Send are swallowed; the finally still raises
							// onEndSend for every attempted item.
							item.Send();
						}
						catch {
						}
						finally {
							if (onEndSend != null)
								onEndSend(this, new KeySendItemEventArgs(item));
						}
					}
				}
			}
		}
	}
}
