/*
 * Starts as true and turns false for good once any line contains "failed" in any letter case. No
 * later line sets it back.
 */
using System;

namespace BRIVABEX.Installer.Parsers
{
    public sealed class SuccessFailResultParser : SimpleResultParser<bool>
    {
        private bool success = true;

        public override bool Result
        {
            get { return success; }
        }

        protected override void DataReceived(string data)
        {
            if (data.ToLower().Contains("failed")) {
                success = false;
            }
        }
    }
}
