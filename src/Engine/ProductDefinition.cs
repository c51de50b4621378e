/*
 * Describes one device product and decides whether a set of properties reported by a device
 * belongs to it. All values are set once through the constructors, because every setter is
 * private. Matches runs three checks in order: the product identity under either
 * "ro.product.device" or "fastboot.product", then each remaining property key against its listed
 * values, and finally the optional Matcher delegate. SignedBuilds turns BuildType into the signed
 * flag that Downloader uses to filter builds.
 */
namespace BRIVABEX.Installer.Engine {
    using System;
    using System.Collections.Generic;
    using BRIVABEX.Installer.Devices;
    using System.Linq;
    
    public class ProductDefinition {
        
        /// <summary>
        /// Shared placeholder built with the name-only constructor, so Properties, Installer,
        /// Matcher and FirmwareChecker stay null and BuildType keeps its default value.
        /// </summary>
        public static readonly ProductDefinition Unknown = new ProductDefinition("unknown");
        
        private Func<IDictionary<string, string>, bool> _Matcher;
        
        private Func<IDictionary<string, string>, bool> _FirmwareChecker;
        
        private string _Name;
        
        private string _Description;
        
        private string _RecoveryVersion;
        
        private bool _Supported;
        
        private bool _RequiresFastboot;
        
        private bool _RequiresHeimdall;
        
        /// <summary>
        /// A list of pairs rather than a dictionary, so one key may appear several times with
        /// different accepted values.
        /// </summary>
        private IList<KeyValuePair<string, string>> _Properties;
        
        private AbstractDevice _Installer;
        
        private BuildType _BuildType;
        
        public ProductDefinition(string name, string description, string recoveryVersion, bool requiresFastboot, bool requiresHeimdall, IList<KeyValuePair<string, string>> properties, AbstractDevice installer, bool supported, Func<IDictionary<string, string>, bool> matcher, Func<IDictionary<string, string>, bool> firmwareChecker, BuildType buildType) {
            this.Name = name;
            this.Description = description;
            this.RecoveryVersion = recoveryVersion;
            this.RequiresFastboot = requiresFastboot;
            this.RequiresHeimdall = requiresHeimdall;
            this.Properties = properties;
            this.Installer = installer;
            this.Supported = supported;
            this.BuildType = buildType;
            this.Matcher = matcher;
            this.FirmwareChecker = firmwareChecker;
        }
        
        /// <summary>
        /// Sets only the name and marks the product unsupported. Every other member keeps its
        /// default.
        /// </summary>
        public ProductDefinition(string name) {
            this.Name = name;
            this.Supported = false;
        }
        
        public Func<IDictionary<string, string>, bool> Matcher {
            get {
                return _Matcher;
            }
            private set {
                _Matcher = value;
            }
        }
        
        public Func<IDictionary<string, string>, bool> FirmwareChecker {
            get {
                return _FirmwareChecker;
            }
            private set {
                _FirmwareChecker = value;
            }
        }
        
        public string Name {
            get {
                return _Name;
            }
            private set {
                _Name = value;
            }
        }
        
        public string Description {
            get {
                return _Description;
            }
            private set {
                _Description = value;
            }
        }
        
        public string RecoveryVersion {
            get {
                return _RecoveryVersion;
            }
            private set {
                _RecoveryVersion = value;
            }
        }
        
        public bool Supported {
            get {
                return _Supported;
            }
            private set {
                _Supported = value;
            }
        }
        
        public bool RequiresFastboot {
            get {
                return _RequiresFastboot;
            }
            private set {
                _RequiresFastboot = value;
            }
        }
        
        public bool RequiresHeimdall {
            get {
                return _RequiresHeimdall;
            }
            private set {
                _RequiresHeimdall = value;
            }
        }
        
        public IList<KeyValuePair<string, string>> Properties {
            get {
                return _Properties;
            }
            private set {
                _Properties = value;
            }
        }
        
        public AbstractDevice Installer {
            get {
                return _Installer;
            }
            private set {
                _Installer = value;
            }
        }
        
        public BuildType BuildType {
            get {
                return _BuildType;
            }
            private set {
                _BuildType = value;
            }
        }
        
        /// <summary>
        /// True only for SignedStable and SignedSnapshot. Every other build type asks Downloader
        /// for unsigned builds.
        /// </summary>
        public bool SignedBuilds {
            get {
                return this.BuildType == BuildType.SignedStable || this.BuildType == BuildType.SignedSnapshot;
            }
        }
        
        /// <summary>
        /// Checks the same product values under both identity keys, so a device matches whether it
        /// reports the property form or the fastboot form.
        /// </summary>
        private static bool MatchesProduct(IDictionary<string, string> properties, params string[] products) {
            return properties.MatchesKeyValues("ro.product.device", products) || properties.MatchesKeyValues("fastboot.product", products);
        }
        
        public bool Matches(IDictionary<string, string> properties) {
            // Gathers the values listed under both identity keys into one array. For example,
            // ("ro.product.device","x") plus ("fastboot.product","y") yields ["x","y"], checked
            // against each key on the device.
            if (!MatchesProduct(properties, this.Properties.Where(
                                property => property.Key == "ro.product.device" || property.Key == "fastboot.product").Select(property => property.Value).ToArray())) {
                return false;
            }
            // Distinct makes each remaining key get checked once with all of its listed values
            // passed together. For example, two "ro.build.type" entries make a single call with
            // both values.
            IEnumerable<string> otherKeys = this.Properties.Where(property => property.Key != "ro.product.device" && property.Key != "fastboot.product").Select(property => property.Key).Distinct();
            foreach (string key in otherKeys) {
                if (!properties.MatchesKeyValues(key, this.Properties.Where(
                                    property => property.Key == key).Select(property => property.Value).ToArray())) {
                    return false;
                }
            }
            // A null Matcher adds no condition, so the property checks alone decide the result.
            if (this.Matcher != null && !this.Matcher(properties)) {
                return false;
            }
            return true;
        }
    }
}
