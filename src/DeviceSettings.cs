/*
 * Declares a settings class with an empty constructor and two empty private handlers shaped for
 * setting-changing and settings-saving events.
 */
using System.Configuration;
using System.ComponentModel;

namespace mxLaserDevice
{
    internal sealed class DeviceSettings
    {
        public DeviceSettings()
        {

        }

        // saving
        private void SettingChangingEventHandler(object sender, SettingChangingEventArgs e)
        {
        }
        private void SettingsSavingEventHandler(object sender, CancelEventArgs e)
        {
        }
    }
}
