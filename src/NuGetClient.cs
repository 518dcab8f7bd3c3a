/*
 * Talks to a NuGet server through its V2 HTTP API, blocking on each async call. It can list the
 * latest package versions, list every version of one package, download a package file and push
 * one. A single HttpClient built in the constructor carries the timeout, an optional API key
 * header and optional basic credentials for all requests. Feed queries go through QueryFeed and
 * then ParseFeed, which turn OData Atom entries into NuGetServerPackageVersion objects. Each
 * response passes through EnsureSuccess, which throws with the status code and response body on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Belveza.Development
{
    /// <summary>
    /// One package version read from a feed entry. Published is null and PackageSize is 0 when the
    /// feed value is missing or cannot be parsed.
    /// </summary>
    public class NuGetServerPackageVersion
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public DateTime? Published { get; set; }
        public long PackageSize { get; set; }
    }

    public class NuGetClient
    {
        private readonly HttpClient m_httpClient;
        private readonly string m_serverUrl;

        public NuGetClient(string serverUrl, string apiKey = null, string username = null, string password = null)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
                throw new ArgumentException("NuGet server URL must be specified.", nameof(serverUrl));

            // Trailing slashes are removed so API paths, which start with a slash, can be appended
            // directly.
            m_serverUrl = serverUrl.Trim().TrimEnd('/');

            m_httpClient = new HttpClient();
            // The ten-minute limit applies to every request, including large downloads and pushes.
            m_httpClient.Timeout = TimeSpan.FromMinutes(10);
            if (!string.IsNullOrWhiteSpace(apiKey))
                m_httpClient.DefaultRequestHeaders.Add("X-NuGet-ApiKey", apiKey.Trim());

            if (!string.IsNullOrWhiteSpace(username))
            {
                // The credentials are "username:password" encoded as UTF-8 and then base64. A null
                // password gives "username:", because string concatenation treats null as empty.
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",  credentials);
            }
        }

        public List<NuGetServerPackageVersion> ListLatestPackages()
        {
            // Asks for the latest version of each package, up to 100000 entries in one request,
            // and only the first page returned is read.
            return QueryFeed(m_serverUrl + "/api/v2/Packages?$filter=IsLatestVersion&$top=100000");
        }

        public List<NuGetServerPackageVersion> ListVersions(string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Package id must be specified.", nameof(packageId));

            // The escaped id is placed inside the single quotes of the OData function argument.
            string url = m_serverUrl + "/api/v2/FindPackagesById()?id='" + Uri.EscapeDataString(packageId) + "'";
            return QueryFeed(url);
        }

        public void DownloadPackage(string packageId, string version, string destinationFilePath)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Package id must be specified.", nameof(packageId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentException("Package version must be specified.", nameof(version));

            string url = m_serverUrl + "/api/v2/package/"
                + Uri.EscapeDataString(packageId) + "/"
                + Uri.EscapeDataString(version);

            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using (HttpResponseMessage response = m_httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                EnsureSuccess(response);

                string directory = Path.GetDirectoryName(destinationFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // The body goes to a .download sibling file first. The existing destination is
                // deleted and replaced only after the copy has finished, so an interrupted copy
                // leaves the final file untouched.
                string temp = destinationFilePath + ".download";
                using (Stream src = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream dst = File.Create(temp))
                    src.CopyTo(dst);

                if (File.Exists(destinationFilePath))
                    File.Delete(destinationFilePath);

                File.Move(temp, destinationFilePath);
            }
        }

        public void PushPackage(string nupkgFilePath)
        {
            if (string.IsNullOrWhiteSpace(nupkgFilePath) || !File.Exists(nupkgFilePath))
                throw new FileNotFoundException("Package file not found.", nupkgFilePath);

            // The whole file is read into memory and sent by PUT as the multipart field package,
            // under its file name.
            byte[] data = File.ReadAllBytes(nupkgFilePath);

            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                var fileContent = new ByteArrayContent(data);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(fileContent, "package", Path.GetFileName(nupkgFilePath));

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, m_serverUrl + "/api/v2/package"))
                {
                    request.Content = content;
                    using (HttpResponseMessage response = m_httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        EnsureSuccess(response);
                    }
                }
            }
        }

        private List<NuGetServerPackageVersion> QueryFeed(string url)
        {
            using (HttpResponseMessage response = m_httpClient.GetAsync(url).GetAwaiter().GetResult())
            {
                EnsureSuccess(response);
                string xml = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return ParseFeed(xml);
            }
        }

        private static List<NuGetServerPackageVersion> ParseFeed(string xml)
        {
            var result = new List<NuGetServerPackageVersion>();
            // A blank body gives an empty list, while malformed XML makes XDocument.Parse throw.
            if (string.IsNullOrWhiteSpace(xml))
                return result;

            XDocument doc = XDocument.Parse(xml);
            foreach (XElement entry in doc.Descendants(s_atomNs + "entry"))
            {
                // The Atom title holds the package id. Entries missing either the id or the
                // Version property are skipped.
                string id = entry.Element(s_atomNs + "title")?.Value?.Trim();
                XElement props = entry.Element(s_metaNs + "properties");
                string version = props?.Element(s_dataNs + "Version")?.Value?.Trim();
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(version))
                    continue;

                string publishedRaw = props?.Element(s_dataNs + "Published")?.Value;
                string sizeRaw = props?.Element(s_dataNs + "PackageSize")?.Value;

                result.Add(new NuGetServerPackageVersion
                {
                    Id = id,
                    Version = version,
                    Published = DateTime.TryParse(publishedRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? (DateTime?)dt : null,
                    PackageSize = long.TryParse(sizeRaw, out var sz) ? sz : 0
                });
            }

            return result;
        }

        private static void EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            string body;
            // A failure while reading the body is ignored so the status exception is still thrown.
            try { body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
            catch { body = string.Empty; }

            // Trim removes the trailing space left when the body is empty.
            throw new InvalidOperationException($"NuGet server call failed with status {(int)response.StatusCode} ({response.ReasonPhrase}). {body}".Trim());
        }

        /// <summary>
        /// Atom and OData namespaces used by ParseFeed. Static field initializers run before any
        /// method uses them, so it does not matter that they are declared after the methods.
        /// </summary>
        private static readonly XNamespace s_atomNs = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace s_dataNs = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace s_metaNs = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
    }
}
