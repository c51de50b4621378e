/*
 * Base class for tool wrappers, each of which needs Installer set before use, since the
 * configuration lookup and every Execute overload go through it.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;

namespace BRIVABEX.Installer.Tools
{
    public abstract class ToolBase : ITool
    {
        private DefaultInstaller _installer;

        protected Configuration Config
        {
            get
            {
                return this.Installer.Config;
            }
        }

        public DefaultInstaller Installer
        {
            get
            {
                return this._installer;
            }
            set
            {
                this._installer = value;
            }
        }

        protected ToolBase()
        {
        }
        
        /// <summary>
        /// This call resolves to the string-returning overload below, so the output is captured and
        /// then dropped.
        /// </summary>
        protected void Execute(Tool tool, params string[] args)
        {
            this.Execute(tool, args, -1);
        }

        protected string Execute(Tool tool, string[] args = null, int timeout = -1)
        {
            StringResultParser parser = new StringResultParser();

            // Output is returned only when the exit code is 0, and any other code gives null.
            if (this.Execute<string>(tool, parser, args, timeout) == 0)
            {
                return parser.Result;
            }
            else
            {
                return null;
            }
        }

        protected int Execute<TResult>(Tool tool, ICommandResultParser<TResult> parser, string[] args = null, int timeout = -1)
        {
            // Every tool runs through the installer's Execute, and the overload above treats a
            // result of 0 from it as success.
            return this.Installer.Execute(tool, parser, args, timeout);
        }
    }
}
