using BRIVABEX.Installer.Engine;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace BRIVABEX.Installer.Tests
{
    /// <summary>
    /// Runs the built installer as its own process against the stand-ins in stubs/, as the README's
    /// run does: the web stand-in reached through http_proxy and a scratch copy of a phone file.
    /// </summary>
    public static class StandIns
    {
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// Lazy defaults to thread-safe creation, so tests running in parallel start only one
        /// shared server, and only on first use.
        /// </summary>
        private static readonly Lazy<string> proxy = new Lazy<string>(() => StartServer(Path.Combine(Stubs, "data")));

        public static string Proxy
        {
            get { return proxy.Value; }
        }

        public class Run
        {
            /// <summary>
            /// Temporary folder holding phone.json, installer.json and whatever prepare adds.
            /// Output holds the installer's stdout and Log its stderr.
            /// </summary>
            public string Folder;
            public string Output;
            public string Log;
            public JObject Phone;
            public JObject PhoneBefore;
        }

        private static string FindStubs()
        {
            var folder = AppContext.BaseDirectory;
            // Walks up from the test binaries until a parent holds stubs. If none does, folder
            // becomes null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        /// <summary>
        /// Starts server.py on a free port with the given data folder; it stops with the tests.
        /// </summary>
        public static string StartServer(string data)
        {
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Stubs, "server.py"));
            // Port 0 lets the script choose a free port, which it prints as its first stdout line.
            start.ArgumentList.Add("0");
            start.ArgumentList.Add(data);
            var server = Process.Start(start);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
            // Draining stderr keeps a full pipe from stalling the server.
            server.BeginErrorReadLine();
            return "http://127.0.0.1:" + server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Runs the installer on a copy of stubs/devices/device.json, typing input at its prompts.
        /// </summary>
        public static Run Install(string device, string input, string platform = "Osx", string proxy = null, Action<string> prepare = null)
        {
            var run = new Run { Folder = Directory.CreateTempSubdirectory().FullName };
            var phone = Path.Combine(run.Folder, "phone.json");
            File.Copy(Path.Combine(Stubs, "devices", device + ".json"), phone);
            run.PhoneBefore = JObject.Parse(File.ReadAllText(phone));
            var settings = Path.Combine(run.Folder, "installer.json");
            File.WriteAllText(settings, new JObject
            {
                ["ToolsPath"] = Path.Combine(Stubs, "tools"),
                ["ResourcesPath"] = Path.Combine(Stubs, "..", "src", "resources"),
                ["DownloadsPath"] = "downloads",
                ["AndroidRSAKeyPath"] = Stubs,
                ["PlatformType"] = platform,
                ["UpdateService"] = true,
                ["UpdateServiceUrl"] = "http://update.example/api/v1/installer/latest"
            }.ToString());
            // Runs after the settings are written and before launch, so it can replace or add
            // files the installer will read.
            prepare?.Invoke(run.Folder);

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(typeof(DefaultInstaller).Assembly.Location);
            start.ArgumentList.Add(settings);
            start.Environment["STANDIN_PHONE"] = phone;
            start.Environment["http_proxy"] = proxy ?? Proxy;
            using (var process = Process.Start(start))
            {
                var log = new StringBuilder();
                // The handler runs on another thread, hence the lock. The final event carries null
                // Data, which adds an empty line.
                process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                // Reading stdout starts before input is written, so a full output pipe can't block
                // the child while the test writes.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing stdin ends the scripted answers, so prompts past the input read end of
                // stream.
                process.StandardInput.Close();
                if (!process.WaitForExit(240 * 1000))
                    process.Kill(true);
                // The wait without a timeout also waits for the redirected streams to finish, so
                // output and log are complete when read.
                process.WaitForExit();
                run.Output = output.Result;
                run.Log = log.ToString();
                Assert.True(process.ExitCode == 0, "The installer did not finish:\n" + run.Output);
            }
            run.Phone = JObject.Parse(File.ReadAllText(phone));
            return run;
        }

        /// <summary>
        /// The package the web stand-in serves at the path ending with the given name.
        /// </summary>
        public static string Package(string name)
        {
            var packages = JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "data", "packages.json")));
            // Single throws unless exactly one served path ends with name.
            return (string)packages.Properties().Single(p => p.Name.EndsWith(name)).Value;
        }

        public static string Served(string name)
        {
            // Hash of the package text as UTF-8, in lowercase hex to match Md5's form.
            return Md5(Encoding.UTF8.GetBytes(Package(name)));
        }

        public static string Md5(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }

        public static string CacheImage
        {
            get { return Md5(File.ReadAllBytes(Path.Combine(Stubs, "..", "src", "resources", "recovery_cache.img"))); }
        }
    }
}
