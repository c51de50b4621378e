/*
 * Drives a single device installation from start to finish. Start checks for an installer update
 * and waits until exactly one device is attached. It then reads that device's properties to pick a
 * product definition, fetches the latest build and downloads its files, and asks the user before
 * handing off to the product's own installer. Tools are created once per type and share this
 * instance. All user interaction goes through the event bus: Emit and SetProgressStep publish
 * one-way messages, while Prompt returns the user's choice. Fatal paths end the whole process
 * through Exit.
 */
using BRIVABEX.Installer.EventBus;
using BRIVABEX.Installer.Http;
using BRIVABEX.Installer.Logging;
using BRIVABEX.Installer.Parsers;
using BRIVABEX.Installer.Tools;
using BRIVABEX.Installer.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BRIVABEX.Installer.Engine
{
    public class DefaultInstaller
    {
        /// <summary>
        /// One instance per concrete tool type, filled by GetTool or AddTool. Because it is shared,
        /// settings such as the DeviceMonitor flags changed in DiscoverDevice stay in place until
        /// Start overrides them.
        /// </summary>
        private readonly IDictionary<Type, ITool> toolCache;
        private readonly ILogger logger = Logging.Logger.GetCurrentClassLogger();
        private readonly ProductMap registry;
        /// <summary>
        /// Starts as Unknown so that Name and Supported can be read before discovery.
        /// DiscoverProduct replaces it and turns a null lookup back into Unknown.
        /// </summary>
        private ProductDefinition product = ProductDefinition.Unknown;
        private readonly Platform platform;
        /// <summary>
        /// Sent with every analytics ping from LogEvent.
        /// </summary>
        private readonly Guid sessionId;

        private IEventBus eventBus;
        public IEventBus EventBus
        {
            get { return eventBus; }
            private set { eventBus = value; }
        }
        /// <summary>
        /// Set by DiscoverDevice once exactly one device is listed.
        /// </summary>
        private string serial;
        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }
        private Configuration config;
        public Configuration Config
        {
            get { return config; }
            private set { config = value; }
        }

        /// <summary>
        /// A per-product folder under the downloads path. It uses product.Name, so before
        /// DiscoverProduct it resolves under Unknown's name.
        /// </summary>
        public string ProductDownloadsPath
        {
            get { return Path.Combine(Config.DownloadsPath, product.Name); }
        }

        /// <summary>
        /// This path and the two below are fixed file names inside the product folder.
        /// </summary>
        public string RecoveryImagePath
        {
            get { return Path.Combine(ProductDownloadsPath, "recovery.img"); }
        }

        public string SystemImagePath
        {
            get { return Path.Combine(ProductDownloadsPath, "system.zip"); }
        }

        public string SystemAppsPath
        {
            get { return Path.Combine(ProductDownloadsPath, "apps.zip"); }
        }

        /// <summary>
        /// Builds the product registry once. Tools are not created here but on the first GetTool
        /// call for each type.
        /// </summary>
        public DefaultInstaller(Configuration config, Platform platform, IEventBus eventBus, Guid sessionId)
        {
            this.platform = platform;
            this.sessionId = sessionId;
            Config = config;
            EventBus = eventBus;
            toolCache = new Dictionary<Type, ITool>();
            registry = ProductMap.BuildRegistry();
        }

        /// <summary>
        /// Uses Dictionary.Add, so registering a second tool of the same type throws
        /// ArgumentException, whereas GetTool would reuse the cached instance.
        /// </summary>
        private void AddTool(ToolBase tool)
        {
            tool.Installer = this;
            toolCache.Add(tool.GetType(), tool);
        }

        /// <summary>
        /// Runs synchronously and blocks on sleeps and prompts. The steps depend on each other in
        /// order: the device serial comes before the product lookup, the product before the build
        /// lookup, and the build before the downloads.
        /// </summary>
        public void Start()
        {
            CheckForUpdates();
            Emit(InstallerAction.DetectDevice);

            // zadic auto reboot into flash mode
            if (Config.PlatformType == PlatformType.Windows)
            {
                // The loop repeats until Zadic no longer reports a device in download mode. A
                // failed reboot only prompts the user and re-emits detection, then the check runs
                // again.
                var zadic = GetTool<Zadic>();
                while(zadic.DeviceInDownloadMode())
                    RebootDevicesInDownloadMode();
            }

            // restart adb to remove cached devices
            var adb = GetTool<Adb>();
            adb.RestartServer();

            // detect attached devices - will wait
            // until a single device is found
            DiscoverDevice();

            // discover product information
            string productDevice;
            IDictionary<string, string> properties;
            // Sets the product field and returns the device properties used by the firmware and
            // SDK checks below.
            DiscoverProduct(out productDevice, out properties);

            // HandleUnsupportedProduct ends the process, so the code below runs only for supported
            // products.
            if (!product.Supported)
                HandleUnsupportedProduct(productDevice);

            // FirmwareChecker is optional per product. When it is present and rejects the
            // properties, the process exits.
            if (product.FirmwareChecker != null && !product.FirmwareChecker(properties))
                HandleUnsupportedFirmware();

            Downloader downloader = null;
            AlvivoBuild build = null;
            // Retries without limit: each HttpClientException shows the download-failed prompt and
            // loops again with a fresh Downloader. The prompt's result is not checked, so only a
            // successful request or another exception type leaves the loop.
            while (true)
            {
                try
                {
                    downloader = new Downloader(this);
                    build = downloader.GetLatestBuildDefinition(product);
                    break;
                }
                catch (HttpClientException)
                {
                    Prompt(InstallerAction.DownloadFailed);
                }
            }

            // A missing build for this product is handled the same way as an unsupported product.
            if (build == null)
                HandleUnsupportedProduct(productDevice);

            string sdkVersionString;
            int sdkVersionLocal;
            // Exits when the device's SDK level is newer than the build's api_level. For example,
            // a device reporting "19" against an api_level of 18 exits. When api_level is null, or
            // the value is unparsable or missing, the check is skipped and only logged.
            if (properties.TryGetValue("ro.build.version.sdk", out sdkVersionString))
            {
                if (int.TryParse(sdkVersionString, out sdkVersionLocal))
                {
                    if (build.api_level != null && sdkVersionLocal > build.api_level)
                    {
                        HandleUnsupportedFirmware();
                    }
                }
                else
                {
                    logger.Error("Unable to parse sdk version number from device", new { sdkVersionString });
                }
            }
            else
            {
                logger.Warn("missing ro.build.version.sdk");
            }
            
            // DiscoverDevice forced fastboot on and heimdall off. Here both flags are set to what
            // the product's install steps need.
            var monitor = GetTool<DeviceMonitor>();
            monitor.UseFastboot = product.RequiresFastboot;
            monitor.UseHeimdall = product.RequiresHeimdall;

            // Make sure android is booted before we use adb
            adb.ShowAndroidReturnToWindowsActivity();

            // Returns only once all three files are downloaded; otherwise it exits.
            DownloadFiles(downloader, build);
            var data = new Dictionary<string, string>
            {
                { "device_name", product.Description }
            };

            // prompt before actually performing the install
            var result = Prompt(InstallerAction.BeginInstall, data);
            // Only PromptResult.Start installs, after progress is reset to 0. Any other answer
            // returns from Start without installing.
            if (result == PromptResult.Start)
            {
                UpdateProgress(0);
                product.Installer.Install(this);
            }
        }

        private void CheckForUpdates()
        {
            if (!Config.UpdateService) return;

            try
            {
                var response = HttpClient.GetJson<VersionResponse>(Config.UpdateServiceUrl);

                var localVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                var latestVersion = response.latest_version;

                if (localVersion != latestVersion)
                {
                    Prompt(InstallerAction.UpdateInstaller);
                    Exit();
                }
            }
            catch (HttpClientException)
            {
                // ignore update check failures
            }
        }

        private void HandleUnsupportedFirmware()
        {
            Prompt(InstallerAction.FirmwareUnsupported);
            Exit();
        }

        /// <summary>
        /// Sends an analytics event, prompts, then exits. Callers rely on this method never
        /// returning.
        /// </summary>
        private void HandleUnsupportedProduct(string productDevice)
        {
            LogEvent("installer.unsupported");

            Prompt(InstallerAction.DeviceUnsupported);
            Exit();
        }

        /// <summary>
        /// On success it waits 10 seconds for the device to reset. Start ignores the returned
        /// value, because its loop asks Zadic again.
        /// </summary>
        private bool RebootDevicesInDownloadMode()
        {
            var heimdall = GetTool<Heimdall>();
            if (heimdall.ClosePCScreen())
            {
                // give time for device to reset itself
                Thread.Sleep(10 * 1000);
            }
            else
            {
                Prompt(InstallerAction.HeimdallRebootFailed);
                Emit(InstallerAction.DetectDevice);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls once a second, with fastboot on and heimdall off, until exactly one device is
        /// listed, then stores its serial. The attempt counter rises on every poll, but the notices
        /// fire only when that exact poll finds nothing. For example, an empty 30th poll (about 30
        /// s) emits a notice. An empty 250th poll prompts the user and restarts the count.
        /// </summary>
        private void DiscoverDevice()
        {
            var monitor = GetTool<DeviceMonitor>();
            monitor.UseFastboot = true;
            monitor.UseHeimdall = false;

            var attempt = 0;
            while (true)
            {
                var devices = monitor.GetDevices();

                // single device found
                if (devices.Count == 1)
                {
                    Serial = devices.Keys.First();
                    break;
                }

                // more than one device
                if (devices.Count > 1)
                {
                    Emit(InstallerAction.DetectDeviceMultiple);
                }

                attempt++;

                if (attempt == 30 && devices.Count == 0)
                {
                    Emit(InstallerAction.DetectDeviceTakingTooLong);
                }

                if (attempt == 250 && devices.Count == 0)
                {
                    Prompt(InstallerAction.DetectDeviceTakingTooLong);
                    Emit(InstallerAction.DetectDevice);
                    attempt = 0;
                }

                Sleep(1000);
            }
        }

        private void DiscoverProduct(out string productDevice, out IDictionary<string, string> properties)
        {
            properties = null;
            productDevice = null;
            DeviceState state;

            var adb = GetTool<Adb>();
            var fastboot = GetTool<Fastboot>();
            var detector = GetTool<DeviceMonitor>();

            Emit(InstallerAction.InspectingDevice);
            state = detector.GetDeviceState();

            // An active sideload is aborted first. If the device then reaches none of the three
            // usable states, the process exits.
            if (state == DeviceState.Sideload)
            {
                Emit(InstallerAction.DetectDeviceSideload);

                adb.AbortSideload();
                if (!detector.WaitForAnyState(out state, DeviceState.Device, DeviceState.Recovery, DeviceState.Fastboot))
                {
                    Prompt(InstallerAction.Failed);
                    Exit();
                }
            }

            // detect cached devices that are no longer there
            if (state == DeviceState.Unauthorized || state == DeviceState.Offline)
            {
                Emit(InstallerAction.DetectDeviceOffline);

                // This loop has no upper bound. It restarts the adb server, then checks up to 10
                // times at 5-second intervals (about 50 s), and repeats until the state is neither
                // unauthorized nor offline.
                while (state == DeviceState.Unauthorized || state == DeviceState.Offline)
                {
                    adb.RestartServer();
                    for (int i = 0; i < 10; i++)
                    {
                        state = detector.GetDeviceState();
                        if (state != DeviceState.Unauthorized && state != DeviceState.Offline)
                            break;

                        // sleep 5 seconds and try server restart
                        Sleep(5 * 1000);
                    }
                }
            }

            // Tries up to 5 server restarts about 5 seconds apart while waiting for the key
            // exchange. Recovery skips this step, and after 5 attempts detection continues anyway.
            if (!adb.IsRSAKeyExchanged() && state != DeviceState.Recovery)
            {
                int attempt = 0;
                while (!adb.IsRSAKeyExchanged() && attempt < 5)
                {
                    attempt += 1;
                    
                    adb.RestartServer();
                    Emit(InstallerAction.DetectDeviceOffline);
                    Sleep(5000);
                }
            }

            Emit(InstallerAction.InspectingDevice);
            try
            {
                // The product is looked up only in the device, recovery and fastboot states. In
                // any other state it stays as it was and ends up as Unknown below.
                if (state == DeviceState.Device || state == DeviceState.Recovery)
                {
                    properties = adb.GetProperties();
                    logger.Info("Device properties", new { source = "adb", properties });
                    productDevice = properties
                        .Where(property => property.Key == "ro.product.device")
                        .Select(property => property.Value)
                        .FirstOrDefault();
                        
                    product = registry.FindProduct(properties);
                }

                if (state == DeviceState.Fastboot)
                {
                    properties = fastboot.GetProperties();
                    logger.Info("Device properties", new { source = "fastboot", properties });
                    productDevice = properties
                        .Where(property => property.Key == "ro.product.device")
                        .Select(property => property.Value)
                        .FirstOrDefault();

                    product = registry.FindProduct(properties);
                }
            }
            catch (Exception error)
            {
                // Any exception while reading properties is logged and treated as an unsupported
                // product, which exits.
                logger.ErrorException("Something bad happened doing device detection", error);

                HandleUnsupportedProduct(productDevice);
            }

            // FindProduct may return null. Replacing it with Unknown keeps the later product.Name
            // and product.Supported reads from throwing.
            if (product == null)
                product = ProductDefinition.Unknown;
        }

        /// <summary>
        /// Downloads recovery, system and apps in that order, setting the progress step before
        /// each. An HTTP failure at any point prompts the user and restarts the whole sequence from
        /// recovery. A build with no matching apps version exits instead.
        /// </summary>
        private void DownloadFiles(Downloader downloader, AlvivoBuild build)
        {
            while (true)
            {
                Emit(InstallerAction.DownloadingRecovery);
                SetProgressStep(ProgressBarSteps.DownloadRecovery);

                try
                {
                    downloader.DownloadRecovery(product);

                    SetProgressStep(ProgressBarSteps.DownloadSystem);
                    downloader.DownloadSystem(build);

                    var systemAppsVersion = GetSystemAppsVersion(build.filename);
                    if (systemAppsVersion == null)
                    {
                        logger.Fatal("No supported system apps for build", new { build.filename });
                        Prompt(InstallerAction.Failed);
                        Exit();
                    }

                    SetProgressStep(ProgressBarSteps.DownloadApps);
                    downloader.DownloadGapps(systemAppsVersion);
                    break;
                }
                catch (HttpClientException)
                {
                    Prompt(InstallerAction.DownloadFailed);
                }
            }
        }

        /// <summary>
        /// Takes the second dash-separated field of the filename, so a name with no dash throws on
        /// the index. Keys are tried longest first. For example, a field of "10.2.7" matches both
        /// "10.2" and "10", and "10.2" is returned. Null means no key is a prefix.
        /// </summary>
        private string GetSystemAppsVersion(string filename)
        {
            var version = filename.Split('-')[1];
            var supportedVersions = BundleGlobals.SystemApps
                .Keys.OrderByDescending(key => key.Length)
                .Where(key => version.StartsWith(key));

            return supportedVersions.FirstOrDefault();
        }

        /// <summary>
        /// Lazily creates and caches one tool per type, linking it to this installer. Later calls
        /// for the same T return that same instance.
        /// </summary>
        public T GetTool<T>() where T : ToolBase, new()
        {
            var type = typeof(T);
            ITool cachedTool;
            if (!toolCache.TryGetValue(type, out cachedTool))
            {
                cachedTool = new T();
                cachedTool.Installer = this;
                toolCache[type] = cachedTool;
            }

            return (T)cachedTool;
        }

        public void Emit(InstallerAction action, IDictionary<string, string> values = null)
        {
            EventBus.Publish(new InstallerActionMessage(this, action, values));
        }

        public void SetProgressStep(ProgressStep step)
        {
            EventBus.Publish(new SetProgressStepMessage(this, step));
        }

        public void UpdateProgress(int progress, bool isIndeterminate = false)
        {
            EventBus.Publish(new ProgressChangedMessage(this, progress, isIndeterminate));
        }

        /// <summary>
        /// Publishes the message and uses the Result of what Publish returns as the user's choice.
        /// </summary>
        public PromptResult Prompt(InstallerAction action, IDictionary<string, string> values = null)
        {
            return EventBus.Publish(new InstallerActionWithPromptMessage(this, action, values)).Result;
        }

        public void Sleep(int millisecondsTimeout)
        {
            Thread.Sleep(millisecondsTimeout);
        }

        /// <summary>
        /// Every tool's process runs through the shared Platform. The exit code is returned, and
        /// the parsed output stays in the parser passed in.
        /// </summary>
        public int Execute<TResult>(Tool tool, ICommandResultParser<TResult> parser, string[] args = null, int timeout = -1)
        {
            return platform.Execute(tool, parser, args, timeout);
        }

        /// <summary>
        /// Exits with code 0 whatever the reason, including after failure prompts.
        /// </summary>
        public void Exit()
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Tags the event with product.Name, which is Unknown's name before discovery.
        /// </summary>
        public void LogEvent(string eventName)
        {
            GoogleAnalytics.Ping(sessionId, eventName, product.Name);
        }

        /// <summary>
        /// The JSON shape read from the update service. The field name must match the
        /// latest_version key.
        /// </summary>
        public class VersionResponse
        {
            public string latest_version;
        }
    }
}
