/*
 * Declares the supported platform types and the fixed progress-bar segments that the installer
 * publishes before each download or install stage.
 */
using BRIVABEX.Installer.UI;

namespace BRIVABEX.Installer
{
	/// <summary>
	/// Windows selects the .exe tool set and the Zadic reboot step. Any other value gets the
	/// three-tool set.
	/// </summary>
	public enum PlatformType
	{
		Windows,
		Osx
	}

	/// <summary>
	/// Within each group, a step's first argument equals the sum of the previous step's two
	/// arguments, and the last step's pair adds up to 100. For example, 0+10, then 10+60=70, then
	/// 70+30=100.
	/// </summary>
	public static class ProgressBarSteps
	{
		// download
		public static readonly ProgressStep DownloadRecovery = new ProgressStep(0, 10);
		public static readonly ProgressStep DownloadSystem = new ProgressStep(10, 60);
		public static readonly ProgressStep DownloadApps = new ProgressStep(70, 30);

		// installation
		public static readonly ProgressStep InstallRecovery = new ProgressStep(0, 10);
		public static readonly ProgressStep InstallTransferSystem = new ProgressStep(10, 30);
		public static readonly ProgressStep InstallFlashSystem = new ProgressStep(40, 30);
		public static readonly ProgressStep InstallTransferApps = new ProgressStep(70, 15);
		public static readonly ProgressStep InstallFlashApps = new ProgressStep(85, 15);
	}
}
