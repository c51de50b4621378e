/*
 * Wraps the heimdall command-line tool and judges each command's outcome by searching its text
 * output for a fixed phrase, not by the exit code.
 */
using BRIVABEX.Installer.Parsers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVABEX.Installer.Tools
{
    public sealed class Heimdall : ToolBase
    {
        public Heimdall()
        {
        }

        public bool DetectDevice()
        {
            StringResultParser parser = new StringResultParser();
            this.Execute(Tool.Heimdall, parser, new string[] { "detect" });
            return parser.Result.Contains("Device detected");
        }

        public bool ClosePCScreen()
        {
            StringResultParser parser = new StringResultParser();
            this.Execute(Tool.Heimdall, parser, new string[] { "close-pc-screen" });
            return parser.Result.Contains("Rebooting device");
        }

        /// <summary>
        /// Each entry becomes a --NAME path pair, so {RECOVERY: r.img, CACHE: c.img} yields flash
        /// --RECOVERY r.img --CACHE c.img, with the pairs in the dictionary's enumeration order.
        /// </summary>
        public bool Flash(Dictionary<string, string> partitions)
        {
            List<string> args = new List<string>();
            args.Add("flash");

            foreach (var kv in partitions)
            {
                args.Add(String.Format("--{0}", kv.Key));
                args.Add(kv.Value);
            }

            StringResultParser parser = new StringResultParser();
            this.Execute(Tool.Heimdall, parser, args.ToArray());
            
            // The match on the success phrase is case-sensitive, and any other output counts as
            // failure.
            return parser.Result.Contains("upload successful");
        }
    }
}
