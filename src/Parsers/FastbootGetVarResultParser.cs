/*
 * Reads "(bootloader) name: value" lines into a dictionary whose keys carry a "fastboot." prefix.
 * For example, "(bootloader) product: foo" becomes "fastboot.product" with the value "foo". A
 * repeated name overwrites the earlier value.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class FastbootGetVarResultParser : SimpleResultParser<IDictionary<string, string>>
    {
        private readonly Dictionary<string, string> results = new Dictionary<string, string>();
        private static readonly Regex PARSER = new Regex(@"\(bootloader\)\s+([\w_:-]+):\s+(.+)", RegexOptions.Compiled);

        public override IDictionary<string, string> Result
        {
            get { return results; }
        }
    
        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                results["fastboot." + match.Groups[1].Value.Trim()] = match.Groups[2].Value.Trim();
            }
        }
    }
}
