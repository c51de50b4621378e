using System;
using System.Collections.Generic;

namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Answers questions about a device from its getprop properties.
    /// </summary>
    public class PropertiesHelper
    {
        private static readonly Version RSA_KEY_EXCHANGE_RELEASE = new Version(4, 2, 2);

        private readonly IDictionary<string, string> properties;

        public PropertiesHelper(IDictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Android 4.2.2 and later only talk to an adb whose key the user authorised.
        /// </summary>
        public bool RequiresRSAKeyExchange
        {
            get
            {
                string release;
                Version version;
                if (!properties.TryGetValue("ro.build.version.release", out release))
                    return false;

                // "10" alone is not a Version; it is read as "10.0".
                if (!Version.TryParse(release.Contains(".") ? release : release + ".0", out version))
                    return false;

                return version >= RSA_KEY_EXCHANGE_RELEASE;
            }
        }
    }
}
