/*
 * Runs upload cycles for a publisher. A plug-in UploadPrepareWorker, created by name from the
 * settings, produces raw bytes, and those bytes are sealed into a crypto container file in the
 * local ForUploading folder and then sent to the remote resource. While that local file exists it
 * works as a cache and is reused instead of asking the plug-in again; ClearUploadingData removes
 * it. Remote writes use a read-lock file and a temporary name that is renamed at the end.
 * Initialize must run first, because it creates PrepareWorker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
    public class Uploader : WorkerBase
    {
        public Uploader(Publisher publisher)
            : base(publisher)
        {
        }

        protected override Type LocalStateType
        {
            get { return typeof(WorkerLocalState); }
        }

        internal UploaderSettings Settings { get; private set; }

        internal UploadPrepareWorker PrepareWorker { get; private set; }

        public override LoadableDataProcessor LoadableProcessor
        {
            get { return PrepareWorker; }
        }

        public override string DisplayName
        {
            get { return PrepareWorker.DisplayName; }
        }

        public ReceiverResponseHelper ResponseTransmitter
        {
            get { return (ReceiverResponseHelper)ResponseHelper; }
        }

        /// <summary>
        /// settingsObj must be an UploaderSettings: the as cast yields null for any other type, and
        /// the next line then fails on Settings. PrepareWorker gets its parent before its own
        /// Initialize runs.
        /// </summary>
        internal override void Initialize(object settingsObj)
        {
            Settings = settingsObj as UploaderSettings;
            PrepareWorker = AssemblyHelper.GetInstanceFrom<UploadPrepareWorker>(Settings.PrepareWorkerSettings.UploaderAssembly,
                Settings.PrepareWorkerSettings.UploaderTypeName);
            PrepareWorker.SetParent(this);
            PrepareWorker.Initialize(Settings.PrepareWorkerSettings.UploaderSettings);
            // ResponseHelper is created, its saved state loaded and responses routed to
            // OnAcceptResponse only with a duplex connection; ResponseTransmitter casts
            // ResponseHelper and is meaningful only after this branch ran.
            if (ParentPublisher.PublisherSettings.UseDuplexConnection)
            {
                this.ResponseHelper = new ReceiverResponseHelper(this);
                this.ResponseHelper.LoadLastState();
                this.ResponseTransmitter.OnAcceptResponse += new AcceptResponseDelegate(this.OnAcceptResponse);
            }
        }

        internal override string GetRemoteSubFolder(bool isChain)
        {
            return isChain ? RMSRemoteSubFolder : ChainRemoteSubFolder;
        }

        private bool OnAcceptResponse(ReceiverResponseHelper sender, PublisherResponse response)
        {
            LOG.Info("Receive response: " + response);
            return PrepareWorker.OnAcceptResponse(response);
        }

        /// <summary>
        /// The folder must exist before WriteCryptoContainer writes into it.
        /// </summary>
        internal override void InitializeOrganization(string organizationID)
        {
            base.InitializeOrganization(organizationID);
            if (!Directory.Exists(GetLocalUploadingFolderPath()))
            {
                Directory.CreateDirectory(GetLocalUploadingFolderPath());
            }
            PrepareWorker.InitializeOrganization(organizationID);
        }

        internal override void CleanUp()
        {
            base.CleanUp();
            PrepareWorker.CleanUp();
        }

        private string GetLocalUploadingFolderPath()
        {
            // The path is built by plain concatenation, so LocalTempFolderAbsolutePath is expected
            // to end with a separator: "/tmp/pub/" gives "/tmp/pub/ForUploading/".
            return ParentPublisher.LocalTempFolderAbsolutePath + "ForUploading" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// UploadingDataIsPresent, ClearUploadingData, GetLastData and DoOperation each compute
        /// this path again, so they find the same file only while GetUniqueFileName returns the
        /// same name for the same ExportFileName.
        /// </summary>
        private string GetLocalUploadingFilePath()
        {
            return GetLocalUploadingFolderPath() + ParentPublisher.GetUniqueFileName(PrepareWorker.ExportFileName);
        }

        private byte[] GetDataFromPrepareWorker()
        {
            return PrepareWorker.GetDataForUploading();
        }

        /// <summary>
        /// Any older file at the path is removed before writing. The plug-in's
        /// WriteCryptoContainerMetadata is passed as the metadata callback, and a false result from
        /// WriteContainer becomes a BrarovoException that carries its error text.
        /// </summary>
        private void WriteCryptoContainer(byte[] sourceData)
        {
            string localUploadingFilePath = GetLocalUploadingFilePath();
            if (File.Exists(localUploadingFilePath))
            {
                File.Delete(localUploadingFilePath);
            }
            string error;
            if (!CryptoContainerHelper.WriteContainer(ParentPublisher.Crypter, sourceData, out error, localUploadingFilePath, PrepareWorker.GetType(), PrepareWorker.WriteCryptoContainerMetadata))
            {
                throw new BrarovoException("Crypto container creation failed: " + error);
            }
        }

        public void UploadData(string fileForUploading, bool extraFile = false)
        {
            ProtocolHelper protocol = null;
            try
            {
                // Подключение
                protocol = ParentPublisher.InitializeProtocol();
                // Extra files keep their local file name and go into the subfolder picked by
                // IsChain; the main export goes to the base remote directory under the unique name
                // built from ExportFileName.
                string uploadDir = ParentPublisher.GetRemoteRelativeDirPath(protocol, extraFile ? GetRemoteSubFolder(ParentPublisher.IsChain) : string.Empty);
                string uploadFile = extraFile ? new System.IO.FileInfo(fileForUploading).Name : ParentPublisher.GetUniqueFileName(PrepareWorker.ExportFileName);
                string uploadFileLock = FileStateChecker.Checker.GetNameForReadLock(uploadFile);
                string error;

                // Папка
                if (!protocol.DirExists(uploadDir, out error))
                {
                    protocol.CreateDir(uploadDir, out error);
                }

                LOG.InfoFormat("Upload file {0} to {1}/{2}", fileForUploading, uploadDir, uploadFile);

                // Блокировки
                List<FileInfo> content;
                // The listing is filtered by the upload name's base, so "data.bin" lists "data.*",
                // and the lock, temporary and target checks below see only files that match it.
                if (!protocol.GetFileList(out content, Path.GetFileNameWithoutExtension(uploadFile) + ".*", out error))
                {
                    throw new BrarovoException(error);
                }

                // A lock left by an earlier run that threw after creating it is deleted and
                // removed from content, so the check below creates a fresh lock.
                if (FileStateChecker.Checker.FileIsPresent(content, uploadFileLock))
                {
                    protocol.DeleteFile(uploadFileLock, out error);
                    content.Remove(FileStateChecker.Checker.GetFile(content, uploadFileLock));
                }
                if (FileStateChecker.Checker.FileIsLockForWrite(content, uploadFile))
                {
                    throw new BrarovoException(String.Format("File '{0}' is lock for write on remote resource", uploadFile));
                }
                if (!FileStateChecker.Checker.FileIsPresent(content, uploadFileLock)
                    && !protocol.CreateEmptyFile(uploadFileLock, out error))
                {
                    throw new BrarovoException(error);
                }

                // Выгрузка файла
                string uploadFileTemporary = FileStateChecker.Checker.GetNameForTemporary(uploadFile);
                if (FileStateChecker.Checker.FileIsPresent(content, uploadFileTemporary))
                {
                    protocol.DeleteFile(uploadFileTemporary, out error);
                }
                if (!protocol.UploadFile(fileForUploading, uploadFileTemporary, out error))
                {
                    throw new BrarovoException(error);
                }
                if (FileStateChecker.Checker.FileIsPresent(content, uploadFile))
                {
                    // The existing target is deleted so that the rename finds the name free.
                    protocol.DeleteFile(uploadFile, out error);
                }
                if (!protocol.RenameFile(uploadFileTemporary, uploadFile, out error))
                {
                    throw new BrarovoException(error);
                }

                // Снятие блокировки
                if (!protocol.DeleteFile(uploadFileLock, out error))
                {
                    throw new BrarovoException(error);
                }
            }
            finally
            {
                // protocol stays null when InitializeProtocol itself throws, so nothing is
                // released then; otherwise this connection's byte counts are added to the running
                // totals and the protocol is released even when a step threw.
                if (protocol != null)
                {
                    BytesSend += protocol.BytesSend;
                    BytesReceive += protocol.BytesReceive;
                    protocol.ReleaseProtocol();
                }
            }
        }

        public bool UploadingDataIsPresent()
        {
            return File.Exists(GetLocalUploadingFilePath());
        }

        protected override void ClearCashedData()
        {
            ClearUploadingData();
        }

        public void ClearUploadingData()
        {
            if (UploadingDataIsPresent())
            {
                File.Delete(GetLocalUploadingFilePath());
            }
        }

        /// <summary>
        /// Returns true when a container was written, and also when the plug-in returned null or no
        /// bytes, in which case no file exists; callers tell the two apart by checking for the file
        /// again. False means a cancel was requested, and a cancel after writing leaves the file
        /// for the next cycle to reuse.
        /// </summary>
        private bool GetUploadingData()
        {
            byte[] sourceData = GetDataFromPrepareWorker();
            if (sourceData == null || sourceData.Length == 0)
            {
                LOG.Debug("No data for uploading");
                return true;
            }
            if (CancellationPending)
            {
                return false;
            }
            WriteCryptoContainer(sourceData);
            if (CancellationPending)
            {
                return false;
            }
            return true;
        }

        protected override bool DoOperation(WorkerLocalState state)
        {
            if (!base.DoOperation(state))
            {
                return false;
            }

            // If an extra file fails, UploadData throws out of the loop. Files already sent have
            // been reported, the rest are not tried, and the main export is skipped for this run.
            if (ParentPublisher.WorkWithExtraFiles)
            {
                string[] extraFiles = PrepareWorker.GetExtraUploadFiles();
                if (extraFiles != null)
                {
                    foreach (string fileForUpload in extraFiles)
                    {
                        UploadData(fileForUpload, true);
                        PrepareWorker.OnOperationCompleteSuccesfull(fileForUpload);
                    }
                }
            }

            // Data is prepared only when no container is waiting. The second check covers a
            // plug-in that had nothing to send, which counts as success.
            if (!UploadingDataIsPresent())
            {
                if (!GetUploadingData())
                {
                    return false;
                }
            }
            if (!UploadingDataIsPresent())
            {
                return true;
            }

            UploadData(GetLocalUploadingFilePath(), false);
            if (LoadableProcessor is UploadPrepareWorker)
            {
                ((UploadPrepareWorker)LoadableProcessor).OnLogResult(false, null, null);
            }
            state.HasErrors = false;
            return true;
        }

        /// <summary>
        /// The result of GetUploadingData is ignored here: after a cancel or with no data no file
        /// exists, and the method returns null. The record points at the local container and takes
        /// its size from disk.
        /// </summary>
        internal override ExportImportDataRecord GetLastDataDescription()
        {
            if (!UploadingDataIsPresent())
            {
                GetUploadingData();
            }
            if (!UploadingDataIsPresent())
            {
                return null;
            }
            ExportImportDataRecord result = new ExportImportDataRecord();
            result.Description = PrepareWorker.GetLastDataDescription();
            result.FilePath = GetLocalUploadingFilePath();
            result.OrganizationID = ParentPublisher.CurrentOrganizationID;
            System.IO.FileInfo info = new System.IO.FileInfo(result.FilePath);
            result.FileSize = info.Length;
            result.IsValid = true;
            result.NeedToProcess = true;
            result.RecordType = DataRecordType.Export;
            return result;
        }

        /// <summary>
        /// The bytes are read before OnOperationCompleteSuccesfull and ClearCashedData run, because
        /// ClearCashedData deletes the file; the next call therefore prepares fresh data.
        /// </summary>
        internal override byte[] GetLastData()
        {
            if (!UploadingDataIsPresent())
            {
                GetUploadingData();
            }
            if (!UploadingDataIsPresent())
            {
                return null;
            }
            var result = File.ReadAllBytes(GetLocalUploadingFilePath());
            OnOperationCompleteSuccesfull();
            ClearCashedData();
            return result;
        }

        protected override void OnOperationCompleteSuccesfull()
        {
            base.OnOperationCompleteSuccesfull();
            PrepareWorker.OnOperationCompleteSuccesfull();
        }
    }
}
