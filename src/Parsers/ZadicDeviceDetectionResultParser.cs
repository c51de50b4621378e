/*
 * Maps the quoted name in lines of the form Found USB device: "name" (id) to the text inside the
 * parentheses. The name may be empty, the id stops at the first ")", and a repeated name
 * overwrites.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class ZadicDeviceDetectionResultParser : SimpleResultParser<IDictionary<string, string>>
    {
        private readonly Dictionary<string, string> results = new Dictionary<string, string>();
        private static readonly Regex PARSER = new Regex(@"Found USB device: ""([^""]*)"" \(([^\)]*)\)", RegexOptions.Compiled);

        public override IDictionary<string, string> Result
        {
            get { return results; }
        }

        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                results[match.Groups[1].Value.Trim()] = match.Groups[2].Value.Trim();
            }
        }
    }
}
