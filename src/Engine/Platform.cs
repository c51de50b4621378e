/*
 * Runs the external command-line tools as hidden child processes, resolving each Tool value to a
 * file under the configured tools folder. Execute streams every non-empty stdout and stderr line
 * to a parser as it arrives and keeps them for the log, then returns the exit code. Callers read
 * the parsed result from their own parser afterwards. The constructor also makes sure the
 * downloads folder exists.
 */
using BRIVABEX.Installer.Logging;
using BRIVABEX.Installer.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BRIVABEX.Installer.Engine
{
	public class Platform
	{
		private readonly IDictionary<Tool, string> tools;
		private readonly Configuration config;
		private readonly ILogger logger = Logging.Logger.GetCurrentClassLogger();

		public Platform(Configuration config)
		{
            this.config = config;
			tools = BuildTools(config.PlatformType);

            Directory.CreateDirectory(config.DownloadsPath);
		}

		/// <summary>
		/// Outside Windows only adb, fastboot and heimdall are mapped. GetTool for WdiSimple or
		/// Zadic therefore throws KeyNotFoundException there.
		/// </summary>
		private static IDictionary<Tool, string> BuildTools(PlatformType platformType)
        {
            if (platformType == PlatformType.Windows)
            {
                return new Dictionary<Tool, string>
				{
					{ Tool.Adb, "adb.exe" },
					{ Tool.Fastboot, "fastboot.exe" },
					{ Tool.Heimdall, "heimdall.exe" },
                    { Tool.WdiSimple, "wdi-simple.exe" },
                    { Tool.Zadic, "zadic.exe" }
				};
            }
            else
            {
			    return new Dictionary<Tool, string>
				{
					{ Tool.Adb, "adb" },
					{ Tool.Fastboot, "fastboot" },
					{ Tool.Heimdall, "heimdall" }
				};
            }
		}

		/// <summary>
		/// A timeout of zero or less waits indefinitely. A positive timeout kills the process and
		/// throws TimeoutException once it expires.
		/// </summary>
		public int Execute<TResult>(Tool tool, ICommandResultParser<TResult> parser, string[] args = null, int timeout = -1)
		{
			if (parser == null)
				throw new ArgumentNullException("parser");

			using Process process = new Process();
			string path = GetTool(tool);
			string arguments = GetArguments(args);
			process.StartInfo = new ProcessStartInfo(path, arguments)
			{
				CreateNoWindow = true,
				ErrorDialog = false,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			// Locked because the two output handlers can run on different threads.
			var output = new List<string>();
			process.OutputDataReceived += (s, e) =>
			{
				if (!string.IsNullOrEmpty(e.Data)) {
					lock (output) output.Add("stdout: " + e.Data);
					parser.OutputDataReceived(e.Data);
				}
			};
			process.ErrorDataReceived += (s, e) =>
			{
				if (!string.IsNullOrEmpty(e.Data)) {
					lock (output) output.Add("stderr: " + e.Data);
					parser.ErrorDataReceived(e.Data);
				}
			};

			logger.Info("Command started", new { path, args, timeout });
			var stopwatch = new Stopwatch();
			stopwatch.Start();

			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			// Closing stdin right away means a tool that reads input sees end of input instead of
			// waiting.
			process.StandardInput.Close();

			if (timeout > 0)
			{
				if (!process.WaitForExit(timeout))
				{
					process.Kill();
					logger.Error("Command timed out", new { path, args, timeout });

					throw new TimeoutException();
				}
			}

			// The parameterless WaitForExit also waits for the redirected asynchronous output to
			// drain, so the parser has seen every line before the exit code is returned.
			process.WaitForExit();

			stopwatch.Stop();

			var exitCode = process.ExitCode;
			logger.Info("Command finished", new { path, args, timeout, duration = stopwatch.ElapsedMilliseconds, output, exitCode });

			return exitCode;
		}

		private string GetTool(Tool tool)
		{
			return Path.Combine(config.ToolsPath, tools[tool]);
		}

		/// <summary>
		/// Joins the arguments with spaces and quotes only those containing a space. For example,
		/// {"push", "my file.zip", "/sdcard/"} becomes: push "my file.zip" /sdcard/. Null or empty
		/// input gives "".
		/// </summary>
		public static string GetArguments(string[] args)
		{
			if (args == null || args.Length == 0)
				return "";

			StringBuilder arguments = new StringBuilder();
			for (int i = 0; i < args.Length; i++)
			{
				if (i != 0) arguments.Append(" ");

				var arg = args[i];
				if (arg.Contains(" "))
					arguments.Append("\"").Append(arg).Append("\"");
				else
					arguments.Append(arg);
			}

			return arguments.ToString();
		}
	}
}
