/*
 * Installs through download mode with the Heimdall tool instead of fastboot. OnInstall first
 * brings the device into download mode through adb. It then flashes the recovery and cache images
 * in one Heimdall call, and on Windows it installs USB drivers through Zadic before each try.
 * Every failed wait or flash prompts the user and the step repeats with no attempt limit, and
 * after that the shared system-install steps run. Download mode can only be seen because Heimdall
 * detection is switched on in the shared DeviceMonitor, and it stays on afterwards.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Tools;
using System.Collections.Generic;
using System.IO;

namespace BRIVABEX.Installer.Devices
{
    public class HeimdallDevice : AbstractDevice
    {
        /// <summary>
        /// The order, expressed as an integer array, in which Zadic drivers
        /// should be installed when flashing via Heimdall
        /// </summary>
        private static readonly int[] ZADIC_DRIVER_ORDER = new int[] { 1, 2, 0 };

        /// <summary>
        /// Retrieves the name of the recovery partition to be flashed
        /// via Heimdall
        /// </summary>
        protected virtual string RecoveryPartitionName
        {
            // Subclasses can override this when the recovery partition has another name, since it
            // becomes the --RECOVERY flag of heimdall flash.
            get { return "RECOVERY"; }
        }

        private Heimdall Heimdall
        {
            get { return this.Installer.GetTool<Heimdall>(); }
        }

        private Zadic Zadic
        {
            get { return this.Installer.GetTool<Zadic>(); }
        }

        protected override void OnInstall()
        {
            this.SetProgressStep(ProgressBarSteps.InstallRecovery);

            this.EnterDownloadMode();
            
            bool flashSucceeded = false;
            // Loops until a flash succeeds, and each failure prompts through HeimdallFailed before
            // the next try.
            while (!flashSucceeded)
            {
                if (Config.PlatformType == PlatformType.Windows)
                {
                    flashSucceeded = this.FlashRecoveryWin32();
                }
                else
                {
                    flashSucceeded = this.FlashRecoveryMac();
                }

                if (!flashSucceeded)
                {
                    this.HeimdallFailed();
                    this.Emit(InstallerAction.InstallingRecovery);
                }
            }

            // Recovery and cache were already flashed together, so unlike the fastboot path there
            // is no separate cache step or boot-recovery step.
            this.InstallSystem();

            this.InstallSystemApps();

            this.CompleteInstall();
        }

        private void EnterDownloadMode()
        {
            // Leaves the loop only once WaitForState sees Download, and a failed wait prompts the
            // user and starts over.
            while (true)
            {
                this.Emit(InstallerAction.InstallingRecovery);

                // The current state comes from adb, fastboot and Heimdall, so a device already in
                // download mode, as on a retry, is not sent an adb reboot.
                this.Monitor.UseHeimdall = true;
                DeviceState state = this.Monitor.GetDeviceState();

                if (state != DeviceState.Download)
                {
                    this.Adb.RebootDownload();
                }

                if (!this.Monitor.WaitForState(DeviceState.Download))
                {
                    this.HeimdallFailed();
                }
                else
                {
                    break;
                }
            }
        }

        bool FlashRecoveryMac()
        {
            // Flashes the recovery image and the bundled cache image in a single heimdall flash
            // call, which succeeds only if the output reports a successful upload.
            return this.Heimdall.Flash(new Dictionary<string, string> {
                { RecoveryPartitionName, this.Installer.RecoveryImagePath },
                { "CACHE", Path.Combine(Config.ResourcesPath, "recovery_cache.img") }
            });
        }

        private bool FlashRecoveryWin32()
        {
            // The library holds only the devices Zadic lists that pass the vendor and name filters
            // in Zadic.CreateUSBDeviceLibrary, so when it is empty no driver is tried and the
            // method returns false.
            Dictionary<string, Zadic.USBDevice> deviceLibrary = this.Zadic.CreateUSBDeviceLibrary();

            foreach (Zadic.USBDevice device in deviceLibrary.Values)
            {
                // Tries driver types 1, 2 and then 0 for each device, flashing after each install
                // and returning on the first success, so two listed devices mean up to six
                // install-and-flash rounds.
                foreach (int driverType in ZADIC_DRIVER_ORDER)
                {
                    this.Zadic.InstallDriver(driverType.ToString(), device);

                    // A failed wait prompts the user but does not skip the flash attempt that
                    // follows.
                    if (!this.Monitor.WaitForState(DeviceState.Download))
                    {
                        this.HeimdallFailed();
                        this.Emit(InstallerAction.InstallingRecovery);
                    }

                    if (this.Heimdall.Flash(new Dictionary<string, string> {
                        { RecoveryPartitionName, this.Installer.RecoveryImagePath },
                        { "CACHE", Path.Combine(Config.ResourcesPath, "recovery_cache.img") }
                    })) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Logs the failure event and then prompts, and callers emit InstallingRecovery again
        /// afterwards.
        /// </summary>
        private void HeimdallFailed()
        {
            this.Installer.LogEvent("installer.heimdallFlashFailed");
            this.Prompt(InstallerAction.HeimdallFlashFailed);
        }
    }
}
