/*
 * Declares Windows Bluetooth functions from bthprops.cpl, with structs laid out to match their
 * native counterparts, plus a safe handle that unregisters an authentication registration when
 * released. Every struct that begins with a size field needs that field set to Marshal.SizeOf of
 * the struct before a call, as the callers here do. The two BluetoothSelectDevices wrappers share
 * one static parameter block, so the free call receives the same block the dialog used.
 */
using System.Runtime.InteropServices;
using System.Security;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace mxLaserDevice
{
    /// <summary>
    /// Handle values 0 and -1 count as invalid, so ReleaseHandle runs only for a real registration.
    /// </summary>
    internal class BluetoothAuthenticationRegistrationHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public BluetoothAuthenticationRegistrationHandle() : base(true) { }


        /// <summary>
        /// Holds a reference for the handle's lifetime, so that object is not collected while the
        /// registration exists.
        /// </summary>
        private object m_objectToKeepAlive;

        override protected bool ReleaseHandle()
        {
            return NativeMethods.BluetoothUnregisterAuthentication(base.handle);
        }

        internal void SetObjectToKeepAlive(object objectToKeepAlive)
        {
            m_objectToKeepAlive = objectToKeepAlive;
        }
    }
}

namespace mxLaserDevice
{
    /// <summary>
    /// The Windows Bluetooth API (bthprops.cpl), as bluetoothapis.h declares it.
    /// </summary>
    internal static class NativeMethods
    {
        private const string BthProps = "bthprops.cpl";
        /// <summary>
        /// Length of the name buffer in characters, used as SizeConst for BluetoothDeviceInfo.name.
        /// </summary>
        private const int BLUETOOTH_MAX_NAME_SIZE = 248;

        [StructLayout(LayoutKind.Sequential)]
        internal struct BluetoothFindRadioParams
        {
            public uint size;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct BluetoothDeviceSearchParams
        {
            public uint size;
            /// <summary>
            /// By default, bool fields in a struct marshal as the 4-byte Win32 BOOL, which keeps
            /// this layout in step with the native struct.
            /// </summary>
            public bool returnAuthenticated;
            public bool returnRemembered;
            public bool returnUnknown;
            public bool returnConnected;
            public bool issueInquiry;
            public byte timeoutMultiplier;
            public System.IntPtr hRadio;
        }

        /// <summary>
        /// Eight ushort fields in the order of the Win32 SYSTEMTIME structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SystemTime
        {
            public ushort year;
            public ushort month;
            public ushort dayOfWeek;
            public ushort day;
            public ushort hour;
            public ushort minute;
            public ushort second;
            public ushort milliseconds;
        }

        /// <summary>
        /// CharSet.Unicode makes the fixed name buffer 248 UTF-16 characters long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct BluetoothDeviceInfo
        {
            public uint size;
            public ulong address;
            public uint classOfDevice;
            public bool connected;
            public bool remembered;
            public bool authenticated;
            public SystemTime lastSeen;
            public SystemTime lastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_MAX_NAME_SIZE)]
            public string name;
        }

        /// <summary>
        /// Declared as a class rather than a struct, so the native call receives a pointer to its
        /// fields. ShutupCompiler allocates both arrays at the 16-byte size the attributes declare.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class BLUETOOTH_OOB_DATA_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] C;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] R;

            // no out of band data: both hashes zero
            public void ShutupCompiler()
            {
                C = new byte[16];
                R = new byte[16];
            }
        }

        /// <summary>
        /// Fields follow the order of the native selection parameters; the pointer fields stay zero
        /// here, so no class filter, callback or parent window is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BluetoothSelectDeviceParams
        {
            public uint size;
            public uint numOfClasses;
            public System.IntPtr classOfDevices;
            public System.IntPtr info;
            public System.IntPtr hwndParent;
            public bool forceAuthentication;
            public bool showAuthenticated;
            public bool showRemembered;
            public bool showUnknown;
            public bool addNewDeviceWizard;
            public bool skipServicesPage;
            public System.IntPtr deviceCallback;
            public System.IntPtr param;
            public uint numDevices;
            public System.IntPtr devices;
        }

        /// <summary>
        /// SetLastError makes the Win32 error readable through Marshal.GetLastWin32Error; the code
        /// here uses only the return values.
        /// </summary>
        [DllImport(BthProps, SetLastError = true)]
        internal static extern System.IntPtr BluetoothFindFirstRadio(ref BluetoothFindRadioParams pbtfrp, ref System.IntPtr phRadio);

        [DllImport(BthProps, SetLastError = true)]
        internal static extern bool BluetoothFindRadioClose(System.IntPtr hFind);

        [DllImport(BthProps, SetLastError = true)]
        internal static extern System.IntPtr BluetoothFindFirstDevice(ref BluetoothDeviceSearchParams pbtsp, ref BluetoothDeviceInfo pbtdi);

        [DllImport(BthProps, SetLastError = true)]
        internal static extern bool BluetoothFindNextDevice(System.IntPtr hFind, ref BluetoothDeviceInfo pbtdi);

        [DllImport(BthProps, SetLastError = true)]
        internal static extern bool BluetoothFindDeviceClose(System.IntPtr hFind);

        /// <summary>
        /// Returns a Win32 error code rather than a BOOL.
        /// </summary>
        [DllImport(BthProps, SetLastError = true)]
        internal static extern int BluetoothAuthenticateDeviceEx(System.IntPtr hwndParentIn, System.IntPtr hRadioIn, ref BluetoothDeviceInfo pbtdiInout, BLUETOOTH_OOB_DATA_INFO pbtOobData, AUTHENTICATION_REQUIREMENTS authenticationRequirement);

        /// <summary>
        /// dwServiceFlags takes the enable or disable flag that MSStackInterface defines.
        /// </summary>
        [DllImport(BthProps, SetLastError = true)]
        internal static extern int BluetoothSetServiceState(System.IntPtr hRadio, ref BluetoothDeviceInfo pbtdi, ref System.Guid pGuidService, int dwServiceFlags);

        [DllImport(BthProps, SetLastError = true)]
        internal static extern bool BluetoothUnregisterAuthentication(System.IntPtr hRegHandle);

        /// <summary>
        /// These private overloads take the parameter block; the internal parameterless wrappers
        /// below pass selectParams to them.
        /// </summary>
        [DllImport(BthProps, SetLastError = true)]
        private static extern bool BluetoothSelectDevices(ref BluetoothSelectDeviceParams pbtsdp);

        [DllImport(BthProps, SetLastError = true)]
        private static extern bool BluetoothSelectDevicesFree(ref BluetoothSelectDeviceParams pbtsdp);

        // the parameters of the last selection dialog, kept until they are freed
        private static BluetoothSelectDeviceParams selectParams;

        // shows the selection dialog with every device the radio knows
        internal static bool BluetoothSelectDevices()
        {
            selectParams = new BluetoothSelectDeviceParams();
            // The size has to match the managed layout for the native side to accept the block.
            selectParams.size = (uint)Marshal.SizeOf(typeof(BluetoothSelectDeviceParams));
            selectParams.showAuthenticated = true;
            selectParams.showRemembered = true;
            selectParams.showUnknown = true;
            return BluetoothSelectDevices(ref selectParams);
        }

        internal static bool BluetoothSelectDevicesFree()
        {
            return BluetoothSelectDevicesFree(ref selectParams);
        }
    }
}
