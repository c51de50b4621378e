/*
 * Treats a device as locked unless fastboot's getvar output reports lock_state as exactly
 * "unlocked", so a missing property counts as locked.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Tools;

namespace BRIVABEX.Installer.Devices
{
    public class FloDevice : FastbootDevice
    {
        protected override bool IsDeviceLocked()
        {
            string locked = this.Fastboot.GetProperty("fastboot.lock_state", null);
            return (locked != "unlocked");
        }
    }
}
