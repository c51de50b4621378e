/*
 * Collects whatever follows the first "package:" on each line, trimmed, in output order.
 * Duplicates are kept and lines without the prefix are ignored.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class AdbPackagesResultParser : SimpleResultParser<IList<string>>
    {
        private readonly List<string> results = new List<string>();
        private static readonly Regex PARSER = new Regex(@"package:(.+)", RegexOptions.Compiled);

        public override IList<string> Result
        {
            get { return results; }
        }
    
        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                results.Add(match.Groups[1].Value.Trim());
            }
        }
    }
}
