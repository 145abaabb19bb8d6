/*
 * Turns device response text into WIItem values and keeps the set of connected devices. ParseData
 * splits a response on spaces. ParseWI reads each token's leading numeric id of two, three or four
 * digits. A switch on that id then cuts fixed-position substrings into the item's Value and Unit.
 * DeviceType maps a four-character identification code to a display name from settings. DeviceList
 * is an ArrayList of DeviceItem objects that finds devices by port name and passes Config, Close,
 * Dispose and Abort on to each one, while Commands holds the ids the parser switches on and the
 * command strings.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace mxLaserDevice {
	#region DeviceParse

    public class DeviceParse {
        public DeviceParse() {
        }

        /// <summary>
        /// Parses and returns the WI.
        /// </summary>
        /// <param name="s">String to be parsed.</param>
        /// <returns>The WI or -1 if not successful.</returns>
        public static int ParseWI( string s ) {
            // wi starts at -1, which is returned when the prefix is not numeric or the input is
            // shorter than two characters; t is the TryParse scratch value.
            int wi = -1, t;
            try {
                // A null s throws here and lands in the catch, so it also returns -1.
                if( s.Length < 2 )
                    return wi;

                // The first two characters give the base id, e.g. a token starting "13" gives 13.
                if( Int32.TryParse( s.Substring(0, 2), out t ) )
                    wi = t;

                // Ids 31, 40 and 50 are widened to a longer prefix: a token starting "314" goes
                // from 31 to 314; if the longer prefix is not numeric, the two-digit value stays.
                if( 31 == wi && Int32.TryParse(s.Substring(0, 3), out t) )
                    wi = t;

                // A token starting "4002" goes from 40 to 4002; the same four-digit step on 50
                // turns "5000" into 5000.
                if( 40 == wi && Int32.TryParse(s.Substring(0, 4), out t) )
                    wi = t;

                if( 50 == wi && Int32.TryParse(s.Substring(0, 4), out t) )
                    wi = t;
            }
            catch( Exception e ) {
                // A token of exactly two characters such as "31" makes Substring(0,3) throw; the
                // error is logged and the id already set, 31, is returned.
                if( mxLaserSettings.Logger.IsErrorEnabled ) {
                    mxLaserSettings.Logger.L.Error( "Error parsing wi from string.", e );
                }
            }
            return wi;
        } // ParseWI

        /// <summary>
        /// Maps a device code to its configured display name; a missing key or any other exception
        /// in the lookup falls through to the DEVICE_UNKNOWN resource.
        /// </summary>
        public static string DeviceType(string dt)
        {
            try
            {
                return mxLaserSettings.Settings.Device.Devices[dt].Name.Text;
            }
            catch
            {

            }

            return mxLaserDevice.Properties.Resources.DEVICE_UNKNOWN;
        }

        /// <summary>
        /// Parse the data received after the WI.
        /// </summary>
        /// <param name="s">String to be parsed.</param>
        /// <returns>The array of items from string.</returns>
        public static WIItem[] ParseData( string s ) {
            // Untyped list of WIItem, converted to a typed array at the end.
            ArrayList l = new ArrayList();

            // Splitting on single spaces yields empty tokens for repeated spaces; ParseWI returns
            // -1 for those, so they are skipped.
            string[] ss = s.Split( ' ' );
            foreach( string p in ss ) {
                WIItem wi = new WIItem();
                // The token is trimmed only for reading its id; the substrings below index the
                // untrimmed token p.
                int id = ParseWI(p.Trim());
                if( -1 != id ) {
                    wi = new WIItem( id );

                    object[] o = null;
                    // Unit defaults to "00"; only the distance case replaces it.
                    string unit = "00";

                    // Ids not listed reach the default and are still added, with a null Value and
                    // unit "00". Every listed id needs a token of at least 15 characters;
                    // ParseData has no catch, so a shorter token throws
                    // ArgumentOutOfRangeException to the caller.
                    switch( wi.Id ) {
                        case Commands.cmdSerialNumberId: // 12
                            o = new object[] { p.Substring(7,8) }; // serial number.
                            break;
                        case Commands.cmdIdentificationId: // 13
                            // Value order matches Disto.DistoIdentity: index 0 is the name looked
                            // up from the code at positions 7 to 10, index 1 the raw code, and
                            // index 2 the characters at 11 to 14.
                            o = new object[] { DeviceType(p.Substring(7,4)), p.Substring(7,4), p.Substring(11,4) }; // device identification, numeric identification, software version.
                            break;
                        case Commands.cmdBorderNumberRevisionId: // 14
                            o = new object[] { p.Substring(7,6), p.Substring(13,2)  }; // border identification, border revision.
                            break;
                        case Commands.cmdDateOfProductionId: // 15
                            o = new object[] { p.Substring(7,8) }; // date of productin.
                            break;

						case Commands.cmdDistanceId: // 31
							// Distance tokens carry a two-character unit at positions 4 and 5
							// ahead of the nine-character value at 6 to 14.
							unit = p.Substring(4,2);
							o = new object[] {p.Substring(6,9) }; // distance.
                            break;
                        case Commands.cmdInclinationId: // 22
                        case Commands.cmdTemperatureId: // 40
                        case 51:
                        case 53:
                        case 54:
                        case 314:
                        case 315:
                        case 4001:
                        case 4002:
                        case 4003:
						case Commands.cmdKeyCodeId: // 5000
						case Commands.cmdKeyCode2ndLayerId: // 5001
                            // Values stay strings; nothing here converts them to numbers.
                            o = new object[] { p.Substring(6,9) }; // measured value or key code.
                            break;

						default: //pass to client
							break;
                    } // switch.

                    wi.Value = o;
                    wi.Unit = unit;

                    l.Add( wi );
                } // cmd with WI.
            } // foreach pass to device.

            // An input with no id-bearing tokens yields an empty WIItem array, not null.
            return (WIItem[])l.ToArray( typeof( WIItem ) );
        } // ParseData
    } // DeviceParse.

	#endregion

	#region DeviceList

    /// <summary>
    /// Elements are iterated as DeviceItem, so any other object added through the ArrayList API
    /// throws InvalidCastException in these loops.
    /// </summary>
    public class DeviceList : ArrayList {
        public DeviceList() {}

        /// <summary>
        /// Returns the device with the specified port name.
        /// </summary>
        /// <param name="port">The port name.</param>
        /// <returns>The device wrapper item.</returns>
        public DeviceItem Device( string port ) {
            // Returns the first device whose port name matches exactly (string.Equals is ordinal
            // and case-sensitive), or null when none does.
            foreach( DeviceItem dw in this ) {
                if( dw.Port.PortName.Equals( port ) ) {
                    return dw;
                }
            }
            return null;
        } // Device.

        /// <summary>
        /// Collects each device's port in list order.
        /// </summary>
        public DeviceSerialPort[] getSerialPort() {
            List<DeviceSerialPort> ps = new List<DeviceSerialPort>();
            foreach( DeviceItem dw in this ) {
                ps.Add( dw.Port );
            }
            return ps.ToArray();
        }

        /// <summary>
        /// Gets a list of device names.
        /// </summary>
        /// <returns>A string array of device names.</returns>
        public string[] PortNames {
            get {
                List<string> n = new List<string>();
                foreach( DeviceItem dw in this ) {
                    n.Add( dw.Port.PortName );
                }
                return n.ToArray();
            }
        } // PortNames.

        #region About Event

        /// <summary>
        /// Sets up the eventhandlers to the port.
        /// </summary>
        public void Config() {
            foreach( DeviceItem dw in this ) {
                dw.Config();
            }
        } // Config.

        #endregion

        /// <summary>
        /// Closes all ports.
        /// </summary>
        public void Close() {
            // One try wraps the whole loop, so the first exception is logged and devices after it
            // are not reached in this call; only devices reporting IsOpen are closed.
            try {
                foreach( DeviceItem dw in this ) {
                    if( dw.IsOpen ) {
                        dw.Close();
                    }
                }
            }
            catch( Exception e ) {
                if( mxLaserSettings.Logger.IsErrorEnabled ) {
                    mxLaserSettings.Logger.L.Error( "Error closing one device in device list!", e );
                }
            }
        } // Close.

        /// <summary>
        /// Disposes all devices.
        /// </summary>
        public void Dispose() {
            // As in Close, an exception from one Dispose ends the loop for the remaining devices.
            try {
                foreach( DeviceItem dw in this ) {
                    dw.Dispose();
                }
            }
            catch( Exception e ) {
                if( mxLaserSettings.Logger.IsErrorEnabled ) {
                    mxLaserSettings.Logger.L.Error("Error disposing one device in device list!", e);
                }
            }
        } // Dispose.

        /// <summary>
        /// Detects if all serial ports are open.
        /// </summary>
        /// <returns>True if they are else false.</returns>
        public bool AreOpen {
            get {
                // An empty list reports true; the first port that is not open returns false.
                foreach( DeviceItem dw in this ) {
                    if( !dw.Port.IsOpen ) {
                        return false;
                    }
                }
                return true;
            }
        } // AreOpen.

        /// <summary>
        /// Internally used to stop all threads.
        /// </summary>
        public void Abort() {
            // Same single try as Close: the first failing Abort stops the pass.
            try {
                foreach (DeviceItem dw in this) {
                    dw.Abort();
                }
            }
            catch( Exception e ) {
                if( mxLaserSettings.Logger.IsErrorEnabled ) {
                    mxLaserSettings.Logger.L.Error("Error aborting one device in device list!", e);
                }
            }
        } // Abort.
    } // DeviceList.

	#endregion

	#region Commands

    /// <summary>
    /// The numeric ids match cases in ParseData's switch; ids such as 51, 314 or 4001 are handled
    /// there by literal value only.
    /// </summary>
    public class Commands {
        public const int cmdSerialNumberId = 12;
        public const int cmdIdentificationId = 13;
        public const int cmdBorderNumberRevisionId = 14;
        public const int cmdDateOfProductionId = 15;
        public const int cmdInclinationId = 22;
        public const int cmdDistanceId = 31;
        public const int cmdTemperatureId = 40;

		public const int cmdKeyCodeId = 5000;
		public const int cmdKeyCode2ndLayerId = 5001;

        public Commands() {}
        
        /// <summary>
        /// These strings are static and writable, so any code can change them at runtime;
        /// cmdInclination and cmdIV both hold "iv", and cmdInclinationAndDistance and cmdGI both
        /// hold "gi".
        /// </summary>
        public static string cmdIdentification = "N00N";
        public static string cmdDistance = "g";
        public static string cmdInclination = "iv"; // inclination continuous.
        public static string cmdInclinationAndDistance = "gi";
        public static string cmdTemperature = "t";
        public static string cmdA = "a";
        public static string cmdC = "c";
        public static string cmdB = "b";
        public static string cmdH = "h";
        public static string cmdk = "k";
        public static string cmdO = "o";
        public static string cmdP = "p";
        public static string cmdN01N = "N01N";
        public static string cmdN02N = "N02N";
        public static string cmdN03N = "N03N";
        public static string cmdIV = "iv";
        public static string cmdIT = "it";
        public static string cmdGI = "gi";
        public static string cmdCR = "cr";
        public static string cmdSP = "sp";
        public static string cmdSC = "sc";
        public static string cmdSR = "sr";
        public static string cmdSO = "so";
        public static string cmdSA = "sa";
        public static string cmdSM = "sm";
        public static string cmdGM = "gm";
        public static string cmdSK = "sk";
        public static string cmdCFM = "cfm";
        public static string cmdCFB = "cfb";
    } // Commands.

    public class Disto {
        /// <summary>
        /// Indexes into the value of WI 13 (device identification), as ParseData builds it.
        /// </summary>
        public enum DistoIdentity {
            NAME = 0,
            TYPE = 1
        }
    } // Disto.

	#endregion

}
