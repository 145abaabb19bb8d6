/*
 * Opens a configuration file next to the running program once and hands out its sections as the
 * typed classes. The file is opened on first use under a lock, and the same Configuration object
 * serves every later call. SystemSettings reports the serial ports present and the current time
 * and date. Logger shares one log4net logger and its level checks.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Ports;

using log4net;

namespace mxLaserSettings
{
    /// <summary>
    /// The settings of the laser device library, read from the file Default.config
    /// beside the running program (TULASER/Default.config).
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The name is joined to the AppDomain base directory, not to the current working
        /// directory.
        /// </summary>
        private const string FileName = "Default.config";

        /// <summary>
        /// This stays null until the first read of Configuration.
        /// </summary>
        private static Configuration _configuration;
        private static readonly object _configurationLock = new object();

        private static Configuration Configuration
        {
            get
            {
                // The lock keeps two threads on first access from opening the file twice.
                lock (_configurationLock)
                {
                    if (_configuration == null)
                    {
                        ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                        map.ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                        // ConfigurationUserLevel.None reads only the mapped file, with no per-user
                        // configuration.
                        _configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                    }
                    return _configuration;
                }
            }
        }

        public static BaseSection Base
        {
            // GetSection gives null for a section the file does not declare, and the cast passes
            // that null on.
            get { return (BaseSection)Configuration.GetSection("base"); }
        }

        public static DeviceSection Device
        {
            get { return (DeviceSection)Configuration.GetSection("device"); }
        }

        public static KeyboardLayoutSection KeyboardLayout
        {
            get { return (KeyboardLayoutSection)Configuration.GetSection("keyboardLayout"); }
        }

        public static SendKeySection SendKey
        {
            get { return (SendKeySection)Configuration.GetSection("sendKey"); }
        }

        public static SystemSettings SystemSettings
        {
            // A new instance is made on each call; it holds no state.
            get { return new SystemSettings(); }
        }
    }

    /// <summary>
    /// What this machine and the clock tell.
    /// </summary>
    public class SystemSettings
    {
        public string[] PortNames
        {
            // The system is asked again on each read, so ports plugged in later show up.
            get { return SerialPort.GetPortNames(); }
        }

        public static string Time
        {
            // Uses local time, formatted by the current culture.
            get { return DateTime.Now.ToLongTimeString(); }
        }

        public static string Date
        {
            get { return DateTime.Now.ToShortDateString(); }
        }
    }

    public static class Logger
    {
        /// <summary>
        /// One logger, named after this type, shared by all callers.
        /// </summary>
        public static readonly ILog L = LogManager.GetLogger(typeof(Logger));

        /// <summary>
        /// Lets callers skip building a message when debug output is off.
        /// </summary>
        public static bool IsDebugEnabled
        {
            get { return L.IsDebugEnabled; }
        }

        public static bool IsInfoEnabled
        {
            get { return L.IsInfoEnabled; }
        }

        public static bool IsErrorEnabled
        {
            get { return L.IsErrorEnabled; }
        }
    }
}
