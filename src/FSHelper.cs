using System.Collections.Generic;
using System.IO;


namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Хелпер для операций с файловой системой
    /// </summary>
    internal sealed class FSHelper : ProtocolHelper {
        protected override string URI_PREFIX => "file://";

        /// <summary>
        /// Set by DirExists or CreateDir and read by every file operation; it is null until one of
        /// those two has run.
        /// </summary>
        private string currentDir;
        private int bytesSend = 0;
        public override int BytesReceive => bytesReceive;

        public override int BytesSend => bytesSend;

        private int bytesReceive = 0;

        public override string GetRemoteRelativeDirPath(string remoteAddress, string localRelativeDir) {
            base.GetRemoteRelativeDirPath(remoteAddress, localRelativeDir);
            return Path.Combine(GetUriFromUriString(remoteAddress).LocalPath, localRelativeDir);
        }

        public override bool GetFileList(out List<FileInfo> files, string searchMask, out string error) {
            base.GetFileList(out files, searchMask, out error);

            List<FileInfo> locFiles = new List<FileInfo>();

            bool result = DoOperation(out error, () => {
                locFiles = new List<FileInfo>();

                foreach (string locFile in Directory.GetFiles(currentDir, searchMask)) {
                    System.IO.FileInfo fi = new System.IO.FileInfo(locFile);
                    // Only the bare file name is stored, together with the size and the UTC last
                    // write time.
                    locFiles.Add(
                        new FileInfo(Path.GetFileName(locFile), fi.Length, fi.LastWriteTimeUtc));
                }
            }
            );
            files = locFiles;
            return result;
        }


        public override bool UploadFile(string localFilePath, string remoteFileName, out string error) {
            base.UploadFile(localFilePath, remoteFileName, out error);

            return DoOperation(out error, () => {
                string totalPath = Path.Combine(currentDir, remoteFileName);

                // The size of the source file is added before copying, and the copy overwrites an
                // existing target because of the true argument.
                bytesSend += (int)new System.IO.FileInfo(localFilePath).Length;
                File.Copy(localFilePath, totalPath, true);
            });
        }


        public override bool DownloadFile(string remotePath, string localPath, out string error) {
            base.DownloadFile(remotePath, localPath, out error);

            return DoOperation(out error, () => {
                File.Copy(Path.Combine(currentDir, remotePath), localPath, true);
                // Received bytes are measured from the local copy after it has been written.
                bytesReceive += (int)new System.IO.FileInfo(localPath).Length;
            });
        }


        public override bool DeleteFile(string remoteFileName, out string error) {
            base.DeleteFile(remoteFileName, out error);

            return DoOperation(out error, () => { File.Delete(Path.Combine(currentDir, remoteFileName)); }
            );
        }


        public override bool DirExists(string dirName, out string error) {
            base.DirExists(dirName, out error);
            // currentDir is updated even when the directory does not exist, and this check does
            // not go through DoOperation.
            currentDir = dirName;
            return Directory.Exists(dirName);
        }


        public override bool CreateEmptyFile(string remoteFileName, out string error) {
            base.CreateEmptyFile(remoteFileName, out error);

            return DoOperation(out error, () => {
                // File.Create truncates an existing file to zero length, and the stream is closed
                // at once, so an empty file remains.
                using (FileStream fs = File.Create(Path.Combine(currentDir, remoteFileName))) {
                    fs.Close();
                }
            }
            );
        }


        public override bool CreateDir(string dirName, out string error) {
            base.CreateDir(dirName, out error);

            return DoOperation(out error, () => {
                // currentDir is assigned before the directory is created, so it changes even if
                // creation then throws.
                currentDir = dirName;
                Directory.CreateDirectory(currentDir);
            }
            );
        }


        public override bool RenameFile(string fileName, string newFileName, out string error) {
            base.RenameFile(fileName, newFileName, out error);

            return DoOperation(out error, () => {
                string oldPath = Path.Combine(currentDir, fileName);
                string newPath = Path.Combine(currentDir, newFileName);
                // Unlike the copies above, File.Move does not overwrite; it throws if newFileName
                // already exists in currentDir.
                File.Move(oldPath, newPath);
            });
        }
    }
}
