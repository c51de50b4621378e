/*
 * Implements ILogger by writing each entry as one text line on standard error, with any data
 * object serialised by Json.NET. GetCurrentClassLogger names each new logger after the calling
 * class, read from the stack.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BRIVABEX.Installer.Logging
{
    /// <summary>
    /// Writes one line per entry on standard error: level, class, message and data as JSON.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// A logger named after the class whose code calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the method that called this one. NoInlining keeps this method as its own
            // frame, so frame 1 is not shifted to the caller's caller.
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.FullName);
        }

        public void Info(string message, object data = null)
        {
            Write("INFO", message, data);
        }

        public void Warn(string message, object data = null)
        {
            Write("WARN", message, data);
        }

        public void Error(string message, object data = null)
        {
            Write("ERROR", message, data);
        }

        public void Fatal(string message, object data = null)
        {
            Write("FATAL", message, data);
        }

        public void ErrorException(string message, Exception exception)
        {
            // Only the exception's ToString text is logged, which includes its type, message and
            // stack trace. A null exception throws here.
            Write("ERROR", message, new { exception = exception.ToString() });
        }

        private void Write(string level, string message, object data)
        {
            // With no data, nothing follows the message. Otherwise a space and the JSON follow, so
            // data new { x = 1 } ends the line with {"x":1}.
            var json = data == null ? "" : " " + JsonConvert.SerializeObject(data);
            Console.Error.WriteLine("{0} {1} {2}{3}", level, name, message, json);
        }
    }
}
