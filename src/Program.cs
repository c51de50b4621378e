/*
 * The entry point loads the settings, connects the console front end to a new event bus, then runs
 * the installer once with a fresh session id.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.EventBus;
using BRIVABEX.Installer.UI;
using System;
using System.IO;

namespace BRIVABEX.Installer
{
    public static class Program
    {
        /// <summary>
        /// The settings file is the first argument, else installer.json beside the program.
        /// </summary>
        public static void Main(string[] args)
        {
            var settings = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "installer.json");
            var config = Configuration.Load(settings);
            var eventBus = new InProcessEventBus();
            // The front end is reached only through its subscriptions on the bus. It must
            // subscribe before Start so that no message is missed.
            new ConsoleFrontEnd(eventBus);
            var platform = new Platform(config);
            new DefaultInstaller(config, platform, eventBus, Guid.NewGuid()).Start();
        }
    }
}
