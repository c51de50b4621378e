/*
 * Tests product lookup and progress-bar mapping against the registry that ProductMap.BuildRegistry
 * returns. Find turns alternating key/value arguments into a property dictionary, as the installer
 * would read them from a phone, and returns the matched product's name or null. The asserts show
 * that matching depends on the property key as well as its value, that carrier properties split
 * one device into several products, and that two matching products throw rather than pick one.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.UI;
using System;
using System.Collections.Generic;
using Xunit;

namespace BRIVABEX.Installer.Tests
{
    public class ProductMapTests
    {
        private static readonly ProductMap registry = ProductMap.BuildRegistry();

        /// <summary>
        /// Arguments are read in pairs, so an odd count throws when i + 1 runs past the end, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static string Find(params string[] keyValues)
        {
            var properties = new Dictionary<string, string>();
            for (int i = 0; i < keyValues.Length; i += 2)
                properties[keyValues[i]] = keyValues[i + 1];
            return registry.FindProduct(properties)?.Name;
        }

        [Fact]
        public void IdentifiersMatchFromAdbOrFastboot()
        {
            Assert.Equal("i9300", Find("ro.product.device", "m0"));
            Assert.Equal("maguro", Find("fastboot.product", "tuna"));
            Assert.Null(Find("ro.product.device", "sprout"));
            // A known identifier under a key the registry does not check still finds nothing.
            Assert.Null(Find("ro.product.model", "mako"));
        }

        [Fact]
        public void HtcCarrierPicksTheProduct()
        {
            Assert.Equal("m7ul", Find("ro.product.device", "m7", "ro.carrier", "HTC-001"));
            Assert.Equal("m7tmo", Find("ro.product.device", "m7", "ro.boot.carrier", "TMUS"));
            Assert.Equal("m7spr", Find("ro.product.device", "m7", "ro.cdma.home.operator.alpha", "sprint"));
            Assert.Null(Find("ro.product.device", "m7", "ro.carrier", "VZW"));
        }

        [Fact]
        public void TwoMatchingProductsAreAmbiguous()
        {
            // TMUS and ATT select two different m7 products at once, so the lookup throws.
            Assert.Throws<InvalidOperationException>(() =>
                Find("ro.product.device", "m7", "ro.carrier", "TMUS", "ro.boot.carrier", "ATT"));
        }

        [Fact]
        public void StepProgressFillsItsPartOfTheBar()
        {
            // A step's 0 to 100 maps into its own slice of the overall bar: 0 gives 10 and 50
            // gives 40, so a linear map would give 70 at 100.
            Assert.Equal(10, ProgressBarSteps.DownloadSystem.ToOverall(0));
            Assert.Equal(40, ProgressBarSteps.DownloadSystem.ToOverall(50));
            Assert.Equal(100, ProgressBarSteps.InstallFlashApps.ToOverall(100));
        }
    }
}
