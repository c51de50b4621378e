/*
 * End-to-end install runs, one test class per device flow. Each run types the install word, then
 * Enter for the prompt that follows. Each then checks the phone's final JSON: lock state,
 * partition contents as the MD5 of the served file, sideloaded packages in order, wiped
 * partitions, and recovery command arguments.
 */
using BRIVABEX.Installer.Properties;
using System.Linq;
using Xunit;
using static BRIVABEX.Installer.Tests.StandIns;

namespace BRIVABEX.Installer.Tests
{
    // One class per install flow, so that the flows run in parallel.

    public class NexusFourInstall
    {
        [Fact]
        public void OemUnlocksThenFlashesRecoverySideloadsAndWipes()
        {
            // The empty second line answers the next prompt, which only waits for Enter.
            var run = Install("mako", "install\n\n");

            Assert.Contains("OemUnlock", run.Output);
            Assert.False((bool)run.Phone["locked"]);
            Assert.Equal(Served("-mako.img"), (string)run.Phone["partitions"]["recovery"]);
            // The cache partition receives the prepared cache image rather than being erased.
            Assert.Equal(CacheImage, (string)run.Phone["partitions"]["cache"]);
            // The OS package is sideloaded first, then the system apps.
            Assert.Equal(new[] { Served("20131210-SNAPSHOT-mako.zip"), Served("gapps-kk-20131208-signed.zip") },
                run.Phone["sideloaded"].Values<string>());
            // Only data is wiped in this flow, because cache was flashed with an image.
            Assert.Equal(new[] { "data" }, run.Phone["wiped"].Values<string>());
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }

    public class Nexus7Install
    {
        [Fact]
        public void ReadsLockStateAndSkipsOemUnlock()
        {
            var run = Install("flo", "install\n\n");

            // The lock state read from the bootloader lets this flow skip the OemUnlock step.
            Assert.DoesNotContain("OemUnlock", run.Output);
            Assert.Equal(Served("-flo.img"), (string)run.Phone["partitions"]["recovery"]);
            Assert.Equal(2, run.Phone["sideloaded"].Count());
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }

    public class NexusSInstall
    {
        [Fact]
        public void ErasesYaffs2CacheAndStartsSideloadWithCacheWipe()
        {
            var run = Install("crespo", "install\n\n");

            // Yaffs2Device erases cache and starts sideload with --wipe_cache, so cache is wiped
            // as well as data.
            Assert.Equal("erased", (string)run.Phone["partitions"]["cache"]);
            Assert.Equal(new[] { "--headless", "--wipe_cache", "--sideload" }, run.Phone["commands"][0].Values<string>());
            Assert.Equal(new[] { "cache", "data" }, run.Phone["wiped"].Values<string>());
            // The second sideloaded package is a different system-apps package from the one the
            // other flows use.
            Assert.Equal(Served("gapps-jb-20130813-signed.zip"), (string)run.Phone["sideloaded"][1]);
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }

    public class HtcOneInstall
    {
        [Fact]
        public void FlashesTokenFromUnlockServiceAfterLockedFlashIsRefused()
        {
            var run = Install("m7", "install\n\n");

            // The refused flash shows up only in the log. The flow then goes through the unlock
            // screen and flashes recovery once the phone is unlocked.
            Assert.Contains("FAILED (remote: not allowed in locked state)", run.Log);
            Assert.Contains(Resources.StatusHTCUnlock, run.Output);
            Assert.False((bool)run.Phone["locked"]);
            Assert.Equal(Served("-m7ul.img"), (string)run.Phone["partitions"]["recovery"]);
            Assert.Equal(2, run.Phone["sideloaded"].Count());
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }

    public class GalaxyS3Install
    {
        [Fact]
        public void FlashesRecoveryAndCacheWithHeimdallInDownloadMode()
        {
            var run = Install("i9300", "install\n\n");

            // In this flow the partition keys are upper case, RECOVERY and CACHE.
            Assert.Equal(Served("-i9300.img"), (string)run.Phone["partitions"]["RECOVERY"]);
            Assert.Equal(CacheImage, (string)run.Phone["partitions"]["CACHE"]);
            Assert.Equal(2, run.Phone["sideloaded"].Count());
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }

    public class GalaxyNoteWindowsInstall
    {
        [Fact]
        public void LeavesDownloadModeThenInstallsDriverAndFlashesKernel()
        {
            // The Windows platform adds a driver step to this flow.
            var run = Install("n7000", "install\n\n", platform: "Windows");

            Assert.Contains("close-pc-screen", run.Log);
            Assert.Equal("1", (string)run.Phone["driver"]);
            // The recovery image lands in KERNEL, the partition name SamsungCombinedBootDevice
            // gives for recovery.
            Assert.Equal(Served("-n7000.img"), (string)run.Phone["partitions"]["KERNEL"]);
            Assert.Equal(CacheImage, (string)run.Phone["partitions"]["CACHE"]);
            Assert.Equal(2, run.Phone["sideloaded"].Count());
            Assert.Contains(Resources.StatusFinished, run.Output);
        }
    }
}
