/*
 * Takes the first run of 32 or more uppercase hex characters from each line and stacks these runs,
 * one per CRLF-ended line. Result wraps them between start and end marker lines on every read, so
 * with no matches it holds just the two markers.
 */
using BRIVABEX.Installer.Engine;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class AdbOemGetIdentifierTokenParser : SimpleResultParser<string>
    {
        private readonly StringBuilder result = new StringBuilder();
        private static readonly Regex PARSER = new Regex(@"([0-9A-F]{32,})", RegexOptions.Compiled);

        public override string Result
        {
            get { return "<<<< Identifier Token Start >>>>"+ "\r\n" + result.ToString() + "<<<<< Identifier Token End >>>>>" + "\r\n"; }
        }
        
        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                result.Append(match.Groups[1].Value.Trim() + "\r\n");
            }
        }
    }
}
