/*
 * Turns percentages in sideload output into installer progress updates. For example, a line
 * containing "(~47%)" reports 47. Only the first number followed by % on a line counts, and Result
 * stays null.
 */
using BRIVABEX.Installer.Engine;
using System.Text.RegularExpressions;

namespace BRIVABEX.Installer.Parsers
{
    public class AdbSideloadResultParser : SimpleResultParser<object>
    {
        private static readonly Regex PARSER = new Regex(@"(\d+)%", RegexOptions.Compiled);
        private readonly DefaultInstaller installer;

        public AdbSideloadResultParser(DefaultInstaller installer)
        {
            this.installer = installer;
        }

        protected override void DataReceived(string data)
        {
            var match = PARSER.Match(data);

            if (match.Success)
            {
                var progress = int.Parse(match.Groups[1].Value);
                installer.UpdateProgress(progress);
            }
        }
    }
}
