/*
 * Subscribes to the event bus and turns installer messages into console text. Each action prints
 * its title and text from a lookup table, then any values. Prompts read a line from standard input
 * and write the answer back onto the message. Progress reports are mapped onto the whole bar
 * through the current step. With InProcessEventBus, handlers run on the publishing thread in
 * subscription order, so the installer waits while Ask reads input, and Show runs before Ask. The
 * step field is shared with ShowProgress, so a step message must come before the progress it
 * scales.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.EventBus;
using BRIVABEX.Installer.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVABEX.Installer.UI
{
    /// <summary>
    /// Shows the installer's messages on the console and reads the answers to its prompts.
    /// </summary>
    public class ConsoleFrontEnd
    {
        /// <summary>
        /// Maps each action to its screen. Index 0 is the title, and the remaining entries are
        /// joined with spaces into one line.
        /// </summary>
        private readonly IDictionary<InstallerAction, string[]> screens;
        /// <summary>
        /// Default spans the whole bar, so progress before any step message maps one-to-one.
        /// </summary>
        private ProgressStep step = ProgressStep.Default;
        /// <summary>
        /// Starts at -100 so the first determinate report, even 0%, is at least ten away and gets
        /// printed.
        /// </summary>
        private int shownProgress = -100;
        /// <summary>
        /// Set during a run of indeterminate reports, so that "working..." prints once per run and
        /// not once per message.
        /// </summary>
        private bool indeterminate;

        public ConsoleFrontEnd(IEventBus eventBus)
        {
            // Title first, then the text shown under it.
            screens = new Dictionary<InstallerAction, string[]>
            {
                { InstallerAction.DetectDevice, new[] { Resources.DetectDevice, Resources.DetectDeviceTextblock } },
                { InstallerAction.DetectDeviceOffline, new[] { Resources.AllowUSBDebugging, Resources.AllowUSBDebuggingTextblock, Resources.AllowUSBDebuggingInstruction } },
                { InstallerAction.DetectDeviceTakingTooLong, new[] { Resources.DetectDeviceTooLong, Resources.DetectDeviceTooLongTextblock1, Resources.DetectDeviceTooLongTextblock2, Resources.DetectDeviceTooLongTextblock3 } },
                { InstallerAction.DownloadFailed, new[] { Resources.DownloadFailed, Resources.DownloadFailedTextblock } },
                { InstallerAction.Failed, new[] { Resources.FlashFailed, Resources.FlashFailedTextblock } },
                { InstallerAction.HeimdallFlashFailed, new[] { Resources.FlashFailed, Resources.FlashFailedTextblock, Resources.DisableAntivirus } },
                { InstallerAction.BeginInstall, new[] { Resources.BeginInstall, Resources.BeginInstallTextblock } },
                { InstallerAction.InstallComplete, new[] { Resources.InstallComplete, Resources.InstallCompleteTextblock } },
                { InstallerAction.InspectingDevice, new[] { Resources.StatusDetectingDevice, Resources.StatusDetectingDeviceDescription } },
                { InstallerAction.DownloadingRecovery, new[] { Resources.StatusDownloading, Resources.StatusDownloadingDescriptionRecovery } },
                { InstallerAction.DownloadingSystem, new[] { Resources.StatusDownloading, Resources.StatusDownloadingDescriptionOS } },
                { InstallerAction.DownloadingSystemApplications, new[] { Resources.StatusDownloading, Resources.StatusDownloadingDescriptionSystemApps } },
                { InstallerAction.InstallingRecovery, new[] { Resources.StatusInstalling, Resources.StatusInstallingDescriptionRecovery } },
                { InstallerAction.InstallingSystem, new[] { Resources.StatusInstalling, Resources.StatusInstallingDescriptionOS } },
                { InstallerAction.InstallingSystemOnDevice, new[] { Resources.StatusInstalling, Resources.StatusInstallingDescriptionOSWaiting } },
                { InstallerAction.InstallingSystemApplications, new[] { Resources.StatusInstalling, Resources.StatusInstallingDescriptionSystem } },
                { InstallerAction.InstallingSystemApplicationsOnDevice, new[] { Resources.StatusInstalling, Resources.StatusInstallingDescriptionSystemWaiting } },
                { InstallerAction.HTCUnlock, new[] { Resources.StatusHTCUnlock, Resources.StatusHTCUnlockDescription } },
                { InstallerAction.FinishInstall, new[] { Resources.StatusFinished, Resources.StatusFinishedDescription } }
            };

            // A prompt is an InstallerActionMessage too: it is shown first, then asked.
            eventBus.Subscribe<InstallerActionMessage>(Show);
            eventBus.Subscribe<InstallerActionWithPromptMessage>(Ask);
            // Replaces the step without resetting shownProgress, so the first report of a new step
            // that lands near the last printed percentage prints nothing.
            eventBus.Subscribe<SetProgressStepMessage>(message => step = message.Step);
            eventBus.Subscribe<ProgressChangedMessage>(ShowProgress);
        }

        private void Show(InstallerActionMessage message)
        {
            string[] screen;
            // An action missing from the table prints its enum name, such as DeviceUnsupported,
            // which the tests search the output for.
            if (screens.TryGetValue(message.Action, out screen))
                Console.WriteLine("{0}: {1}", screen[0], string.Join(" ", screen.Skip(1)));
            else
                Console.WriteLine(message.Action);

            // Values may be null; an empty dictionary is used then, so the loop prints nothing.
            foreach (var value in message.Values ?? new Dictionary<string, string>())
                Console.WriteLine("  {0}: {1}", value.Key, value.Value);
        }

        /// <summary>
        /// Only the install word starts the install; every other prompt waits for Enter.
        /// </summary>
        private void Ask(InstallerActionWithPromptMessage message)
        {
            if (message.Action == InstallerAction.BeginInstall)
            {
                Console.WriteLine("Type {0} to begin, anything else to stop:", Resources.ActionInstall);
                var answer = Console.ReadLine();
                // Surrounding spaces and letter case are ignored. At end of input ReadLine returns
                // null, which compares unequal, so the answer is Cancel.
                message.Result = string.Equals(answer?.Trim(), Resources.ActionInstall, StringComparison.OrdinalIgnoreCase)
                    ? PromptResult.Start
                    : PromptResult.Cancel;
            }
            else
            {
                // Result is not set on this path, so such prompts keep PromptResult's default,
                // Cancel. The line that is read is discarded.
                Console.WriteLine("Press Enter to {0}.", Resources.ActionContinue.ToLower());
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Prints the whole bar's percent each time it moves by ten or more.
        /// </summary>
        private void ShowProgress(ProgressChangedMessage message)
        {
            if (message.IsIndeterminate)
            {
                // Only the first of a run of indeterminate reports prints.
                if (!indeterminate)
                    Console.WriteLine("Progress: working...");
                indeterminate = true;
                return;
            }

            // Clearing the flag lets the next indeterminate report print again. shownProgress is
            // kept, so after that run the bar prints only when it has moved ten or more from the
            // last shown value.
            indeterminate = false;
            // Example: a step with Start 40 and Length 50 at progress 60 gives 40 + 60 * 50 / 100
            // = 70, using integer division.
            var progress = step.ToOverall(message.Progress);
            // A change of ten or more in either direction prints. From 70, a report of 75 prints
            // nothing, while 80 prints and becomes the new mark.
            if (Math.Abs(progress - shownProgress) >= 10)
            {
                shownProgress = progress;
                Console.WriteLine("Progress: {0}%", progress);
            }
        }
    }
}
