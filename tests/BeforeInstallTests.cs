/*
 * Runs the whole installer through Install with a device code and typed input, then checks the
 * console output and compares the phone's JSON before and after the run. Each test covers a point
 * where the installer must stop or skip work before flashing: an unknown or unsupported device, an
 * update notice, a build list without system apps, a cancelled prompt, and files already
 * downloaded. JToken.DeepEquals on PhoneBefore and Phone shows that the recorded phone state is
 * unchanged.
 */
using BRIVABEX.Installer.Properties;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using Xunit;
using static BRIVABEX.Installer.Tests.StandIns;

namespace BRIVABEX.Installer.Tests
{
    /// <summary>
    /// What the installer checks and downloads before it touches the phone, and where it stops.
    /// </summary>
    public class BeforeInstallTests
    {
        [Fact]
        public void UnknownPhoneIsUnsupported()
        {
            // A lone newline answers a prompt with an empty line, which is not the install word.
            var run = Install("unknown", "\n");

            Assert.Contains("DeviceUnsupported", run.Output);
            Assert.True(JToken.DeepEquals(run.PhoneBefore, run.Phone));
        }

        [Fact]
        public void IceCreamSandwichOnD2attIsUnsupportedFirmware()
        {
            var run = Install("d2att", "\n");

            Assert.Contains("FirmwareUnsupported", run.Output);
            // The firmware check stops the run before any download, so no downloading status
            // appears.
            Assert.DoesNotContain(Resources.StatusDownloading, run.Output);
            Assert.True(JToken.DeepEquals(run.PhoneBefore, run.Phone));
        }

        [Fact]
        public void NewerVersionFromUpdateServiceStopsTheInstaller()
        {
            var data = Directory.CreateTempSubdirectory().FullName;
            // A latest_version higher than the installer's own makes it report UpdateInstaller
            // before device detection starts.
            File.WriteAllText(Path.Combine(data, "latest.json"), "{\"latest_version\": \"9.9.9.9\"}");

            var run = Install("mako", "\n", proxy: StartServer(data));

            Assert.Contains("UpdateInstaller", run.Output);
            Assert.DoesNotContain(Resources.DetectDevice, run.Output);
        }

        [Fact]
        public void BuildWithoutSystemAppsFailsInsteadOfRetrying()
        {
            var data = Directory.CreateTempSubdirectory().FullName;
            // Copies each data file, replacing build-11- with build-8-, so the build list points
            // at a build that the test expects to have no system apps.
            foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "data")))
                File.WriteAllText(Path.Combine(data, Path.GetFileName(file)), File.ReadAllText(file).Replace("build-11-", "build-8-"));

            var run = Install("mako", "\n", proxy: StartServer(data));

            // FlashFailed without DownloadFailed shows that the missing apps end the run at once,
            // not through the download failure screen.
            Assert.Contains(Resources.FlashFailed, run.Output);
            Assert.DoesNotContain(Resources.DownloadFailed, run.Output);
            Assert.True(JToken.DeepEquals(run.PhoneBefore, run.Phone));
        }

        [Fact]
        public void AnswerOtherThanInstallLeavesPhoneUntouched()
        {
            // Any answer other than the install word cancels at BeginInstall, before recovery is
            // installed.
            var run = Install("mako", "not now\n");

            Assert.Contains(Resources.BeginInstall, run.Output);
            Assert.DoesNotContain(Resources.StatusInstallingDescriptionRecovery, run.Output);
            Assert.True(JToken.DeepEquals(run.PhoneBefore, run.Phone));
        }

        [Fact]
        public void StaleDownloadIsReplacedAndGoodOneKept()
        {
            // Filled in by the prepare callback with the download folder that it creates.
            var downloads = "";
            var run = Install("mako", "\n", prepare: folder =>
            {
                downloads = Directory.CreateDirectory(Path.Combine(folder, "downloads", "mako")).FullName;
                // A recovery.img with the wrong content must be downloaded again, while a
                // system.zip that holds the served package must be kept.
                File.WriteAllText(Path.Combine(downloads, "recovery.img"), "stale");
                File.WriteAllText(Path.Combine(downloads, "system.zip"), Package("20131210-SNAPSHOT-mako.zip"));
            });

            // Recovery now matches the served file's MD5. The OS download is skipped, but the
            // system apps are still downloaded.
            Assert.Equal(Served("-mako.img"), Md5(File.ReadAllBytes(Path.Combine(downloads, "recovery.img"))));
            Assert.DoesNotContain(Resources.StatusDownloadingDescriptionOS, run.Output);
            Assert.Contains(Resources.StatusDownloadingDescriptionSystemApps, run.Output);
        }
    }
}
