/*
 * Holds fixed web service addresses and a table of system-app archive downloads keyed by version
 * prefix. DefaultInstaller.GetSystemAppsVersion matches those keys as prefixes of the build
 * filename's second dash-separated field, trying longer keys first, and DownloadFiles stops the
 * install when no key matches.
 */
using System.Collections.Generic;

namespace BRIVABEX.Installer
{
	public static class BundleGlobals
	{
		/// <summary>
		/// Format string: {0} and {1} must be filled with the model and type before the request is
		/// made.
		/// </summary>
		public const string BuildManifestUrl = "http://builds.example/api/v1/build/list?model={0}&type={1}";
		public const string RecoveryManifestUrl = "http://gh-pages.clockworkmod.com/ROMManagerManifest/devices.js";
		public const string HtcServiceUrl = "http://unlock-service.example/api/v1/htc/";
		public const string HtcServiceUnlockUrl = "http://unlock-service.example/api/v1/htc/unlock";
		public const string HtcServiceStatusUrl = "http://unlock-service.example/api/v1/htc/status";

		/// <summary>
		/// Keys are matched by prefix rather than by equality, so a version field of "10.1.4"
		/// selects "10.1" ahead of the shorter "10".
		/// </summary>
		public static readonly IDictionary<string, string> SystemApps = new Dictionary<string, string>
		{
			{ "9", "http://download2.clockworkmod.com/gapps/gapps-ics-20120429-signed.zip" },
			{ "10", "http://download2.clockworkmod.com/gapps/gapps-jb-20121011-signed.zip" },
			{ "10.1", "http://download2.clockworkmod.com/gapps/gapps-jb42-20131017-signed.zip" },
			{ "10.2", "http://download2.clockworkmod.com/gapps/gapps-jb-20130813-signed.zip" },
			{ "11", "http://download.clockworkmod.com/gapps/gapps-kk-20131208-signed.zip" }
		};
	}
}
