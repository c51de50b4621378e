using BRIVABEX.Installer.Engine;

namespace BRIVABEX.Installer.Devices
{
    /// <summary>
    /// The cache partition is yaffs2, so the ext4 recovery_cache.img can't go on it: cache is
    /// erased instead, and recovery is told to wipe it when sideload starts.
    /// </summary>
    public class Yaffs2Device : FastbootDevice
    {
        protected override void PrepareCache()
        {
            this.Fastboot.Erase("cache");
        }

        protected override void PrepareInstall()
        {
            if (!this.Monitor.WaitForState(DeviceState.Recovery))
            {
                this.InstallFailed(InstallerAction.Failed);
            }

            this.Adb.BeginSideloadWipeCache();
        }
    }
}
