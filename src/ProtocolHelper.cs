/*
 * Base class for the remote-resource helpers. Each public virtual method only logs the call at
 * debug level and sets default results (null error, empty list, false), so overrides call the base
 * first and then do the real work. InitializeProtocol stores Settings, which DoOperation reads for
 * its retry count and delay, so it must run before any operation. GetUriFromUriString and
 * SplitDirName are shared parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Базовый хелпер для операций с удаленным ресурсом
    /// </summary>
    public abstract class ProtocolHelper {
        /// <summary>
        /// One logger for the base type is shared by all subclasses; LogCall adds the real subclass
        /// name.
        /// </summary>
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(ProtocolHelper));

        /// <summary>
        /// Префикс URI адреса протокола
        /// </summary>
        protected abstract string URI_PREFIX { get; }

        public abstract int BytesSend { get; }

        public abstract int BytesReceive { get; }

        protected static log4net.ILog LOG => logWrapper.Log;

        /// <summary>
        /// Параметры удаленного ресурса
        /// </summary>
        protected RemoteResourceSettings Settings { get; private set; }

        private void LogCall(string operation, params string[] args) {
            // For example, it logs "HTTPHelper.DeleteFile(a.dat)".
            LOG.DebugFormat("{0}.{1}({2})", GetType().Name, operation, string.Join(", ", args));
        }

        public virtual void InitializeProtocol(RemoteResourceSettings settings) {
            // Settings is stored before logging; a null argument fails on Address after Settings
            // is already null.
            Settings = settings;
            LogCall(nameof(InitializeProtocol), settings.Address);
        }

        public virtual void ReleaseProtocol() {
            LogCall(nameof(ReleaseProtocol));
        }

        public virtual bool CheckConnection() {
            LogCall(nameof(CheckConnection));
            // The base reports success, so a subclass without its own check counts as reachable.
            return true;
        }

        public virtual string GetRemoteRelativeDirPath(string remoteAddress, string localRelativeDir) {
            LogCall(nameof(GetRemoteRelativeDirPath), remoteAddress, localRelativeDir);
            return localRelativeDir;
        }

        public virtual bool GetFileList(out List<FileInfo> files, string searchMask, out string error) {
            files = new List<FileInfo>();
            error = null;
            LogCall(nameof(GetFileList), searchMask);
            // An operation a subclass does not override reports failure with a null error.
            return false;
        }

        public virtual bool UploadFile(string localFilePath, string remoteFileName, out string error) {
            error = null;
            LogCall(nameof(UploadFile), localFilePath, remoteFileName);
            return false;
        }

        public virtual bool DownloadFile(string remotePath, string localPath, out string error) {
            error = null;
            LogCall(nameof(DownloadFile), remotePath, localPath);
            return false;
        }

        public virtual bool DeleteFile(string remoteFileName, out string error) {
            error = null;
            LogCall(nameof(DeleteFile), remoteFileName);
            return false;
        }

        public virtual bool DirExists(string dirName, out string error) {
            error = null;
            LogCall(nameof(DirExists), dirName);
            return false;
        }

        public virtual bool CreateEmptyFile(string remoteFileName, out string error) {
            error = null;
            LogCall(nameof(CreateEmptyFile), remoteFileName);
            return false;
        }

        public virtual bool CreateDir(string dirName, out string error) {
            error = null;
            LogCall(nameof(CreateDir), dirName);
            return false;
        }

        public virtual bool RenameFile(string fileName, string newFileName, out string error) {
            error = null;
            LogCall(nameof(RenameFile), fileName, newFileName);
            return false;
        }

        /// <summary>
        /// Адрес без схемы дополняется префиксом протокола
        /// </summary>
        protected Uri GetUriFromUriString(string uriString) {
            return new Uri(uriString.Contains("://") ? uriString : URI_PREFIX + uriString);
        }

        /// <summary>
        /// Выполняет операцию, при ошибке повторяя её AttemptCount раз с задержкой AttemptDelayInMs
        /// </summary>
        protected bool DoOperation(out string error, Action operation) {
            // A null AttemptCount gives one attempt, and zero or negative values also stop after
            // the first failure. With 3 attempts and a 500 ms delay, there are three tries and two
            // sleeps, and the third failure's message is returned.
            int attemptCount = Settings.AttemptCount ?? 1;
            for (int attempt = 1; ; attempt++) {
                try {
                    operation();
                    error = null;
                    return true;
                }
                catch (Exception ex) {
                    LOG.DebugFormat("Attempt {0} of {1} failed: {2}", attempt, attemptCount, ex.Message);
                    if (attempt >= attemptCount) {
                        error = ex.Message;
                        return false;
                    }
                    // The sleep blocks the calling thread; a null delay becomes 0.
                    Thread.Sleep(Settings.AttemptDelayInMs ?? 0);
                }
            }
        }

        /// <summary>
        /// Части пути без пустых
        /// </summary>
        protected static string[] SplitDirName(string dirName) {
            // For example, "/a\b//c/" gives "a", "b", "c"; both "" and "/" give an empty array.
            return dirName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
