/*
 * Feeds recorded tool output to each parser and checks Result: device lists, fastboot variables,
 * getprop properties, an identifier token, success or failure, and USB devices found.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using System.Collections.Generic;
using Xunit;

namespace BRIVABEX.Installer.Tests
{
    /// <summary>
    /// The parsers fed lines as adb, fastboot and zadic print them.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// Every line is sent to ErrorDataReceived only, so these tests exercise the parsers
        /// through the error stream alone.
        /// </summary>
        private static TResult Parse<TResult>(SimpleResultParser<TResult> parser, params string[] lines)
        {
            foreach (var line in lines)
                parser.ErrorDataReceived(line);
            return parser.Result;
        }

        [Fact]
        public void DevicesFromAdbAndFastbootShareOneMap()
        {
            // The header line and the daemon line are dropped. Each serial maps to its state,
            // whether it was listed by adb or by fastboot.
            var devices = Parse(new DevicesResultParser(),
                "List of devices attached",
                "0123456789ABCDEF\tdevice",
                "emulator-5554\tunauthorized",
                "HT35SW901234\tfastboot",
                "* daemon started successfully *");

            Assert.Equal(new Dictionary<string, DeviceState>
            {
                { "0123456789ABCDEF", DeviceState.Device },
                { "emulator-5554", DeviceState.Unauthorized },
                { "HT35SW901234", DeviceState.Fastboot }
            }, devices);
        }

        [Fact]
        public void GetVarAndGetPropBecomeProperties()
        {
            // Fastboot variables are stored under a "fastboot." prefix. The Done line and the
            // timing line add no entries.
            var variables = Parse(new FastbootGetVarResultParser(),
                "(bootloader) version-bootloader: MAKOZ30d",
                "(bootloader) unlocked: no",
                "all: Done!",
                "finished. total time: 0.053s");
            // A property with an empty value, as in the third line, is left out of the result.
            var properties = Parse(new AdbGetPropResultParser(),
                "[ro.product.device]: [mako]",
                "[ro.build.version.release]: [4.4.2]",
                "[ro.boot.carrier]: []");

            Assert.Equal(new Dictionary<string, string>
            {
                { "fastboot.version-bootloader", "MAKOZ30d" },
                { "fastboot.unlocked", "no" }
            }, variables);
            Assert.Equal(new Dictionary<string, string>
            {
                { "ro.product.device", "mako" },
                { "ro.build.version.release", "4.4.2" }
            }, properties);
        }

        [Fact]
        public void IdentifierTokenKeepsOnlyTheHexLines()
        {
            // Lines with the (bootloader) prefix are kept with the prefix removed, and each ends
            // with CRLF. The OKAY line is dropped.
            var token = Parse(new AdbOemGetIdentifierTokenParser(),
                "(bootloader) <<<< Identifier Token Start >>>>",
                "(bootloader) 86BBD96A9F5FA7E58E25496D3DFFB1F8",
                "(bootloader) 0B2C5F8E0A3D6E1F47AB9C2D3E4F5A6B",
                "(bootloader) <<<<< Identifier Token End >>>>>",
                "OKAY [  0.016s]");

            Assert.Equal("<<<< Identifier Token Start >>>>\r\n86BBD96A9F5FA7E58E25496D3DFFB1F8\r\n" +
                "0B2C5F8E0A3D6E1F47AB9C2D3E4F5A6B\r\n<<<<< Identifier Token End >>>>>\r\n", token);
        }

        [Fact]
        public void AnyFailedLineFailsTheCommand()
        {
            // A single FAILED line makes the result false, even after a normal sending line.
            Assert.True(Parse(new SuccessFailResultParser(), "sending 'recovery' (6144 KB)...", "OKAY [  0.210s]"));
            Assert.False(Parse(new SuccessFailResultParser(), "sending 'recovery' (6144 KB)...", "FAILED (remote: not allowed)"));
        }

        [Fact]
        public void ZadicListsNameAndIds()
        {
            // Each quoted name maps to the id pair in parentheses. The Done line adds no entry.
            var found = Parse(new ZadicDeviceDetectionResultParser(),
                "Found USB device: \"Gadget Serial\" (04E8:685D)",
                "Found USB device: \"USB Input Device\" (046D:C52B)",
                "Done.");

            Assert.Equal("04E8:685D", found["Gadget Serial"]);
            Assert.Equal(2, found.Count);
        }
    }
}
