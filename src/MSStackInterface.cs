/*
 * Finds and pairs a laser through the Windows Bluetooth stack and enables its serial-port service,
 * keeping all progress in static fields. The calls depend on their order:
 * dllMicrosoftStackAvailable stores the radio handle that AuthenticateLaser uses, dllSearchLaser
 * stores the matching device in bdi and sets LaserFound, and dllConnectCOMPort acts on that stored
 * device only when LaserFound is true. Because the state is static, every caller shares one search
 * result.
 */
using System;
using System.Runtime.InteropServices;

namespace mxLaserDevice
{
    public static class MSStackInterface
    {
        #region Constants

        private const int ERROR_SUCCESS = 0;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int BLUETOOTH_SERVICE_DISABLE = 0;
        private const int BLUETOOTH_SERVICE_ENABLE = 1;
        #endregion

        #region Bluetooth Helper Stuff

        /// <summary>
        /// Returns true when a first radio is reported; the find handle is closed at once, but the
        /// radio handle stays in radio for later authentication.
        /// </summary>
        public static bool dllMicrosoftStackAvailable()
        {
            NativeMethods.BluetoothFindRadioParams p;
            p = new NativeMethods.BluetoothFindRadioParams();
            p.size = (uint)Marshal.SizeOf(typeof(NativeMethods.BluetoothFindRadioParams));

            IntPtr i = NativeMethods.BluetoothFindFirstRadio(ref p, ref radio);
            NativeMethods.BluetoothFindRadioClose(i);
            if (radio != IntPtr.Zero)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs an inquiry that also returns remembered, authenticated and connected devices, and
        /// stops at the first device AuthenticateLaser accepts. On a match the loop breaks before
        /// the reset, so bdi keeps that device for dllConnectCOMPort.
        /// </summary>
        public static bool dllSearchLaser(byte TimeoutMultiplier)
        {
            LaserFound = false;

            #region Set up search parameter struct
            bdsp.size = (UInt32)Marshal.SizeOf(typeof(NativeMethods.BluetoothDeviceSearchParams));
            bdsp.returnAuthenticated = true;
            bdsp.returnRemembered = true;
            bdsp.returnUnknown = true;
            bdsp.returnConnected = true;
            bdsp.issueInquiry = true;
            bdsp.timeoutMultiplier = TimeoutMultiplier;
            bdsp.hRadio = System.IntPtr.Zero;

            bdi.size = (UInt32)Marshal.SizeOf(typeof(NativeMethods.BluetoothDeviceInfo));
            #endregion

            // Search Bluetooth FIRST device
            IntPtr searchHandle = NativeMethods.BluetoothFindFirstDevice(ref bdsp, ref bdi);

            if (searchHandle != IntPtr.Zero)
            {
                do
                {
                    // Names of four characters or fewer are skipped; they cannot carry the
                    // five-character "DISTO" prefix in any case.
                    if (bdi.name.Length > 4)
                    {
                        LaserFound = AuthenticateLaser(bdi);
                        if (LaserFound)
                            break;
                    }

                    #region Reset & loop...
                    // Each BluetoothFindNextDevice call gets a fresh struct with its size set.
                    bdi = new NativeMethods.BluetoothDeviceInfo();
                    bdi.size = (UInt32)Marshal.SizeOf(typeof(NativeMethods.BluetoothDeviceInfo));
                    #endregion
                } while (NativeMethods.BluetoothFindNextDevice(searchHandle, ref bdi));

                NativeMethods.BluetoothFindDeviceClose(searchHandle);
            }

            return LaserFound;
        }

        /// <summary>
        /// Accepts only names starting with "DISTO". A device that is already authenticated is
        /// accepted without a call; otherwise pairing is requested on the stored radio, and both
        /// ERROR_SUCCESS and ERROR_NO_MORE_ITEMS count as success.
        /// </summary>
        private static bool AuthenticateLaser(NativeMethods.BluetoothDeviceInfo bdi)
        {

            if (bdi.name.StartsWith("DISTO"))
            {
                int Error = ERROR_SUCCESS;

                if (!bdi.authenticated)
                {
                    NativeMethods.BLUETOOTH_OOB_DATA_INFO bdoi;
                    bdoi = new NativeMethods.BLUETOOTH_OOB_DATA_INFO();
                    bdoi.ShutupCompiler();

                    Error = NativeMethods.BluetoothAuthenticateDeviceEx(System.IntPtr.Zero, radio, ref bdi, bdoi, AUTHENTICATION_REQUIREMENTS.MITMProtectionNotDefined);
                }

                if (Error == ERROR_SUCCESS || Error == ERROR_NO_MORE_ITEMS)
                    return true;
            }
            return false;

        }

        #endregion

        /// <summary>
        /// Shows the system device-selection dialog and then frees its parameters; the selection is
        /// not used, and the method always returns true.
        /// </summary>
        public static bool dllShowBluetoothDialog()
        {
            NativeMethods.BluetoothSelectDevices();
            NativeMethods.BluetoothSelectDevicesFree();
            return true;
        }

        /// <summary>
        /// Enables the serial-port service class on the laser from the last search, with
        /// IntPtr.Zero as the radio. Returns false when no laser was found or when the call returns
        /// an error.
        /// </summary>
        public static bool dllConnectCOMPort()
        {
            if (LaserFound)
            {
                Guid SerialPortServiceClass_UUID = MSBluetoothStack.SerialPortServiceClass_UUID;
                int Error = NativeMethods.BluetoothSetServiceState(IntPtr.Zero, ref bdi,
                    ref SerialPortServiceClass_UUID, BLUETOOTH_SERVICE_ENABLE);
                if (Error == ERROR_SUCCESS)
                    return true;
            }
            return false;
        }

        #region DLL Variables
        private static bool LaserFound = false;
        private static NativeMethods.BluetoothDeviceSearchParams bdsp = new NativeMethods.BluetoothDeviceSearchParams();
        private static NativeMethods.BluetoothDeviceInfo bdi = new NativeMethods.BluetoothDeviceInfo();
        private static IntPtr radio = IntPtr.Zero;
        #endregion
    }

}
