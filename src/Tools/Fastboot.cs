/*
 * Wraps the fastboot command-line tool for the installer. Devices lists the attached devices,
 * optionally into a caller's parser so that DeviceMonitor can merge them with adb's list. Every
 * other command is pinned to Installer.Serial with -s. Results come from parsers: flash, format
 * and erase report success through SuccessFailResultParser, getvar all fills a property map, and
 * oem returns text or a type parsed by the caller's parser. Reboot and Boot throw their output
 * away.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using System;
using System.Collections.Generic;

namespace BRIVABEX.Installer.Tools
{
    public sealed class Fastboot : ToolBase
    {
        public Fastboot()
        {
        }

        /// <summary>
        /// A null parser is replaced by a new one, while passing a shared parser adds these devices
        /// to what it already holds.
        /// </summary>
        public IDictionary<string, DeviceState> Devices(DevicesResultParser parser = null)
        {
            if (parser == null)
            {
                parser = new DevicesResultParser();
            }

            this.Execute(Tool.Fastboot, parser, new string[] { "devices" });

            return parser.Result;
        }

        public IDictionary<string, string> GetProperties()
        {
            FastbootGetVarResultParser varParser = new FastbootGetVarResultParser();

            // Each call reads all variables in one query and returns the whole map.
            this.Execute(Tool.Fastboot, varParser, new string[] { "-s", this.Installer.Serial, "getvar", "all" });

            return varParser.Result;
        }

        /// <summary>
        /// Runs a full getvar all on every call, and a missing key gives defaultValue, which is why
        /// FastbootDevice and FloDevice treat a missing lock property as locked.
        /// </summary>
        public string GetProperty(string property, string defaultValue = null)
        {
            IDictionary<string, string> properties = this.GetProperties();
            String value;
            if (!properties.TryGetValue(property, out value))
                value = defaultValue;
            return value;
        }

        public void Reboot()
        {
            this.Execute(Tool.Fastboot, "-s", this.Installer.Serial, "reboot");
        }

        public void Boot(string fileName)
        {
            this.Execute(Tool.Fastboot, "-s", this.Installer.Serial, "boot", fileName);
        }
                
        /// <summary>
        /// The result comes from the parser's reading of the output, not from the process exit
        /// code, which is ignored.
        /// </summary>
        public bool Flash(string partition, string fileName)
        {
            SuccessFailResultParser parser = new SuccessFailResultParser();
            this.Execute(Tool.Fastboot, parser, new string[] { "-s", this.Installer.Serial, "flash", partition, fileName });
            return parser.Result;
        }

        public bool Format(string partition)
        {
            SuccessFailResultParser parser = new SuccessFailResultParser();
            this.Execute(Tool.Fastboot, parser, new string[] { "-s", this.Installer.Serial, "format", partition });
            return parser.Result;
        }

        public bool Erase(string partition)
        {
            SuccessFailResultParser parser = new SuccessFailResultParser();
            this.Execute(Tool.Fastboot, parser, new string[] { "-s", this.Installer.Serial, "erase", partition });
            return parser.Result;
        }

        public string Oem(string command)
        {
            StringResultParser parser = new StringResultParser();
            this.Execute(Tool.Fastboot, parser, new string[] { "-s", this.Installer.Serial, "oem", command });
            return parser.Result;
        }

        /// <summary>
        /// Lets callers supply their own parser, as HTCDevice does to pull the identifier token out
        /// of the oem output.
        /// </summary>
        public TResult Oem<TResult>(string command, ICommandResultParser<TResult> parser)
        {
            this.Execute(Tool.Fastboot, parser, new string[] { "-s", this.Installer.Serial, "oem", command });
            return parser.Result;
        }
    }
}
