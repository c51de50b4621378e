/*
 * Installs HTC phones through fastboot and swaps the base lock check for a web-service unlock
 * flow. When the base install loop's recovery flash fails, Unlock reads the bootloader identifier
 * token. RequestUnlockToken then posts that token to the unlock service and polls for a base64
 * code, and the decoded bytes are flashed to the unlocktoken partition. Unlock and BootRecovery
 * both turn off fastboot polling on the shared DeviceMonitor while the phone leaves the
 * bootloader, and a finally block turns it back on. The cache-image and install-preparation steps
 * do nothing here.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Http;
using BRIVABEX.Installer.Parsers;
using BRIVABEX.Installer.Tools;
using System;
using System.IO;
using System.Threading;

namespace BRIVABEX.Installer.Devices
{
    public class HTCDevice : FastbootDevice
    {
        const String CRLF = "\r\n";

        /// <summary>
        /// Flashes without calling IsDeviceLocked, so the flash result alone decides whether the
        /// base install loop calls Unlock and tries again.
        /// </summary>
        protected override bool InstallRecovery()
        {
            return this.Fastboot.Flash("recovery", this.Installer.RecoveryImagePath);
        }

        /// <summary>
        /// Does not fastboot-boot the image: it reboots the phone, waits up to 30 polls for it to
        /// show as Device, Recovery or Offline, then asks adb to reboot into recovery.
        /// </summary>
        protected override void BootRecovery()
        {
            this.Fastboot.Reboot();

            // Disable Fastboot polling during the HTC unlock, since the HTC "unlock your bootloader" screen
            // that pops up after the Fastboot reboot is busy and causes timeouts on Fastboot commands.
            try
            {
                this.Monitor.UseFastboot = false;

                DeviceState state;
                if (!this.Monitor.WaitForAnyState(out state, UNLOCK_EXIT_STATES))
                {
                    this.InstallFailed(InstallerAction.Failed);
                    return;
                }
                this.Adb.RebootRecovery();
            }
            finally
            {
                // Runs even if the wait or the reboot throws, so later GetDeviceState calls from
                // other steps see fastboot devices again.
                this.Monitor.UseFastboot = true;
            }
        }

        protected override void Unlock()
        {
            this.Emit(InstallerAction.HTCUnlock);

            string identifierToken = this.Fastboot.Oem("get_identifier_token", new AdbOemGetIdentifierTokenParser());
            string unlockToken = this.RequestUnlockToken(identifierToken);
            // A null token means all five service attempts in RequestUnlockToken failed.
            if (unlockToken == null)
            {
                this.InstallFailed(InstallerAction.HTCUnlockTryAgainLater);
            }

            // The service returns the unlock code as base64, and it is written to a file because
            // Fastboot.Flash takes a file path.
            byte[] bytes = Convert.FromBase64String(unlockToken);
            string path = Path.Combine(this.Installer.Config.DownloadsPath, "unlock_code.bin");
            File.WriteAllBytes(path, bytes);
            this.Fastboot.Flash("unlocktoken", path);

            this.Emit(InstallerAction.HTCUnlockConfirm);

            // Disable Fastboot polling during the HTC unlock, since the HTC "unlock your bootloader" screen 
            // that pops up after the Fastboot reboot is busy and causes timeouts on Fastboot commands.

            try
            {
                this.Monitor.UseFastboot = false;

                DeviceState state;
                if (!this.Monitor.WaitForAnyState(out state, UNLOCK_EXIT_STATES))
                {
                    this.InstallFailed(InstallerAction.Failed);
                    return;
                }
                // Going back to the bootloader lets the base loop's GotoFastboot find the device
                // in fastboot mode and retry the recovery flash.
                this.Adb.RebootBootloader();
            }
            finally
            {
                this.Monitor.UseFastboot = true;
            }
        }
                              
        /// <summary>
        /// The cache image that the base class flashes is skipped for HTC devices.
        /// </summary>
        protected override void PrepareCache()
        {
        }

        protected override void PrepareInstall()
        {
        }

        private string GetIdentifierToken(DefaultInstaller installer)
        {
            var parser = new AdbOemGetIdentifierTokenParser();
            string identifierToken = this.Fastboot.Oem("get_identifier_token", parser);

            return identifierToken;
        }

        /// <summary>
        /// Makes at most five attempts, each posting the identifier token and, on an "ok" reply,
        /// polling the status service with the returned request id.
        /// </summary>
        private string RequestUnlockToken(string identifierToken)
        {
            int attempt = 0;
            int timeout = 1;

            TokenUnlockRequest postData = new TokenUnlockRequest()
            {
                bootloader_text = identifierToken
            };

            while (attempt < 5)
            {
                attempt++;

                TokenUnlockResponse response =
                    HttpClient.PostJson<TokenUnlockRequest, TokenUnlockResponse>(BundleGlobals.HtcServiceUnlockUrl, postData);

                // Only an "ok" reply starts polling, and any other status goes straight to the
                // back-off sleep and the next attempt.
                if (response.status == "ok")
                {
                    TokenStatusRequest statusPostData = new TokenStatusRequest()
                    {
                        id = response.request
                    };

                    // Keeps posting the status request until it reports "ready", which returns the
                    // code, or "failed", which ends this attempt; any other status polls again.
                    do
                    {
                        TokenStatusResponse statusResponse =
                            HttpClient.PostJson<TokenStatusRequest, TokenStatusResponse>(BundleGlobals.HtcServiceStatusUrl, statusPostData);

                        if (statusResponse.status == "ready")
                        {
                            return statusResponse.code;
                        }
                        else if (statusResponse.status == "failed")
                        {
                            break;
                        }
                    } while (true);
                }
                
                // The delay doubles each time, giving sleeps of 1, 2, 4, 8 and 16 seconds after
                // the five failed attempts, or 31 seconds in all, the last just before null is
                // returned.
                Thread.Sleep(timeout * 1000);
                timeout += timeout;
            }

            return null;
        }

        /// <summary>
        /// Fastboot is not in this list, which fits with fastboot polling being off during the
        /// waits that use it.
        /// </summary>
        private static readonly DeviceState[] UNLOCK_EXIT_STATES = new DeviceState[] { 
            DeviceState.Device, DeviceState.Recovery, DeviceState.Offline 
        };
    }

    /// <summary>
    /// Body of the unlock request, where bootloader_text holds the identifier token read through
    /// fastboot oem.
    /// </summary>
    public class TokenUnlockRequest
    {
        public string bootloader_text { get; set; }
    }

    public class TokenUnlockResponse
    {
        public string status { get; set; }

        /// <summary>
        /// Id of the queued request, sent back as TokenStatusRequest.id when polling.
        /// </summary>
        public string request { get; set; }
    }

    public class TokenStatusRequest
    {
        public string id { get; set; }
    }

    public class TokenStatusResponse
    {
        public string status { get; set; }

        /// <summary>
        /// Base64 unlock code, which is read only when status is "ready".
        /// </summary>
        public string code { get; set; }
    }
}
