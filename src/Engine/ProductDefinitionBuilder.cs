using System;
using System.Collections.Generic;

using BRIVABEX.Installer.Devices;

namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Facilitated easier construction of new product registry definitions.
    /// </summary>
    public class ProductDefinitionBuilder
    {
        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// No With method sets this, so it stays null unless assigned directly.
        /// </summary>
        public string RecoveryVersion { get; set; }

        /// <summary>
        /// Gets or sets a value specifying if a product supports fastboot.
        /// </summary>
        public bool RequiresFastboot { get; set; }

        /// <summary>
        /// Set by WithHeimdallInstaller.
        /// </summary>
        public bool RequiresHeimdall { get; set; }

        /// <summary>
        /// Gets or sets the matching properties.
        /// </summary>
        public IList<KeyValuePair<string,string>> Properties { get; set; }

        /// <summary>
        /// Gets or sets the installer.
        /// </summary>
        public AbstractDevice Installer { get; set; }

        /// <summary>
        /// Defaults to true; only Unsupported clears it.
        /// </summary>
        public bool Supported { get; set; }

        public BuildType BuildType { get; set; }

        /// <summary>
        /// Null unless WithMatcher is called.
        /// </summary>
        public Func<IDictionary<string, string>, bool> Matcher { get; set; }

        public Func<IDictionary<string, string>, bool> FirmwareChecker { get; set; }

        /// <summary>
        /// Defaults are an empty property list, supported, and signed snapshot builds. Installer,
        /// Matcher and FirmwareChecker start null.
        /// </summary>
        public ProductDefinitionBuilder()
        {
            this.Properties = new List<KeyValuePair<string, string>>();
            this.Supported = true;
            this.BuildType = BuildType.SignedSnapshot;
        }

        /// <summary>
        /// Replaces any earlier matcher rather than combining with it.
        /// </summary>
        public ProductDefinitionBuilder WithMatcher(Func<IDictionary<string, string>, bool> matcher)
        {
            this.Matcher = matcher;
            return this;
        }

        public ProductDefinitionBuilder WithFirmwareChecker(Func<IDictionary<string, string>, bool> firmwareChecker)
        {
            this.FirmwareChecker = firmwareChecker;
            return this;
        }

        /// <summary>
        /// Adds a key/value pair to match against.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public ProductDefinitionBuilder WithProperty(string key, string value)
        {
            // Duplicates are kept, and the list preserves insertion order.
            this.Properties.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        /// <summary>
        /// Convenience method that adds a ro.product.device property to match against.
        /// </summary>
        /// <param name="identifiers"></param>
        /// <returns></returns>
        public ProductDefinitionBuilder WithIdentifierProperty(params string[] identifiers)
        {
            // Each identifier adds two pairs. For example, NexusDevice("maguro", ..., "tuna")
            // yields four entries. An empty array adds nothing.
            foreach (string identifier in identifiers)
            {
                this.WithProperty("ro.product.device", identifier);
                
                // Workaround.  The properity isn't reported normally.
                this.WithProperty("fastboot.product", identifier);
            }
            return this;
        }

        /// <summary>
        /// Overrides the default installer for this product with a fastboot based device.
        /// </summary>
        /// <returns></returns>
        public ProductDefinitionBuilder WithFastbootInstaller(FastbootDevice installer = null)
        {
            if (installer == null)
            {
                installer = new FastbootDevice();
            }
            this.Installer = installer;
            // Neither installer method clears the other's Requires flag, so chaining both leaves
            // both flags true.
            this.RequiresFastboot = true;
            return this;
        }

        public ProductDefinitionBuilder WithHTCInstaller()
        {
            this.Installer = new HTCDevice();
            // The HTC installer runs over fastboot, so the fastboot flag is set here too.
            this.RequiresFastboot = true;
            return this;
        }

        /// <summary>
        /// Overrides the default installer for this product with a heimdall device.
        /// </summary>
        /// <returns></returns>
        public ProductDefinitionBuilder WithHeimdallInstaller(AbstractDevice device = null)
        {
            // A null device falls back to a plain HeimdallDevice.
            this.Installer = device ?? new HeimdallDevice();
            this.RequiresHeimdall = true;
            return this;
        }

        public ProductDefinitionBuilder WithStableBuilds()
        {
            this.BuildType = BuildType.Stable;
            return this;
        }

        public ProductDefinitionBuilder WithSignedStableBuilds()
        {
            this.BuildType = BuildType.SignedStable;
            return this;
        }

        public ProductDefinitionBuilder WithSnapshotBuilds()
        {
            this.BuildType = BuildType.Snapshot;
            return this;
        }

        public ProductDefinitionBuilder WithSignedSnapshotBuilds()
        {
            this.BuildType = BuildType.SignedSnapshot;
            return this;
        }

        public ProductDefinitionBuilder WithLatestBuilds()
        {
            this.BuildType = BuildType.Latest;
            return this;
        }

        /// <summary>
        /// Marks a product as unsupported.  This product will fail any
        /// attempts to install with an unsupported product error.
        /// </summary>
        /// <returns></returns>
        public ProductDefinitionBuilder Unsupported()
        {
            this.Supported = false;
            return this;
        }

        /// <summary>
        /// Implicit cast to create a ProductDefinition.
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static implicit operator ProductDefinition(ProductDefinitionBuilder builder)
        {
            // Runs implicitly when a builder is passed to ProductMap.Add. Values go across
            // unchecked here; Add validates the name.
            return new ProductDefinition(
                builder.Name,
                builder.Description,
                builder.RecoveryVersion,
                builder.RequiresFastboot,
                builder.RequiresHeimdall,
                builder.Properties,
                builder.Installer,
                builder.Supported,
                builder.Matcher,
                builder.FirmwareChecker,
                builder.BuildType);
        }
    }
}
