/*
 * Implements the ProtocolHelper operations against a WebDAV server with HttpClient. PROPFIND
 * checks and lists, while PUT, GET, DELETE, MKCOL and MOVE change files and folders.
 * InitializeProtocol must run first: it keeps the settings, resolves the base URI, and builds the
 * client with an optional proxy and Basic authentication; ReleaseProtocol disposes the client.
 * Names that do not start with "/" resolve against currentDir, which DirExists and CreateDir set,
 * so file operations after them address that folder. Limits come from a per-request cancellation
 * token, and most operations run through DoOperation for retries and error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Xml;

namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Хелпер для Web сервера (WebDAV)
    /// </summary>
    public sealed class HTTPHelper : ProtocolHelper {
        /// <summary>
        /// Used when the settings give no read or write timeout; 100000 ms is 100 seconds.
        /// </summary>
        private const int DEFAULT_TIMEOUT_IN_MS = 100000;

        private HttpClient client;
        private Uri baseUri;
        /// <summary>
        /// Every assignment keeps a trailing "/", which GetUri needs because it joins currentDir
        /// and a name with no separator.
        /// </summary>
        private string currentDir = "/";
        private int bytesSend = 0;
        private int bytesReceive = 0;

        protected override string URI_PREFIX => "http://";

        public override int BytesSend => bytesSend;

        public override int BytesReceive => bytesReceive;

        public override void InitializeProtocol(RemoteResourceSettings settings) {
            base.InitializeProtocol(settings);
            baseUri = GetUriFromUriString(settings.Address);
            // Without proxy settings no proxy is used at all, not even a system one.
            var handler = new SocketsHttpHandler { UseProxy = settings.ProxySettings != null };
            if (settings.ConnectTimeoutInMs.HasValue) {
                handler.ConnectTimeout = TimeSpan.FromMilliseconds(settings.ConnectTimeoutInMs.Value);
            }
            if (settings.ProxySettings != null) {
                handler.Proxy = new WebProxy(settings.ProxySettings.Address, settings.ProxySettings.Port) {
                    Credentials = new NetworkCredential(settings.ProxySettings.Login, settings.ProxySettings.Password)
                };
            }
            // The client-wide timeout is switched off so that only the per-request token in Send
            // limits a call.
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            if (settings.AccessSettings != null) {
                string credentials = settings.AccessSettings.Login + ":" + settings.AccessSettings.Password;
                // Set on the default headers, so every request carries it; for example, "u:p" is
                // sent as "Basic dTpw".
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }
        }

        public override void ReleaseProtocol() {
            if (client != null) {
                client.Dispose();
                client = null;
            }
            base.ReleaseProtocol();
        }

        /// <summary>
        /// Путь от корня сервера, либо относительно текущей папки
        /// </summary>
        private Uri GetUri(string path) {
            return new Uri(baseUri, path.StartsWith("/") ? path : currentDir + path);
        }

        private HttpRequestMessage Request(string method, string path, HttpContent content = null) {
            return new HttpRequestMessage(new HttpMethod(method), GetUri(path)) { Content = content };
        }

        private HttpResponseMessage Send(HttpRequestMessage request, int? timeoutInMs) {
            // Send buffers the whole response body by default, so the limit covers the body too,
            // and disposing the token source after return is harmless; on expiry Send throws.
            using (var cancellation = new CancellationTokenSource(timeoutInMs ?? DEFAULT_TIMEOUT_IN_MS)) {
                return client.Send(request, cancellation.Token);
            }
        }

        private void Execute(HttpRequestMessage request) {
            // Every Execute uses the write timeout, including DELETE and MKCOL.
            using (HttpResponseMessage response = Send(request, Settings.WriteTimeoutInMs)) {
                // A non-2xx status throws, which DoOperation turns into a retry or an error text.
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// PROPFIND; null, если ресурса нет
        /// </summary>
        private XmlDocument Propfind(string path, string depth) {
            HttpRequestMessage request = Request("PROPFIND", path);
            // Depth "0" asks about the resource only; "1" also asks about its direct children.
            request.Headers.Add("Depth", depth);
            using (HttpResponseMessage response = Send(request, Settings.ReadTimeoutInMs)) {
                // Only 404 means the resource is absent; any other failure status throws below.
                if (response.StatusCode == HttpStatusCode.NotFound) {
                    return null;
                }
                response.EnsureSuccessStatusCode();
                var doc = new XmlDocument();
                doc.Load(response.Content.ReadAsStream());
                return doc;
            }
        }

        public override bool CheckConnection() {
            base.CheckConnection();
            // Runs outside DoOperation, so there is a single attempt and exceptions reach the
            // caller.
            return Propfind(baseUri.AbsolutePath, "0") != null;
        }

        public override string GetRemoteRelativeDirPath(string remoteAddress, string localRelativeDir) {
            base.GetRemoteRelativeDirPath(remoteAddress, localRelativeDir);
            // With "host/dav/" and "out\x" the result is "/dav/out/x"; without the trailing slash
            // on the address, "dav" would be replaced, giving "/out/x".
            return new Uri(GetUriFromUriString(remoteAddress), localRelativeDir.Replace('\\', '/')).AbsolutePath;
        }

        public override bool GetFileList(out List<FileInfo> files, string searchMask, out string error) {
            base.GetFileList(out files, searchMask, out error);

            List<FileInfo> locFiles = new List<FileInfo>();

            // locFiles lives outside the lambda so the list survives it, and each attempt starts a
            // fresh list so a failed attempt leaves no entries behind.
            bool result = DoOperation(out error, () => {
                // A missing folder throws inside the operation, so it is retried and its message
                // becomes the error.
                XmlDocument doc = Propfind(currentDir, "1") ?? throw new DirectoryNotFoundException("Folder not found on the web server: " + currentDir);
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("d", "DAV:");
                locFiles = new List<FileInfo>();
                // Skips entries marked as collections, which drops subfolders and the listed
                // folder's own entry.
                foreach (XmlNode response in doc.SelectNodes("//d:response[not(.//d:resourcetype/d:collection)]", ns)) {
                    // The name is the unescaped last segment of href; for example, "/in/a%20b.dat"
                    // gives "a b.dat".
                    string name = Uri.UnescapeDataString(response.SelectSingleNode("d:href", ns).InnerText.Split('/').Last());
                    if (FileSystemName.MatchesSimpleExpression(searchMask, name)) {
                        // Both properties must be present and parseable, otherwise the attempt
                        // fails.
                        locFiles.Add(new FileInfo(name,
                            long.Parse(response.SelectSingleNode(".//d:getcontentlength", ns).InnerText),
                            DateTime.Parse(response.SelectSingleNode(".//d:getlastmodified", ns).InnerText, CultureInfo.InvariantCulture)));
                    }
                }
            });
            files = locFiles;
            return result;
        }

        public override bool UploadFile(string localFilePath, string remoteFileName, out string error) {
            base.UploadFile(localFilePath, remoteFileName, out error);

            return DoOperation(out error, () => {
                // The whole file is read into memory and sent as a single body, so there is no
                // resume.
                byte[] data = File.ReadAllBytes(localFilePath);
                Execute(Request("PUT", remoteFileName, new ByteArrayContent(data)));
                bytesSend += data.Length;
            });
        }

        public override bool DownloadFile(string remotePath, string localPath, out string error) {
            base.DownloadFile(remotePath, localPath, out error);

            return DoOperation(out error, () => {
                using (HttpResponseMessage response = Send(Request("GET", remotePath), Settings.ReadTimeoutInMs)) {
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = response.Content.ReadAsStream())
                    using (FileStream file = File.Create(localPath)) {
                        stream.CopyTo(file);
                        bytesReceive += (int)file.Length;
                    }
                }
            });
        }

        public override bool DeleteFile(string remoteFileName, out string error) {
            base.DeleteFile(remoteFileName, out error);

            return DoOperation(out error, () => Execute(Request("DELETE", remoteFileName)));
        }

        public override bool DirExists(string dirName, out string error) {
            base.DirExists(dirName, out error);
            // currentDir changes before the check and stays changed even when false is returned;
            // for example, "/dav/in" becomes "/dav/in/".
            currentDir = dirName.EndsWith("/") ? dirName : dirName + "/";
            try {
                return Propfind(currentDir, "0") != null;
            }
            catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        public override bool CreateEmptyFile(string remoteFileName, out string error) {
            base.CreateEmptyFile(remoteFileName, out error);

            return DoOperation(out error, () => Execute(Request("PUT", remoteFileName, new ByteArrayContent(Array.Empty<byte>()))));
        }

        public override bool CreateDir(string dirName, out string error) {
            base.CreateDir(dirName, out error);

            return DoOperation(out error, () => {
                // Builds the path from the server root one segment at a time, because MKCOL cannot
                // create missing parents; "a\b" checks "/a/" and then "/a/b/". A retry starts
                // again from "/", and folders already made are skipped. On success currentDir is
                // the new folder.
                currentDir = "/";
                foreach (var dir in SplitDirName(dirName)) {
                    currentDir += dir + "/";
                    if (Propfind(currentDir, "0") == null) {
                        Execute(Request("MKCOL", currentDir));
                    }
                }
            });
        }

        public override bool RenameFile(string fileName, string newFileName, out string error) {
            base.RenameFile(fileName, newFileName, out error);

            return DoOperation(out error, () => {
                HttpRequestMessage request = Request("MOVE", fileName);
                // The Destination header needs an absolute URI, resolved like the source; "T" lets
                // the move replace an existing target.
                request.Headers.Add("Destination", GetUri(newFileName).AbsoluteUri);
                request.Headers.Add("Overwrite", "T");
                Execute(request);
            });
        }
    }
}
