/*
 * Checks how HttpClient handles failure. A digest mismatch throws HttpClientException and leaves
 * no file behind, and an error status from GetJson throws the same exception type.
 */
using BRIVABEX.Installer.EventBus;
using BRIVABEX.Installer.Http;
using System;
using System.IO;
using System.Net;
using Xunit;

namespace BRIVABEX.Installer.Tests
{
    /// <summary>
    /// HttpClient against the web stand-in: every failure surfaces as HttpClientException.
    /// </summary>
    public class HttpClientTests
    {
        static HttpClientTests()
        {
            // DefaultProxy applies to the whole process, so from here on every System.Net.Http
            // request in the test run goes through this proxy, not only the requests made by this
            // class.
            System.Net.Http.HttpClient.DefaultProxy = new WebProxy(StandIns.Proxy);
        }

        [Fact]
        public void WrongDigestDeletesTheDownload()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "apps", "apps.zip");
            var uri = new Uri("http://download.clockworkmod.com/gapps/gapps-kk-20131208-signed.zip");
            var progress = 0;
            var eventBus = new InProcessEventBus();
            eventBus.Subscribe<ProgressChangedMessage>(message => progress = message.Progress);

            // The digest given here is not the served file's MD5, so the check after the download
            // fails.
            Assert.Throws<HttpClientException>(() => HttpClient.DownloadFile(eventBus, uri, path, "0123456789abcdef0123456789abcdef"));
            Assert.False(File.Exists(path));
            // Progress still reaches 100, because the whole file is received before the digest is
            // checked and the file deleted.
            Assert.Equal(100, progress);
        }

        [Fact]
        public void ErrorStatusThrows()
        {
            Assert.Throws<HttpClientException>(() => HttpClient.GetJson<object>("http://builds.example/api/v1/missing"));
        }
    }
}
