/*
 * Pairs a key-send configuration with parameter values and types the resulting keystrokes into the
 * active application.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using mxLaserSettings;

namespace mxLaserDevice
{
    public class KeySendItem
    {
        KeySendConfiguration _config;
        public KeySendConfiguration Config
        {
            get { return _config; }
        }

        Dictionary<string, string> _param;
        public Dictionary<string, string> Param
        {
            get { return _param; }
        }

        public KeySendItem(KeySendConfiguration config, Dictionary<string, string> param)
        {
            _config = config;
            _param = param;
        }

        // send keys
        public void Send()
        {
            // The configuration renders the parameters into a SendKeys string. SendWait blocks
            // until the keys are processed, and a malformed string throws, which is logged with
            // the string rather than passed on.
            string keyString = _config.ToString(_param);
            try
            {
                SendKeys.SendWait(keyString);
            }
            catch (System.Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.L.Error("Could not send key(s) with '" + keyString + "'!", ex);
            }
        }
    }
}
