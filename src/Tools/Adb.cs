/*
 * Wraps the adb command-line tool. Each method builds an argument list and runs it through the
 * inherited Execute, and where the output matters it reads the result from a parser that collected
 * it. Device commands name the current device with -s and Installer.Serial, so a serial must be
 * set before they are called. Recovery is driven by shell scripts that write option lines into the
 * recovery command file and then end the recovery process. AbstractDevice.SideloadPackage pairs
 * BeginSideload with waiting for the sideload state.
 */
using System;
using System.Collections.Generic;
using System.IO;

using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using BRIVABEX.Installer.Logging;

namespace BRIVABEX.Installer.Tools
{
    /// <summary>
    /// ADB Tool Interface.
    /// </summary>
    public sealed class Adb : ToolBase
    {
        // take care with special characters in these scripts.
        private const string SIDELOAD_SCRIPT = "mkdir -p /cache/recovery; echo --headless > /cache/recovery/command; echo --sideload >> /cache/recovery/command; killall recovery";
        /// <summary>
        /// Same as the sideload script, with a cache-wipe option written between the headless and
        /// sideload lines. The first echo uses &gt; to start a fresh file, and the later ones
        /// append with &gt;&gt;.
        /// </summary>
        private const string SIDELOAD_WIPE_CACHE_SCRIPT =
            "mkdir -p /cache/recovery; echo --headless > /cache/recovery/command; echo --wipe_cache >> /cache/recovery/command; echo --sideload >> /cache/recovery/command; killall recovery";
        /// <summary>
        /// Unlike the two sideload scripts, this one writes no headless line.
        /// </summary>
        private const string WIPE_USER_DATA_SCRIPT = "mkdir -p /cache/recovery; echo --wipe_data > /cache/recovery/command; killall recovery";

        public void RestartServer()
        {
            // On Osx the running server is not killed first; it is only started.
            if (Config.PlatformType != PlatformType.Osx)
            {
                Execute(Tool.Adb, "kill-server");
            }

            Execute(Tool.Adb, new[] { "start-server" }, 10000); //10 seconds
        }

        /// <summary>
        /// The caller supplies the parser, and its Result is read after adb devices has run.
        /// </summary>
        public IDictionary<string, DeviceState> Devices(DevicesResultParser parser)
        {
            Execute(Tool.Adb, parser, new[] { "devices" });
            return parser.Result;
        }

        public IDictionary<string, string> GetProperties()
        {
            var parser = new AdbGetPropResultParser();
            Execute(Tool.Adb, parser, new[] { "-s", Installer.Serial, "shell", "getprop" });
            return parser.Result;
        }

        public IList<string> GetPackages()
        {
            var parser = new AdbPackagesResultParser();
            Execute(Tool.Adb, parser, new[] { "-s", Installer.Serial, "shell", "pm", "list", "packages" });
            return parser.Result;
        }

        public void ShowAndroidReturnToWindowsActivity()
        {
            Shell("am start -n org.tormetix.oneclick/org.tormetix.oneclick.ReturnToWindowsActivity");
        }

        public void Reboot()
        {
            Execute(Tool.Adb, "-s", Installer.Serial, "reboot");
        }

        public void RebootBootloader()
        {
            Execute(Tool.Adb, "-s", Installer.Serial, "reboot-bootloader");
        }

        public void RebootRecovery()
        {
            Execute(Tool.Adb, "-s", Installer.Serial, "reboot", "recovery");
        }

        public void RebootDownload()
        {
            Execute(Tool.Adb, "-s", Installer.Serial, "reboot", "download");
        }

        public void BeginSideload()
        {
            Shell(SIDELOAD_SCRIPT);
        }

        public void BeginSideloadWipeCache()
        {
            Shell(SIDELOAD_WIPE_CACHE_SCRIPT);
        }

        public void AbortSideload()
        {
            Execute(Tool.Adb, "-s", Installer.Serial, "sideload",
                Path.Combine(Config.ResourcesPath, "abort_sideload.img"));
        }

        /// <summary>
        /// Returns whether adb exited with code 0. The parser receives the Installer while the
        /// transfer runs. AbstractDevice.SideloadPackage ignores this result.
        /// </summary>
        public bool Sideload(string fileName)
        {
            int exitCode = Execute(
                Tool.Adb, new AdbSideloadResultParser(Installer),
                new[] { "-s", Installer.Serial, "sideload", fileName });

            return exitCode == 0;
        }

        public void WipeUserData()
        {
            Shell(WIPE_USER_DATA_SCRIPT);
        }

        /// <summary>
        /// Returns the whole shell output as one string. SideloadPackage searches the ps output
        /// from this method for update_binary.
        /// </summary>
        public string Shell(string command)
        {
            var parser = new StringResultParser();

            Execute(Tool.Adb, parser, new[] { "-s", Installer.Serial, "shell", command });
            return parser.Result;
        }

        public bool IsRSAKeyExchanged()
        {
            try
            {
                var helper = new PropertiesHelper(GetProperties());
                var logger = Logger.GetCurrentClassLogger();
                // When the property helper reports that no key exchange is needed, the device key
                // file is never read.
                if (!helper.RequiresRSAKeyExchange)
                {
                    return true;
                }

                string keyFile = Shell("cat /data/misc/adb/adb_keys");
                logger.Info("read adb key file: " + keyFile);
                string publicKeyFile = Path.Combine(Config.AndroidRSAKeyPath, "adbkey.pub");
                if (!File.Exists(publicKeyFile))
                {
                    logger.Error("FIXME: unable to find adb key file " + publicKeyFile);
                    // Detection is not possible without the local key; assume it is exchanged.
                    return true;
                }

                var publicKey = File.ReadAllText(publicKeyFile);

                // This is a substring test: the full text of the local adbkey.pub must appear
                // somewhere in the device's key file.
                if (keyFile.Contains(publicKey))
                {
                    return true;
                }
                //Not Exchanged
                return false;
            }
            catch (Exception e)
            {
                Logger.GetCurrentClassLogger().ErrorException("FIXME: something unexpected and horrible happened checking RSA key exchange ", e);
                // Detection failed; assume the key is exchanged.
                return true;
            }
        }
    }
}
