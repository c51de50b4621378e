/*
 * Builds a serial-to-state map from listing lines. Each line needs a serial of letters, digits,
 * dashes or underscores, then whitespace, then one of six state words at the end of the line. The
 * state word is matched in any case and parsed into DeviceState.
 */
using BRIVABEX.Installer.Engine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class DevicesResultParser : SimpleResultParser<IDictionary<string, DeviceState>>
    {
        private readonly Dictionary<string, DeviceState> results = new Dictionary<string, DeviceState>();
        private static readonly Regex PARSER = new Regex(@"([a-z0-9\-_]+)\s+(device|recovery|offline|unauthorized|fastboot|sideload)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        public override IDictionary<string, DeviceState> Result
        {
            get { return results; }
        }
    
        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                var serial = match.Groups[1].Value;
                var state = match.Groups[2].Value;
                // The indexer is used, so a later line for the same serial replaces the earlier
                // state.
                results[serial] = (DeviceState)Enum.Parse(typeof(DeviceState), state, true);
            }
        }
    }
}
