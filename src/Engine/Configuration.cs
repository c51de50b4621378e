/*
 * Holds the installer's settings, read from a JSON file by Load, which deserialises them with
 * Json.NET and then turns the four path settings into absolute paths. Properties with initialisers
 * keep their defaults when the file leaves them out, because the deserialiser sets only the keys
 * that are present.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace BRIVABEX.Installer.Engine
{
    public class Configuration
    {
        public string DownloadsPath { get; set; }

        public string ResourcesPath { get; set; }

        public string ToolsPath { get; set; }

        /// <summary>
        /// The folder holding adb's adbkey.pub.
        /// </summary>
        public string AndroidRSAKeyPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android");

        /// <summary>
        /// Any platform other than Windows is treated as Osx.
        /// </summary>
        public PlatformType PlatformType { get; set; } = OperatingSystem.IsWindows() ? PlatformType.Windows : PlatformType.Osx;

        public bool UpdateService { get; set; }

        public string UpdateServiceUrl { get; set; }

        /// <summary>
        /// Reads the settings file; relative paths are taken from the settings file's folder.
        /// </summary>
        public static Configuration Load(string path)
        {
            var config = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(path));
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // GetFullPath with a base folder leaves an absolute path unchanged. A key missing from
            // the file leaves its path null, and a null path throws here, so DownloadsPath,
            // ResourcesPath and ToolsPath must be in the file.
            config.DownloadsPath = Path.GetFullPath(config.DownloadsPath, folder);
            config.ResourcesPath = Path.GetFullPath(config.ResourcesPath, folder);
            config.ToolsPath = Path.GetFullPath(config.ToolsPath, folder);
            config.AndroidRSAKeyPath = Path.GetFullPath(config.AndroidRSAKeyPath, folder);
            return config;
        }
    }
}
