/*
 * Gives synchronous FTP access through FluentFTP's FtpClient: changing and creating directories,
 * listing files by mask, reading size and date, uploading, downloading, deleting and renaming.
 * Every public call goes through Run, which builds, configures and connects one client on first
 * use and then reuses it until Dispose. Host, port, credentials and timeouts must therefore be set
 * before the first call; later changes take effect only after Dispose, when the next call connects
 * again. Upload and Download add the local file's length to running byte counters.
 */
using System;
using System.IO.Enumeration;
using System.Linq;
using FluentFTP;

namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// FTP клиент; сам протокол реализует пакет FluentFTP
    /// </summary>
    public sealed class FTPSocketClient : IDisposable {
        /// <summary>
        /// Null until the first Run and again after Dispose; a non-null value is what makes Run
        /// skip connecting.
        /// </summary>
        private FtpClient client;

        public string RemoteHost { get; set; }
        public int RemotePort { get; set; } = 21;
        public string RemoteUser { get; set; }
        public string RemotePass { get; set; }
        /// <summary>
        /// The three timeouts are in milliseconds and are copied into the client only when Run
        /// creates it.
        /// </summary>
        public int ReadTimeout { get; set; } = 15000;
        public int WriteTimeout { get; set; } = 15000;
        public int ConnectTimeout { get; set; } = 15000;
        /// <summary>
        /// These totals are never reset, not even by Dispose, and grow only after a transfer
        /// returned without throwing.
        /// </summary>
        public int BytesSend { get; private set; }
        public int BytesReceive { get; private set; }

        /// <summary>
        /// Соединение и вход при первом обращении (анонимно, если логин не задан)
        /// </summary>
        private T Run<T>(Func<FtpClient, T> operation) {
            // The try also covers creating and connecting, so connection errors are rewrapped like
            // operation errors.
            try {
                if (client == null) {
                    // A null or empty RemoteUser logs in as "anonymous" with password
                    // "anonymous@", and RemotePass is then ignored.
                    bool anonymous = string.IsNullOrEmpty(RemoteUser);
                    client = new FtpClient(RemoteHost, anonymous ? "anonymous" : RemoteUser, anonymous ? "anonymous@" : RemotePass, RemotePort);
                    client.Config.ConnectTimeout = ConnectTimeout;
                    client.Config.DataConnectionConnectTimeout = ConnectTimeout;
                    client.Config.ReadTimeout = ReadTimeout;
                    client.Config.DataConnectionReadTimeout = ReadTimeout;
                    client.Config.DataConnectionWriteTimeout = WriteTimeout;
                    client.Connect();
                }
                return operation(client);
            }
            catch (Exception ex) when (!(ex is FtpException)) {
                throw new FtpException(ex.Message);
            }
        }

        private void Run(Action<FtpClient> operation) {
            // Adapts void operations to the generic Run by returning a dummy value.
            Run(c => { operation(c); return true; });
        }

        public void MoveToRoot() {
            ChDir("/");
        }

        public void ChDir(string dir) {
            Run(c => c.SetWorkingDirectory(dir));
        }

        public void MkDir(string dir) {
            Run(c => c.CreateDirectory(dir));
        }

        public string[] GetFileList(string mask) {
            // GetListing reads the current working directory; only plain files are kept, and the
            // mask uses * and ? wildcards, so "*.dat" matches "a.dat" but not "a.dat.part".
            return Run(c => c.GetListing().Where(i => i.Type == FtpObjectType.File && FileSystemName.MatchesSimpleExpression(mask, i.Name))
                .Select(i => i.Name).ToArray());
        }

        public long GetFileSize(string fileName) {
            return Run(c => c.GetFileSize(fileName));
        }

        public DateTime GetFileModificationDate(string fileName) {
            return Run(c => c.GetModifiedTime(fileName));
        }

        public void Upload(string localPath, string remoteFileName, bool resume) {
            // With resume, an existing remote file is appended to; otherwise it is replaced.
            Run(c => c.UploadFile(localPath, remoteFileName, resume ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite));
            BytesSend += (int)new System.IO.FileInfo(localPath).Length;
        }

        public void Download(string remoteFileName, string localPath, bool resume) {
            // FluentFTP takes the local path first, so the argument order is reversed here.
            Run(c => c.DownloadFile(localPath, remoteFileName, resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite));
            BytesReceive += (int)new System.IO.FileInfo(localPath).Length;
        }

        public void DeleteRemoteFile(string fileName) {
            Run(c => c.DeleteFile(fileName));
        }

        public void CreateEmptyFile(string fileName) {
            Run(c => c.UploadBytes(Array.Empty<byte>(), fileName));
        }

        public void RenameRemoteFile(string fileName, string newFileName) {
            Run(c => c.Rename(fileName, newFileName));
        }

        /// <summary>
        /// Can be called repeatedly; the counters survive, and a later call reconnects.
        /// </summary>
        public void Dispose() {
            if (client != null) {
                client.Dispose();
                client = null;
            }
        }
    }
}
