/*
 * Accumulates each line, trimmed and newline-terminated, from both streams in arrival order.
 * Execute has already dropped empty lines.
 */
using System;
using System.Text;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class StringResultParser : SimpleResultParser<string>
    {
        private StringBuilder builder = new StringBuilder();

        public override string Result
        {
            get { return builder.ToString(); }
        }

        protected override void DataReceived(string data)
        {
            builder.AppendLine(data.Trim());
        }
    }
}
