/*
 * Wraps a SerialPort so callers open, close, query and dispose it through one object. IsOpen turns
 * a failing query into false, and Close and Dispose each release the stream or buffers before the
 * port itself.
 */
using System.IO.Ports;

namespace mxLaserDevice
{
    public class DeviceSerialPort
    {
        SerialPort _port = null;
        public SerialPort Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public DeviceSerialPort(SerialPort port)
        {
            _port = port;
        }

        public string PortName
        {
            get { return _port.PortName; }
        }

        public bool IsOpen
        {
            get { try { return _port.IsOpen; } catch { return false; } }
        }

        public void Open()
        {
            if (!_port.IsOpen)
                _port.Open();
        }

        public void Close()
        {
            _port.BaseStream.Close();
            _port.Close();
        }

        public void Dispose()
        {
            // Discarding buffers on a closed port throws, hence the check.
            if (_port.IsOpen)
            {
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
            }
            _port.Dispose();
        }
    }
}
