using System.Runtime.InteropServices;
using System.Security;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace mxLaserDevice
{
    internal class BluetoothAuthenticationRegistrationHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public BluetoothAuthenticationRegistrationHandle() : base(true) { }


        private object m_objectToKeepAlive;

        override protected bool ReleaseHandle()
        {
            bool fSucceeded = NativeMethods.BluetoothUnregisterAuthentication(base.handle);
            int hrError = Marshal.GetLastWin32Error();

            return fSucceeded;
        }

        internal void SetObjectToKeepAlive(object objectToKeepAlive)
        {
            m_objectToKeepAlive = objectToKeepAlive;
        }
    }
}
