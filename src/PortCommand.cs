/*
 * Holds one command string for a serial port together with an integer state and priority;
 * constructors that omit them leave state 0 and priority -1.
 */
namespace mxLaserDevice
{
	public class PortCommand
	{
		string _cmd;
		public string cmd
		{
            get { return _cmd; }
            set { _cmd = value; }
		}

		int _prio = -1;
		public int prio
		{
            get { return _prio; }
            set { _prio = value; }
		}

		int _state = 0;
		public int state
		{
            get { return _state; }
            set { _state = value; }
		}

		public PortCommand(string cmd)
		{
			_cmd = cmd;
		}

		public PortCommand(string cmd, int state)
		{
			_cmd = cmd;
			_state = state;
		}

		public PortCommand(string cmd, int state, int prio)
		{
			_cmd = cmd;
			_state = state;
			_prio = prio;
		}
	}
}
