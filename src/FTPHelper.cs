/*
 * Performs the remote-resource operations over FTP through a socket client built from
 * RemoteResourceSettings. InitializeProtocol builds the client from the address host and port, the
 * credentials and any configured timeouts, and ReleaseProtocol disposes it. Every operation except
 * the byte counters assumes the client exists. DirExists and CreateDir return to the root and then
 * enter each path segment in turn, so the client's current remote directory is shared state that
 * the later file operations act on. CreateDir recognises a missing directory by FtpException.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Хелпер для FTP соединения
    /// </summary>
    public sealed class FTPHelper : ProtocolHelper {
        /// <summary>
        /// FTP сокет, ответственный за коннект
        /// </summary>
        private FTPSocketClient ftp;

        /// <summary>
        /// Префикс URI адреса протокола
        /// </summary>
        protected sealed override string URI_PREFIX => "ftp://";

        /// <summary>
        /// Разбор адреса ресурса  FTP
        /// </summary>
        public void ParseUri(string uriString, out string server, out int port, out string dir) {
            var uri = GetUriFromUriString(uriString);
            server = uri.Host;
            port = uri.Port;
            dir = uri.LocalPath;
        }

        /// <summary>
        /// Инициализация FTP клиента
        /// </summary>
        private FTPSocketClient InitFtpClient(RemoteResourceSettings settings) {
            string server;
            int port;
            string directory;
            // Only the host and port are used for the client; the parsed directory is not used
            // here.
            ParseUri(settings.Address, out server, out port, out directory);

            FTPSocketClient ftp = new FTPSocketClient { RemoteHost = server, RemotePort = port };

            // Without access settings no user or password is assigned, so the client keeps its own
            // defaults.
            if (settings.AccessSettings != null) {
                ftp.RemoteUser = settings.AccessSettings.Login;
                ftp.RemotePass = settings.AccessSettings.Password;
            }

            // Each timeout is applied only when configured, so unset values keep the client's
            // defaults.
            if (settings.ReadTimeoutInMs.HasValue) {
                ftp.ReadTimeout = settings.ReadTimeoutInMs.Value;
            }

            if (settings.WriteTimeoutInMs.HasValue) {
                ftp.WriteTimeout = settings.WriteTimeoutInMs.Value;
            }

            if (settings.ConnectTimeoutInMs.HasValue) {
                ftp.ConnectTimeout = settings.ConnectTimeoutInMs.Value;
            }

            return ftp;
        }

        public override int BytesSend {
            get {
                // Reports 0 before InitializeProtocol and after ReleaseProtocol, when no client
                // exists.
                if (ftp != null) {
                    return ftp.BytesSend;
                }
                return 0;
            }
        }

        public override int BytesReceive {
            get {
                if (ftp != null) {
                    return ftp.BytesReceive;
                }
                return 0;
            }
        }

        public override void InitializeProtocol(RemoteResourceSettings settings) {
            // The client is created before the base call, so the field is already set when the
            // base initialisation runs.
            this.ftp = InitFtpClient(settings);
            base.InitializeProtocol(settings);
        }

        public override void ReleaseProtocol() {
            if (ftp != null) {
                ftp.Dispose();
                // Clearing the field makes a repeated release a no-op and resets both byte
                // counters to 0.
                ftp = null;
            }
            base.ReleaseProtocol();
        }

        public override bool CheckConnection() {
            // The check navigates to the root, and a failure surfaces as an exception rather than
            // as a false result.
            ftp.MoveToRoot();
            return true;
        }

        public override bool GetFileList(out List<FileInfo> files, string searchMask, out string error) {
            base.GetFileList(out files, searchMask, out error);

            List<FileInfo> locFiles = new List<FileInfo>();

            bool result = DoOperation(out error, () => {
                locFiles = new List<FileInfo>();

                // Each listed name costs two more requests to the server, one for its size and one
                // for its modification date.
                foreach (string locFile in ftp.GetFileList(searchMask)) {
                    long size = ftp.GetFileSize(locFile);
                    DateTime dt = ftp.GetFileModificationDate(locFile);
                    locFiles.Add(
                        new FileInfo(locFile, size, dt));
                }
            }
            );
            files = locFiles;
            return result;
        }

        public override bool UploadFile(string localFilePath, string remoteFileName, out string error) {
            base.UploadFile(localFilePath, remoteFileName, out error);

            return DoOperation(out error, () => {
                ftp.Upload(localFilePath, remoteFileName, false);
            }
            );
        }

        public override bool DownloadFile(string remotePath, string localPath, out string error) {
            base.DownloadFile(remotePath, localPath, out error);

            return DoOperation(out error, () => {
                // Only the file name part of remotePath is used, so the file is fetched from the
                // client's current directory as left by DirExists or CreateDir.
                ftp.Download(Path.GetFileName(remotePath), localPath, false);
            }
            );
        }

        public override bool DeleteFile(string remoteFileName, out string error) {
            base.DeleteFile(remoteFileName, out error);

            return DoOperation(out error, () => {
                ftp.DeleteRemoteFile(remoteFileName);
            }
            );
        }

        public override bool DirExists(string dirName, out string error) {
            base.DirExists(dirName, out error);
            // error is always null here; a missing segment is reported only through the false
            // result.
            error = null;
            ftp.MoveToRoot();
            foreach (var dir in SplitDirName(dirName)) {
                try {
                    // The first segment that cannot be entered ends the check with false and
                    // leaves the client in the last directory it reached.
                    ftp.ChDir(dir);
                }
                catch (Exception) {
                    return false;
                }
            }
            return true;
        }

        public override bool CreateEmptyFile(string remoteFileName, out string error) {
            base.CreateEmptyFile(remoteFileName, out error);

            return DoOperation(out error, () => {
                ftp.CreateEmptyFile(remoteFileName);
            }
            );
        }

        public override bool CreateDir(string dirName, out string error) {
            base.CreateDir(dirName, out error);

            return DoOperation(out error, () => {
                ftp.MoveToRoot();
                foreach (var dir in SplitDirName(dirName)) {
                    // For example, with "a/b" where only "a" exists, the client enters "a", fails
                    // on "b", creates "b" and enters it, so it ends inside the full path.
                    try {
                        ftp.ChDir(dir);
                    }
                    catch (FtpException) {
                        // Only FtpException is taken as a missing directory; any other exception
                        // from ChDir leaves the lambda and goes to DoOperation.
                        ftp.MkDir(dir);
                        ftp.ChDir(dir);
                    }
                }
            }
            );
        }


        public override bool RenameFile(string fileName, string newFileName, out string error) {
            base.RenameFile(fileName, newFileName, out error);

            return DoOperation(out error, () => {
                ftp.RenameRemoteFile(fileName, newFileName);
            }
            );
        }

        public override string GetRemoteRelativeDirPath(string remoteAddress, string localRelativeDir) {
            base.GetRemoteRelativeDirPath(remoteAddress, localRelativeDir);

            Uri uri = GetUriFromUriString(remoteAddress);
            Uri fullPath = new Uri(uri, localRelativeDir);
            return fullPath.LocalPath;
        }
    }

    /// <summary>
    /// CreateDir reads this exception type as a missing directory; it derives from IOException.
    /// </summary>
    public class FtpException : IOException {
        public FtpException(string message) : base(message) { }
    }
}
