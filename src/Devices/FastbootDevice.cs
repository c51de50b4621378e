using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using BRIVABEX.Installer.Tools;
using System.IO;

namespace BRIVABEX.Installer.Devices
{
    /// <summary>
    /// Flashes recovery over fastboot (unlocking first when needed), flashes cache, boots recovery,
    /// then runs the shared install steps.
    /// </summary>
    public class FastbootDevice : AbstractDevice
    {
        protected Fastboot Fastboot
        {
            get
            {
                return this.Installer.GetTool<Fastboot>();
            }
        }

        protected override void OnInstall()
        {
            this.SetProgressStep(ProgressBarSteps.InstallRecovery);

            this.Emit(InstallerAction.InstallingRecovery);

            // As the process of detecting the device state involves running a system command, sleeping, and trying
            // again until we've got a reliable result, it's likely that the state may have changed by the time we've
            // got the current device state. So although this loop looks like it might run forever, it's fairly
            // important to simply keep issuing the commands until we're absolutely sure of the state.
            while (true)
            {
                this.GotoFastboot();

                // GotoFastboot runs on every pass so the device is back in fastboot after an
                // Unlock; there is no retry limit.
                if (this.InstallRecovery())
                {
                    this.UpdateProgress(50, false);
                    break;
                }
                else
                {
                    // In the event that our flash has failed, we will retry it after attempting to unlock
                    // the device.

                    this.Unlock();
                }
            }

            // The result of the cache flash is not checked.
            this.PrepareCache();
            
            // Boots the recovery image straight from the PC instead of rebooting into the flashed
            // partition.
            this.BootRecovery();

            this.PrepareInstall();

            this.InstallSystem();

            this.InstallSystemApps();

            this.CompleteInstall();
        }

        protected virtual void Unlock()
        {
            this.Emit(InstallerAction.OemUnlock);
            this.Fastboot.Oem("unlock");
        }

        protected virtual bool InstallRecovery()
        {
            // A locked device reports failure without flashing, which makes OnInstall unlock and
            // retry.
            if (this.IsDeviceLocked())
                return false;

            return this.Fastboot.Flash("recovery", this.Installer.RecoveryImagePath);
        }

        protected virtual void PrepareCache()
        {
            this.Fastboot.Flash("cache", Path.Combine(this.Installer.Config.ResourcesPath, "recovery_cache.img"));
        }

        protected virtual void BootRecovery()
        {
            this.Fastboot.Boot(this.Installer.RecoveryImagePath);
        }

        protected virtual void PrepareInstall()
        {
        }
        
        protected virtual void GotoFastboot()
        {
            // Blocks until the device shows some known state.
            DeviceState state = this.Monitor.GetDeviceState();

            if (state == DeviceState.Unauthorized)
            {
                // If the device is locked to another PC, we most likely cannot do 
                // anything. It's occasionally helpful to restart adb, as otherwise
                // adb simply kinda messes up if the lock changes during an install.

                this.Emit(InstallerAction.DetectDeviceOffline);

                // Restarts adb, then polls up to ten times about two seconds apart; repeats until
                // the device is no longer unauthorized, with no limit.
                while (state == DeviceState.Unauthorized)
                {
                    Adb.RestartServer();

                    for (int attempts = 0; attempts < 10; attempts++)
                    {
                        // This loop is to mitigate the fact that it can take upwards of twenty seconds for adb to get into
                        // a happy state again. We sort of assume that adb is going to eventually come to life of its own
                        // accord - we're just trying to give it a little kick along to the finish line.

                        state = this.Monitor.GetDeviceState();

                        if (state != DeviceState.Unauthorized)
                        {
                            break;
                        }

                        this.Sleep(2000);
                    }
                }
            }

            // Any other state, including Recovery or Device, is sent to the bootloader through
            // adb.
            if (state != DeviceState.Fastboot)
            {
                Adb.RebootBootloader();

                if (!this.Monitor.WaitForState(DeviceState.Fastboot))
                {
                    this.InstallFailed(InstallerAction.Failed);
                }
            }
            
            this.Emit(InstallerAction.InstallingRecovery);
        }

        protected virtual bool IsDeviceLocked()
        {
            // Anything but exactly "yes", including a missing variable, counts as locked.
            string locked = this.Fastboot.GetProperty("fastboot.unlocked", null);
            return (locked != "yes");
        }
    }
}
