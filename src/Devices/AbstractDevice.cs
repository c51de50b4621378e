using System;
using System.IO;
using System.Timers;

using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Tools;
using BRIVABEX.Installer.UI;

namespace BRIVABEX.Installer.Devices
{
    /// <summary>
    /// Base class for all installers, provides convenience methods to install
    /// packages to devices through recovery etc.
    /// </summary>
    public abstract class AbstractDevice
    {
        /// <summary>
        /// Gets or sets the installer.
        /// </summary>
        protected DefaultInstaller Installer { get; private set; }

        /// <summary>
        /// Gets the Adb.
        /// </summary>
        protected Adb Adb
        {
            // Installer is null until Install runs, so these accessors throw
            // NullReferenceException before then.
            get
            {
                return Installer.GetTool<Adb>();
            }
        }

        /// <summary>
        /// Gets the DeviceMonitor.
        /// </summary>
        protected DeviceMonitor Monitor
        {
            get
            {
                return Installer.GetTool<DeviceMonitor>();
            }
        }

        /// <summary>
        /// Gets the Configuration.
        /// </summary>
        protected Configuration Config
        {
            get
            {
                return Installer.Config;
            }
        }

        protected abstract void OnInstall();

        /// <summary>
        /// Installer must be stored before OnInstall, because every helper below goes through it.
        /// </summary>
        public void Install(DefaultInstaller installer)
        {
            Installer = installer;
            OnInstall();
        }

        protected void Emit(InstallerAction action)
        {
            Installer.Emit(action);
        }

        protected PromptResult Prompt(InstallerAction action)
        {
            return Installer.Prompt(action);
        }

        protected void UpdateProgress(int progress, bool isIndeterminate = false)
        {
            Installer.UpdateProgress(progress, isIndeterminate);
        }

        /// <summary>
        /// Resets progress to 0 so each new step starts with an empty bar.
        /// </summary>
        protected void SetProgressStep(ProgressStep step)
        {
            Installer.SetProgressStep(step);
            Installer.UpdateProgress(0);
        }

        protected void Sleep(int timeout)
        {
            Installer.Sleep(timeout);
        }

        protected void Exit()
        {
            Installer.Exit();
        }

        /// <summary>
        /// Installs the system image package on the device.
        /// </summary>
        protected void InstallSystem()
        {
            Emit(InstallerAction.InstallingSystem);

            SideloadPackage(
                Installer.SystemImagePath,
                InstallerAction.InstallingSystemOnDevice,
                ProgressBarSteps.InstallTransferSystem,
                ProgressBarSteps.InstallFlashSystem,
                60);
        }

        /// <summary>
        /// The apps package is optional and is skipped silently when its file is absent.
        /// </summary>
        protected void InstallSystemApps()
        {
            if (File.Exists(Installer.SystemAppsPath))
            {
                Emit(InstallerAction.InstallingSystemApplications);

                SideloadPackage(
                    Installer.SystemAppsPath,
                    InstallerAction.InstallingSystemApplicationsOnDevice,
                    ProgressBarSteps.InstallTransferApps,
                    ProgressBarSteps.InstallFlashApps,
                    30);
            }
        }

        protected void WipeUserData()
        {
            // Fixed waits of 5 s before and 15 s after sending the wipe command; no device state
            // is polled here.
            Sleep(5000);
            Adb.WipeUserData();
            Sleep(15000);
        }

        /// <summary>
        /// Completes the installation process.
        /// </summary>
        protected void CompleteInstall()
        {
            Emit(InstallerAction.InstallComplete);

            Installer.SetProgressStep(ProgressStep.Default);
            // Full bar shown in indeterminate mode while recovery and the wipe are awaited.
            Installer.UpdateProgress(100, true);

            Sleep(5000);

            if (!Monitor.WaitForState(DeviceState.Recovery))
                InstallFailed(InstallerAction.Failed);

            WipeUserData();

            Installer.LogEvent("installer.complete");

            Prompt(InstallerAction.FinishInstall);

            Exit();
        }

        /// <summary>
        /// Installs a package file to a device through ADB sideload.
        /// </summary>
        /// <param name="package"></param>
        protected void SideloadPackage(string package, InstallerAction waitingAction, ProgressStep transferStep,
            ProgressStep flashStep, int flashStepDuration)
        {
            DeviceState state;
            // Either state is accepted. From Recovery the sideload command is written first; a
            // device already in Sideload skips that.
            if (!Monitor.WaitForAnyState(out state, DeviceState.Recovery, DeviceState.Sideload))
                InstallFailed();
            
            if (state == DeviceState.Recovery)
            {
                Adb.BeginSideload();
                Monitor.WaitForState(DeviceState.Sideload);
            }

            SetProgressStep(transferStep);
            Adb.Sideload(package);
            UpdateProgress(100);
            Emit(waitingAction);

            // The duration is in seconds. For example, 60 gives a 600 ms tick, reaching 100 after
            // 60 s.
            SetProgressStep(flashStep);

            // Synthesize some progress, right now ADB gives very vague output during update_binary.
            var timer = CreateUpdateTimer(flashStepDuration*1000);

            // Wait for reboot at end of update installation process
            if (!Monitor.WaitForState(DeviceState.Recovery))
                InstallFailed();

            // Wait for update_binary to finish if it has not finished already.
            Sleep(1500);
            // Polls every 5 s for as long as update_binary appears in the process list.
            while (Adb.Shell("ps").Contains("update_binary"))
                Sleep(5000);

            // Fill progress bar.
            lock (timer) timer.Stop();
            // Fills the bar whatever count the timer reached.
            UpdateProgress(100, false);
        }

        private Timer CreateUpdateTimer(int duration)
        {
            // The tick interval is one hundredth of the duration in ms: 30000 gives 300 ms.
            // System.Timers.Timer raises Elapsed on thread-pool threads, so UpdateProgress runs
            // off the caller's thread.
            float interval = duration/100.0f;
            int count = 0;
            var timer = new Timer(interval);
            timer.Elapsed += (s, e) =>
                {
                    // Ticks run one at a time, and one raised after Stop leaves the bar as it is.
                    lock (timer)
                    {
                        if (!timer.Enabled)
                            return;
                        count++;
                        UpdateProgress(count);
                        // Stops itself at 100, so the bar never passes 100 when flashing runs longer
                        // than expected.
                        if (count == 100)
                            timer.Stop();
                    }
                };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Logs the event, shows the prompt for the given action, then exits.
        /// </summary>
        protected void InstallFailed(InstallerAction action = InstallerAction.Failed)
        {
            Installer.LogEvent("installer.failed");
            Prompt(action);
            Exit();
        }
    }
}
