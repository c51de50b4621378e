/*
 * Static HTTP helpers sharing one client. Most calls go through Call, which runs a lambda and
 * turns HttpRequestException, TaskCanceledException and IOException into HttpClientException.
 * Inside it, Send issues the request and throws on any non-success status. ReadString feeds
 * GetJson, PostJson and DownloadDigestFile; DownloadFile and DownloadDigestHeader use Call and
 * Send directly. DownloadFile streams the body to disk while publishing progress, then checks the
 * MD5 with DigestFile and deletes the file on a mismatch.
 */
using BRIVABEX.Installer.EventBus;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BRIVABEX.Installer.Http
{
    /// <summary>
    /// Blocking HTTP calls through the system's default proxy. Every failure, an unreachable host,
    /// an error status or a wrong digest, is thrown as HttpClientException.
    /// </summary>
    public static class HttpClient
    {
        /// <summary>
        /// One client is shared by every request, so its connections are reused across calls.
        /// </summary>
        private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

        public static T GetJson<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(ReadString(new HttpRequestMessage(HttpMethod.Get, url)));
        }

        public static TResponse PostJson<TRequest, TResponse>(string url, TRequest body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            return JsonConvert.DeserializeObject<TResponse>(ReadString(request));
        }

        /// <summary>
        /// Downloads to path, publishing progress as bytes arrive. A file whose MD5 is not md5 is
        /// deleted.
        /// </summary>
        public static void DownloadFile(IEventBus eventBus, Uri uri, string path, string md5)
        {
            // File.Create needs the folder to exist, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Call(uri, () =>
            {
                using (var response = Send(new HttpRequestMessage(HttpMethod.Get, uri)))
                using (var input = response.Content.ReadAsStream())
                using (var output = File.Create(path))
                {
                    // Null when the server sends no Content-Length.
                    var length = response.Content.Headers.ContentLength;
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        // Percent is received * 100 / length, e.g. 50 of 200 bytes gives 25.
                        // Without a known length the percent stays 0 and the flag is true; a
                        // length of 0 also gives 0, but with the flag false.
                        eventBus.Publish(new ProgressChangedMessage(typeof(HttpClient),
                            length > 0 ? (int)(received * 100 / length) : 0, length == null));
                    }
                }
                // Call always needs a result; this one is discarded.
                return true;
            });

            // Runs after the using blocks have closed the file, so the whole written file is
            // hashed.
            if (!DigestFile(path, md5))
            {
                File.Delete(path);
                throw new HttpClientException("MD5 of " + uri + " is not " + md5);
            }
        }

        /// <summary>
        /// True only when the file exists and its MD5, in hex of either case, is md5.
        /// </summary>
        public static bool DigestFile(string path, string md5)
        {
            if (!File.Exists(path))
                return false;

            using (var stream = File.OpenRead(path))
            {
                // Convert.ToHexString gives uppercase hex, so the comparison ignores case.
                return string.Equals(Convert.ToHexString(MD5.HashData(stream)), md5, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads an md5sum file: "digest  filename".
        /// </summary>
        public static void DownloadDigestFile(Uri uri, out string location, out string digest)
        {
            // A null separator array splits on any whitespace, so "abc  setup.zip" gives ["abc",
            // "setup.zip"]. A body with fewer than two words makes parts[1] throw
            // IndexOutOfRangeException.
            var parts = ReadString(new HttpRequestMessage(HttpMethod.Get, uri))
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            digest = parts[0];
            location = parts[1];
        }

        /// <summary>
        /// The MD5 the file host reports as the file's ETag.
        /// </summary>
        public static string DownloadDigestHeader(Uri uri)
        {
            return Call(uri, () =>
            {
                using (var response = Send(new HttpRequestMessage(HttpMethod.Head, uri)))
                {
                    // Returns null when there is no ETag; otherwise the surrounding quotes are
                    // stripped, so "\"abc\"" becomes abc.
                    return response.Headers.ETag?.Tag.Trim('"');
                }
            });
        }

        private static string ReadString(HttpRequestMessage request)
        {
            return Call(request.RequestUri, () =>
            {
                using (var response = Send(request))
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    return reader.ReadToEnd();
                }
            });
        }

        /// <summary>
        /// Callers run this inside Call, which turns transport failures into HttpClientException.
        /// </summary>
        private static HttpResponseMessage Send(HttpRequestMessage request)
        {
            // ResponseHeadersRead returns once the headers arrive, so callers read the body as a
            // stream.
            var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                // The caller never receives this response, so it is disposed here before the
                // throw.
                response.Dispose();
                throw new HttpClientException(request.Method + " " + request.RequestUri + " answered " + (int)response.StatusCode);
            }
            return response;
        }

        private static T Call<T>(Uri uri, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException || error is IOException)
            {
                // The transport error is kept as the inner exception.
                throw new HttpClientException("Request to " + uri + " failed", error);
            }
        }
    }
}
