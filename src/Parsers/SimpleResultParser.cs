/*
 * Base parser that routes both stdout and stderr lines to one DataReceived hook, so subclasses
 * cannot tell the two streams apart. On its own it ignores all output and Result is the type's
 * default. Empty is a shared instance for callers that only need the exit code.
 */
using BRIVABEX.Installer.Engine;

namespace BRIVABEX.Installer.Parsers
{
    public class SimpleResultParser<TResult> : ICommandResultParser<TResult>
    {
        public static readonly ICommandResultParser<TResult> Empty = new SimpleResultParser<TResult>();

        public virtual TResult Result
        {
            get { return default(TResult); }
        }

        public void OutputDataReceived(string data)
        {
            DataReceived(data);
        }

        public void ErrorDataReceived(string data)
        {
            DataReceived(data);
        }

        protected virtual void DataReceived(string data)
        {
            // no-op
        }
    }
}
