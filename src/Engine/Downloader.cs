/*
 * Fetches the recovery, system image and system-apps files that an install needs, and looks up the
 * newest matching build for a product. The constructor loads the recovery manifest at once, so
 * recoveryUrlFormat and recoveryUrls are filled before any recovery download. Each download method
 * follows the same path: resolve a URL, get an expected digest, and skip the transfer when
 * HttpClient.DigestFile accepts the existing file at the installer's path. Otherwise it emits an
 * installer action and then downloads to that path. Build lookup filters the build manifest by
 * model, type and signing, and returns the newest build or null.
 */
namespace BRIVABEX.Installer.Engine {
    using BRIVABEX.Installer.Http;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BRIVABEX.Installer.Logging;
    
    public class Downloader {
        
        private readonly ILogger logger;
        
        /// <summary>
        /// Supplies the target paths, the event bus for download progress and the Emit calls that
        /// announce each download.
        /// </summary>
        private readonly DefaultInstaller installer;
        
        /// <summary>
        /// Maps manifest device keys to full recovery URLs. UpdateManifest fills it, and
        /// DownloadRecovery reads it when a product has no RecoveryVersion of its own.
        /// </summary>
        private readonly Dictionary<string, Uri> recoveryUrls;
        
        /// <summary>
        /// Template from the manifest with two "%s" placeholders, filled by GetRecoveryUrl with the
        /// version first and the device key second.
        /// </summary>
        private string recoveryUrlFormat;
        
        public Downloader(DefaultInstaller installer) {
            this.logger = Logger.GetCurrentClassLogger();
            this.installer = installer;
            this.recoveryUrls = new Dictionary<string, Uri>();
            // Runs the network fetch inside the constructor, so a failing manifest request makes
            // construction fail.
            this.UpdateManifest();
        }
        
        public void DownloadGapps(string version) {
            string path = installer.SystemAppsPath;
            Uri uri = new Uri(BundleGlobals.SystemApps[version]);
            // The digest is fetched from a sibling URL formed by appending ".md5" to the download
            // URL.
            Uri digestUri = new Uri(BundleGlobals.SystemApps[version] + ".md5");
            string digest;
            string location;
            HttpClient.DownloadDigestFile(digestUri, out location, out digest);
            // Emit runs only when a transfer is really needed, so no event is raised for a file
            // that is already in place.
            if (!HttpClient.DigestFile(path, digest)) {
                installer.Emit(InstallerAction.DownloadingSystemApplications);
                HttpClient.DownloadFile(installer.EventBus, uri, path, digest);
            }
        }
        
        public void DownloadSystem(AlvivoBuild build) {
            string path = installer.SystemImagePath;
            // The query string is appended to the build's own URL, while the digest comes from the
            // build record's md5sum.
            Uri uri = new Uri(build.download_url + "?installer=1");
            if (!HttpClient.DigestFile(path, build.md5sum)) {
                installer.Emit(InstallerAction.DownloadingSystem);
                HttpClient.DownloadFile(installer.EventBus, uri, path, build.md5sum);
            }
        }
        
        public void DownloadRecovery(ProductDefinition product) {
            string path = installer.RecoveryImagePath;
            Uri uri;
            // An explicit RecoveryVersion wins and builds the URL from the template with the
            // product name as the key. Otherwise the dictionary lookup throws KeyNotFoundException
            // for a product the manifest does not list.
            if (!string.IsNullOrEmpty(product.RecoveryVersion)) {
                uri = this.GetRecoveryUrl(product.Name, product.RecoveryVersion);
            }
            else {
                uri = recoveryUrls[product.Name];
            }
            this.logger.Info("Preparing to download recovery from URL: " + uri);
            // Unlike the other downloads, the expected digest here is read from a header of the
            // recovery URL itself.
            string digest = HttpClient.DownloadDigestHeader(uri);
            if (!HttpClient.DigestFile(path, digest)) {
                installer.Emit(InstallerAction.DownloadingRecovery);
                HttpClient.DownloadFile(installer.EventBus, uri, path, digest);
            }
        }
        
        /// <summary>
        /// Splits the template on "%s" and uses only parts 0 to 2. A template with fewer than two
        /// placeholders therefore throws IndexOutOfRangeException, and any text after a third
        /// placeholder is dropped. Example: "a%sb%sc" with version "1.0" and key "x" gives
        /// "a1.0bxc".
        /// </summary>
        private Uri GetRecoveryUrl(string key, string version) {
            string[] parts = recoveryUrlFormat.Split(new string[] {
                        "%s"}, StringSplitOptions.None);
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(parts[0]);
            builder.Append(version);
            builder.Append(parts[1]);
            builder.Append(key);
            builder.Append(parts[2]);
            return new Uri(builder.ToString());
        }
        
        public void UpdateManifest() {
            // Clearing first means a reload drops devices that are gone from the manifest. Within
            // one manifest a repeated key keeps the URL of its last entry.
            this.recoveryUrls.Clear();
            ClockworkResponse response = HttpClient.GetJson<ClockworkResponse>(BundleGlobals.RecoveryManifestUrl);
            // The format must be stored before the loop, because GetRecoveryUrl reads it for every
            // device.
            this.recoveryUrlFormat = response.recovery_url;
            foreach (ClockworkDevice device in response.devices) {
                this.recoveryUrls[device.key] = this.GetRecoveryUrl(device.key, device.version);
            }
        }
        
        public AlvivoBuild GetLatestBuildDefinition(ProductDefinition product) {
            // Any BuildType without a case here leaves type null, and the filter below then keeps
            // only builds whose type is also null.
            string type = null;
            switch (product.BuildType) {
                case BuildType.Latest:
                    type = "NIGHTLY";
                    break;
                case BuildType.Snapshot:
                case BuildType.SignedSnapshot:
                    type = "SNAPSHOT";
                    break;
                case BuildType.Stable:
                case BuildType.SignedStable:
                    type = "STABLE";
                    break;
            }
            string url = string.Format(BundleGlobals.BuildManifestUrl, product.Name, type);
            AlvivoBuild[] builds = HttpClient.GetJson<AlvivoBuild[]>(url);
            // A build must match on model, type and signing. Example: SignedStable maps to
            // "STABLE" with signed true. The largest date_created_unix wins, and FirstOrDefault
            // yields null when nothing matches.
            AlvivoBuild latest = builds.Where(
                        build => build.model == product.Name
                                    && build.type == type && build.signed == product.SignedBuilds).OrderByDescending(build => build.date_created_unix).FirstOrDefault();
            // The failure is logged with the whole fetched list, and null is still returned to the
            // caller.
            if (latest == null) {
                logger.Error("Unable to locate build for device", new {
                            Product = product.Name,
                            Type = product.BuildType,
                            Url = url,
                            Builds = builds});
            }
            return latest;
        }
    }
    
    /// <summary>
    /// The serialization constructor below lets this exception be serialized along with the
    /// attribute.
    /// </summary>
    [Serializable()]
    public class DownloaderException : Exception {
        
        /// <summary>
        /// Initializes a new instance of the DownloaderException class.
        ///  
        /// </summary>
        public DownloaderException() {
        }
        
        /// <summary>
        /// Initializes a new instance of the DownloaderException class with a specified
        ///  error message.
        ///  
        /// </summary>
        public DownloaderException(string message) : 
                base(message) {
        }
        
        /// <summary>
        /// Initializes a new instance of the DownloaderException class with a specified
        ///  error message and a
        ///  reference to the inner exception that is the cause of this exception.
        ///  
        /// </summary>
        public DownloaderException(string message, Exception inner) : 
                base(message, inner) {
        }
        
        /// <summary>
        /// Initializes a new instance of the DownloaderException class with serialized
        ///  data.
        ///  
        /// </summary>
        protected DownloaderException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
                base(info, context) {
        }
    }
    
    /// <summary>
    /// Deserialization target for the recovery manifest that UpdateManifest reads through
    /// HttpClient.GetJson.
    /// </summary>
    public class ClockworkResponse {
        
        private string _recovery_url;
        
        private ClockworkDevice[] _devices;
        
        public string recovery_url {
            get {
                return _recovery_url;
            }
            set {
                _recovery_url = value;
            }
        }
        
        public ClockworkDevice[] devices {
            get {
                return _devices;
            }
            set {
                _devices = value;
            }
        }
    }
    
    /// <summary>
    /// One manifest entry. UpdateManifest uses key as the dictionary key and fills the template
    /// with version.
    /// </summary>
    public class ClockworkDevice {
        
        private string _key;
        
        private string _version;
        
        public string key {
            get {
                return _key;
            }
            set {
                _key = value;
            }
        }
        
        public string version {
            get {
                return _version;
            }
            set {
                _version = value;
            }
        }
    }
    
    /// <summary>
    /// One entry of the build manifest. date_created_unix orders candidates, and md5sum and
    /// download_url drive DownloadSystem.
    /// </summary>
    public class AlvivoBuild {
        
        public long date_created_unix;
        
        public string md5sum;
        
        public string filename;
        
        public string download_url;
        
        public string model;
        
        public string sha1sum;
        
        public string type;
        
        public bool signed;
        
        public Nullable<int> api_level;
    }
}
