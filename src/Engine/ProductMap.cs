/*
 * Holds the table of device product definitions keyed by name and picks the one that matches a
 * connected device's properties. BuildRegistry fills a new map through Add. It uses helper methods
 * that each start a ProductDefinitionBuilder with identifier properties, signed snapshot builds
 * and, for most of them, an installer, and then chains per-entry overrides. Each builder becomes a
 * ProductDefinition through its implicit conversion when it is passed to Add. FindProduct then
 * asks every stored definition whether it matches and accepts at most one hit, so names must be
 * unique and the entries' match rules must not overlap for any real device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRIVABEX.Installer.Devices;

namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Map describing android devices.
    /// </summary>
    public class ProductMap
    {
        //
        // These adb properities specifies the current device software
        // stack.  gsm.version.baseband is the radio software currently running.
        // It may differ from ro.baseband if an official mod levitates and overrides
        // the default baseband.  Add other properities for products which have zip
        // radios as needed.
        //
        private const string ADB_PROPERTY_KEY_BOOTLOADER = "ro.bootloader";
        private const string ADB_PROPERTY_KEY_BASEBAND = "ro.baseband";
        private const string ADB_PROPERTY_KEY_GSM_BASEBAND = "gsm.version.baseband";

        /// <summary>
        /// All known product definitions for an installer instance.
        /// </summary>
        private IDictionary<string, ProductDefinition> products;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductMap"/> class.
        /// </summary>
        public ProductMap()
        {
            this.products = new Dictionary<string, ProductDefinition>();
        }

        /// <summary>
        /// A definition must be non-null and have a non-empty name, and its name must not already
        /// be in the map.
        /// </summary>
        public void Add(ProductDefinition definition)
        {
            if (definition == null)
                throw new ArgumentNullException("definition");
            if (String.IsNullOrEmpty(definition.Name))
                throw new InvalidOperationException("Product definition name is null or empty.");
            if (this.products.ContainsKey(definition.Name))
                throw new InvalidOperationException(
                    String.Format("Registry already contains a defintion for '{0}'.", definition.Name));

            // A duplicate name has already thrown above, so this assignment only ever inserts and
            // never replaces an earlier definition.
            this.products[definition.Name] = definition;
        }

        /// <summary>
        /// Finds the supported ProductDefinition matching the provided device properties.
        /// </summary>
        /// <param name="properties">DeviceInfo properties.</param>
        /// <returns></returns>
        public ProductDefinition FindProduct(IDictionary<string,string> properties)
        {
            // The query is lazy: Matches runs on each definition only as the loop below walks it,
            // in the dictionary's enumeration order, and the match rules themselves live in
            // ProductDefinition.
            var query = from product in this.products.Values where product.Matches(properties) select product;

            // Coalesce to a single result.
            ProductDefinition result = null;
            // With no match, result stays null and null is returned. A second match throws at
            // once, without testing the remaining definitions, so an ambiguous device fails the
            // lookup instead of getting either entry.
            foreach (var match in query)
            {
                if (result == null)
                    result = match;
                else
                    throw new InvalidOperationException("Query resulted in amibiguous match.");
            }
            return result;
        }

        /// <summary>
        /// Builds a fresh map on each call. Any repeated name among the entries below makes Add
        /// throw, so a new device needs a name not yet used here.
        /// </summary>
        public static ProductMap BuildRegistry()
        {
            var registry = new ProductMap();
            // NexusDevice already attaches a default FastbootDevice; this call replaces it with a
            // Yaffs2Device and sets RequiresFastboot again.
            registry.Add(NexusDevice("crespo", "Google Nexus S")
                .WithFastbootInstaller(new Yaffs2Device()));

            registry.Add(NexusDevice("crespo4g", "Google Nexus S 4G")
                .WithFastbootInstaller(new Yaffs2Device()));

            // The alternate identifier adds a second ro.product.device and fastboot.product pair,
            // so this entry carries four property pairs in all.
            registry.Add(NexusDevice("maguro", "Google Galaxy Nexus (GSM)", "tuna"));
            registry.Add(NexusDevice("toro", "Google Galaxy Nexus (Verizon)"));
            registry.Add(NexusDevice("toroplus", "Google Galaxy Nexus (Sprint)"));

            registry.Add(NexusDevice("grouper", "Google Nexus 7 (WiFi)"));
            registry.Add(NexusDevice("tilapia", "Google Nexus 7 (GSM)"));
            // GenericDevice attaches no installer, so without this call the definition's installer
            // would stay null; here it gets a FloDevice and RequiresFastboot.
            registry.Add(GenericDevice("flo", "Google Nexus 7 2013 (WiFi)").
                WithFastbootInstaller(new FloDevice()));
            registry.Add(GenericDevice("deb", "Google Nexus 7 2013 (LTE)").
                WithFastbootInstaller(new FloDevice()));

            registry.Add(NexusDevice("mako", "Google Nexus 4"));
            registry.Add(NexusDevice("hammerhead", "Google Nexus 5"));
            registry.Add(NexusDevice("manta", "Google Nexus 10"));
            
            // Samsung Devices

            registry.Add(SamsungDevice("i9100", "Samsung Galaxy S II (Intl)", "GT-I9100")
                .WithHeimdallInstaller(new SamsungCombinedBootDevice()));

            registry.Add(SamsungDevice("i9300", "Samsung Galaxy S III (Intl)", "m0", "GT-I9300"));

            // The firmware checker returns false only when ro.build.version.release starts with
            // "4.0". For example, "4.0.4" gives false, "4.1.2" gives true, and a null value gives
            // true. The next three entries use the same rule.
            registry.Add(SamsungDevice("d2att", "Samsung Galaxy S III (AT&T)", "SGH-I747")
                .WithFirmwareChecker(properties =>
                {
                    var androidVersion = properties["ro.build.version.release"];
                    return (androidVersion == null || !androidVersion.StartsWith("4.0"));
                }));
            
            registry.Add(SamsungDevice("d2spr", "Samsung Galaxy S III (Sprint)", "SPH-L710")
                .WithFirmwareChecker(properties =>
                {
                    var androidVersion = properties["ro.build.version.release"];
                    return (androidVersion == null || !androidVersion.StartsWith("4.0"));
                }));
            
            registry.Add(SamsungDevice("d2tmo", "Samsung Galaxy S III (T-Mobile)", "SGH-T999", "SGH-T999V")
                .WithFirmwareChecker(properties =>
                {
                    var androidVersion = properties["ro.build.version.release"];
                    return (androidVersion == null || !androidVersion.StartsWith("4.0"));
                }));
            
            registry.Add(SamsungDevice("d2usc", "Samsung Galaxy S III (US Cellular)")
                .WithFirmwareChecker(properties =>
                {
                    var androidVersion = properties["ro.build.version.release"];
                    return (androidVersion == null || !androidVersion.StartsWith("4.0"));
                }));

            registry.Add(SamsungDevice("d2cri", "Samsung Galaxy S III (Cricket)"));

            // Both extra identifiers become property pairs of this entry, next to the pairs for
            // its own name.
            registry.Add(SamsungDevice("jfltexx", "Samsung Galaxy S4 (Intl)", "jflte", "jgedlte"));
            registry.Add(SamsungDevice("jfltespr", "Samsung Galaxy S4 (Sprint)"));
            registry.Add(SamsungDevice("jfltecan", "Samsung Galaxy S4 (Canada)"));
            registry.Add(SamsungDevice("jfltecri", "Samsung Galaxy S4 (Cricket)"));
            registry.Add(SamsungDevice("jfltecsp", "Samsung Galaxy S4 (C Spire)"));
            registry.Add(SamsungDevice("jfltetmo", "Samsung Galaxy S4 (T-Mobile)"));
            registry.Add(SamsungDevice("jflteusc", "Samsung Galaxy S4 (US Cellular)"));

            // This replaces the default HeimdallDevice from SamsungDevice with a
            // SamsungCombinedBootDevice, and RequiresHeimdall stays set.
            registry.Add(SamsungDevice("n7000", "Samsung Galaxy Note (Intl)", "GT-N7000")
                .WithHeimdallInstaller(new SamsungCombinedBootDevice())); 

            registry.Add(SamsungDevice("t0lte", "Samsung Galaxy Note II (GSM LTE)"));
            registry.Add(SamsungDevice("n7100", "Samsung Galaxy Note II (GSM)", "t03g"));
            registry.Add(SamsungDevice("t0lteatt", "Samsung Galaxy Note II (AT&T)", "SGH-I317"));
            registry.Add(SamsungDevice("t0ltetmo", "Samsung Galaxy Note II (T-Mobile)"));
            registry.Add(SamsungDevice("l900", "Samsung Galaxy Note II (Sprint)", "SPH-L900", "t0ltespr"));

            // HTC devices

            registry.Add(HtcDevice("m7ul", "HTC One (Unlocked)", "m7", "m7_ul")
                .WithMatcher(p => (p.PropertyEquals("ro.carrier", "COMMON") ||
                                   p.PropertyEquals("ro.carrier", "GOOGLE") ||
                                   p.PropertyEquals("ro.carrier", "Rogers") ||
                                   p.PropertyEquals("ro.carrier", "TELUS") ||
                                   p.PropertyStartsWith("ro.carrier", "H3G-") ||
                                   p.PropertyStartsWith("ro.carrier", "HTC-") ||
                                   p.PropertyStartsWith("ro.carrier", "O2-") ||
                                   p.PropertyStartsWith("ro.carrier", "ORANGE-") ||
                                   p.PropertyStartsWith("ro.carrier", "TIM-") ||
                                   p.PropertyStartsWith("ro.carrier", "VODA-"))));

            // All four entries built with HtcDevice list m7 among their identifiers, and each adds
            // a matcher on carrier properties. The first entry's matcher accepts any of ten exact
            // values or prefixes, and the others accept one of two exact checks. Because
            // FindProduct throws on two matches, these matcher values must stay disjoint when
            // entries are added or changed.
            registry.Add(HtcDevice("m7tmo", "HTC One (T-Mobile)", "m7_tmo", "m7")
                .WithMatcher(p => p.PropertyEquals("ro.boot.carrier", "TMUS") ||
                                  p.PropertyEquals("ro.carrier", "TMUS")));

            registry.Add(HtcDevice("m7att", "HTC One (AT&T)", "m7_att", "m7")
                .WithMatcher(p => p.PropertyEquals("ro.boot.carrier", "ATT") ||
                                  p.PropertyEquals("ro.carrier", "ATT")));

            // Besides the boot carrier, this entry also accepts a device by its home operator
            // property, and it lists five alternate identifiers, the most of the four.
            registry.Add(HtcDevice("m7spr", "HTC One (Sprint)", "m7_spr", "m7_wls", "m7wls", "m7")
                .WithMatcher(p => p.PropertyEquals("ro.boot.carrier", "sprint") ||
                                  p.PropertyEquals("ro.cdma.home.operator.alpha", "sprint")));

            return registry;
        }

        /// <summary>
        /// Each device helper below follows one pattern: set Name and Description, add identifier
        /// pairs first for the name and then for each alternate identifier, and select signed
        /// snapshot builds. They differ only in the installer they attach. An empty alternate list
        /// adds nothing.
        /// </summary>
        private static ProductDefinitionBuilder NexusDevice(string name, string description,
            params string[] alternateIdentifiers)
        {
            var result = new ProductDefinitionBuilder();
            result.Name = name;
            result.Description = description;
            // The builder's constructor already defaults to signed snapshot builds, so that call
            // keeps the default.
            return result
                .WithIdentifierProperty(name)
                .WithIdentifierProperty(alternateIdentifiers)
                .WithSignedSnapshotBuilds()
                .WithFastbootInstaller();
        }

        /// <summary>
        /// Create a builder for a samsung product definition.
        /// </summary>
        /// <param name="name">Product name.</param>
        /// <param name="description">Product display name.</param>
        /// <returns></returns>
        public static ProductDefinitionBuilder SamsungDevice(string name, string description, params string[] alternateIdentifiers)
        {
            // Unlike the other helpers, this one is public. WithHeimdallInstaller with no argument
            // attaches a new HeimdallDevice and sets RequiresHeimdall.
            var result = new ProductDefinitionBuilder();
            result.Name = name;
            result.Description = description;
            return result
                .WithIdentifierProperty(name)
                .WithIdentifierProperty(alternateIdentifiers)
                .WithSignedSnapshotBuilds()
                .WithHeimdallInstaller();
        }

        private static ProductDefinitionBuilder HtcDevice(string name, string description, params string[] alternateIdentifiers)
        {
            var result = new ProductDefinitionBuilder();
            result.Name = name;
            result.Description = description;
            // WithHTCInstaller attaches an HTCDevice and sets RequiresFastboot.
            return result
                .WithIdentifierProperty(name)
                .WithIdentifierProperty(alternateIdentifiers)
                .WithSignedSnapshotBuilds()
                .WithHTCInstaller();
        }

        /// <summary>
        /// Leaves Installer unset and both Requires flags false, so callers chain an installer
        /// method, as both entries that use it do.
        /// </summary>
        private static ProductDefinitionBuilder GenericDevice(string name, string description,
            params string[] alternateIdentifiers)
        {
            var result = new ProductDefinitionBuilder();
            result.Name = name;
            result.Description = description;
            return result
                .WithIdentifierProperty(name)
                .WithIdentifierProperty(alternateIdentifiers)
                .WithSignedSnapshotBuilds();
        }
    }
}
