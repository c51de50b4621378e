/*
 * The logging contract: four levels that take a message and an optional data object, plus an error
 * entry built from an exception.
 */
using System;

namespace BRIVABEX.Installer.Logging
{
    public interface ILogger
    {
        void Info(string message, object data = null);

        void Warn(string message, object data = null);

        void Error(string message, object data = null);

        void Fatal(string message, object data = null);

        void ErrorException(string message, Exception exception);
    }
}
