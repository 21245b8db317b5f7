/*
 * Polls a remote resource for one organization's export file and downloads it when its size or
 * modification time differs from the saved DownloaderLocalState. The file is then decrypted, and
 * its data and metadata go to a DownloaderDataProcessor loaded from settings. Initialize must run
 * first: it creates the processor, the local directory and, for duplex connections, the response
 * queue. DoOperation drives each run, optionally fetching extra *.dat files first and queuing a
 * success response afterwards. SetLastData pushes externally supplied bytes through the same
 * decrypt-and-process path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Класс, отвечающий за загрузку файлов определённого типа со специального сервера и
	/// последующую их обработку на кассовом сервере.
	/// </summary>
	public class Downloader : WorkerBase {
		/// <summary>
		/// Written into Settings.LocalDir by WriteInfoFile, which replaces it on every call.
		/// </summary>
		const string INFO_FILE_NAME = "_readme.txt";

		static Downloader() {
			// Registers the legacy code pages so that Encoding.GetEncoding(1251) in WriteInfoFile
			// works on .NET Core and later, where such encodings are not built in.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public Downloader(Publisher publisher)
			: base(publisher) {
		}

		#region Properties

		/// <summary>
		/// Настройки загрузчика.
		/// </summary>
		public DownloaderSettings Settings { get; private set; }

		/// <summary> Тип обработчика данных. </summary>
		protected override Type LocalStateType {
			// DoOperation casts the state object it receives to this type, so the base class must
			// supply a DownloaderLocalState.
			get { return typeof(DownloaderLocalState); }
		}

		/// <summary>
		/// Set only by Initialize. Before that it is null, and the members that forward to it throw
		/// NullReferenceException.
		/// </summary>
		internal DownloaderDataProcessor DataProcessor { get; private set; }
		public override LoadableDataProcessor LoadableProcessor {
			get { return DataProcessor; }
		}
		/// <summary> Отображаемое имя. </summary>
		public override string DisplayName {
			get { return DataProcessor.DisplayName; }
		}

		public TransmitterResponseHelper ResponseTransmitter {
			get {
				// A direct cast: it yields null when no helper was created (no duplex connection),
				// but throws if ResponseHelper holds a different helper type.
				return (TransmitterResponseHelper)this.ResponseHelper;
			}
		}
		/// <summary>
		/// When true, DoOperation does not queue its default success response.
		/// </summary>
		public bool OverrideDefaultCallback { get; set; }

		#endregion

		internal override string GetRemoteSubFolder(bool isChain) {
			if (!isChain) {
				return RMSRemoteSubFolder;
			}
			return ChainRemoteSubFolder;
		}
		#region Methods

		/// <summary> Получает путь к каталогу размещениия загруженного файла. </summary>
		/// <returns> Путь к каталогу. </returns>
		private string GetLocalDownloadingFolderPath() {
			// Built by concatenation, so LocalTempFolderAbsolutePath must end with a separator.
			// The result ends with one too, which lets callers append a file name directly.
			return ParentPublisher.LocalTempFolderAbsolutePath + "LastDownloaded" + Path.DirectorySeparatorChar;
		}

		/// <summary> Выполняется при старте работы. </summary>
		/// <param name="settingsObj"></param>
		internal override void Initialize(object settingsObj) {
			// The as-cast gives null for any other settings type, and the next line then fails
			// with NullReferenceException.
			Settings = settingsObj as DownloaderSettings;
			DataProcessor = AssemblyHelper.GetInstanceFrom<DownloaderDataProcessor>(Settings.DataProcessorSettings.DownloaderProcessorAssembly,
																					Settings.DataProcessorSettings.DownloaderProcessorTypeName);
			// The parent is attached before Initialize, so the processor can already reach
			// ParentDownloader and its publisher while it initializes.
			DataProcessor.SetParent(this);
			DataProcessor.Initialize(Settings.DataProcessorSettings.DownloaderProcessorSettings);
			if (!Directory.Exists(Settings.LocalDir)) {
				Directory.CreateDirectory(Settings.LocalDir);
			}
			// The response queue exists only for duplex connections. It is reloaded from its saved
			// file so that responses queued by earlier runs are kept.
			if (ParentPublisher.PublisherSettings.UseDuplexConnection) {
				ResponseHelper = new TransmitterResponseHelper(this);
				ResponseHelper.LoadLastState();
			}			
		}


		internal override void InitializeOrganization(string organizationID) {
			base.InitializeOrganization(organizationID);
			// The download folder is ensured for each organization before the processor is told
			// about that organization.
			if (!Directory.Exists(GetLocalDownloadingFolderPath())) {
				Directory.CreateDirectory(GetLocalDownloadingFolderPath());
			}
			DataProcessor.InitializeOrganization(organizationID);
		}
		/// <summary> Выполняется при окончании работы. </summary>
		internal override void CleanUp() {
			base.CleanUp();
			DataProcessor.CleanUp();
		}

		/// <summary>
		/// Проверяет наличие файлов соответствующих маске "*.dat". Если такие файлы есть,
		/// проверяет не заблокированы ли они как для чтения, так и для записи. В случае
		/// отсутствия блокировки загружает файлы на переферийный сервер.
		/// </summary>
		/// <param name="hlp"> IO-объект. </param>
		private void DownloadExtraFiles(ProtocolHelper hlp) {
			string error;
			List<FileInfo> remoteFileNames;
			// A failed listing is logged and ends this method without throwing, so the main
			// download in CheckAndDownloadFile still proceeds.
			if (!hlp.GetFileList(out remoteFileNames, "*.dat", out error)) {
				LOG.ErrorFormat("DownloadExtraFiles failed: {0}", error);
				return;
			}
			if (remoteFileNames.Count == 0) {
				return;
			}
			LOG.InfoFormat("Found extra files: {0}, {1}", remoteFileNames.Count, string.Join(", ", remoteFileNames.Select(i => { return i.Name; })));
			var localDownloadedFiles = new List<string>();
			string remotePath = ParentPublisher.GetRemoteRelativeDirPath(hlp, GetRemoteSubFolder(ParentPublisher.IsChain));
			foreach (FileInfo file in remoteFileNames) {
				string lockFile = FileStateChecker.Checker.GetNameForWriteLock(file.Name);
				// A write lock that already appears in the listing is deleted first; the result of
				// the deletion is not checked.
				if (FileStateChecker.Checker.FileIsPresent(remoteFileNames, lockFile)) {
					hlp.DeleteFile(lockFile, out error);
				}
				// A read-locked file stays untouched on the server and is skipped.
				if (FileStateChecker.Checker.FileIsLockForRead(remoteFileNames, file.Name)) {
					LOG.ErrorFormat("File '{0}' is lock for read on remote resource", file.Name);
					continue;
				}
				// A write lock is created only when the listing showed none. If creating it fails,
				// the file is skipped without downloading.
				if (!FileStateChecker.Checker.FileIsPresent(remoteFileNames, lockFile) && !hlp.CreateEmptyFile(lockFile, out error)) {
					LOG.ErrorFormat("Lock failed: {0}", error);
					continue;
				}

				LOG.InfoFormat("Process download file {0}", file);
				string localFileName = Path.Combine(GetLocalDownloadingFolderPath(), file.Name);
				// The path is added before the download and removed on failure, so the list ends
				// up holding only files that actually arrived locally.
				localDownloadedFiles.Add(localFileName);
				if (!hlp.DownloadFile(Path.Combine(remotePath, file.Name), localFileName, out error)) {
					LOG.ErrorFormat("Download failed: {0}", error);
					localDownloadedFiles.Remove(localFileName);
				} else {
					LOG.Info("Download complete");
				}

				// The lock is removed whether or not the download succeeded.
				if (!hlp.DeleteFile(lockFile, out error)) {
					LOG.ErrorFormat("DeleteFile {0} failed: {1}", lockFile, error);
				}

				// The remote original is deleted only after a successful download. A failed delete
				// is logged, but the local copy is still moved.
				if (localDownloadedFiles.Contains(localFileName) && !hlp.DeleteFile(file.Name, out error)) {
					LOG.ErrorFormat("DeleteFile {0} failed: {1}", file.Name, error);
				}
			}
			// Moves happen only after the whole remote loop, from the download folder into the
			// publisher's LocalDir. A file already there with the same name is logged and
			// replaced.
			foreach (var localDownloadedFile in localDownloadedFiles) {
				if (File.Exists(localDownloadedFile)) {
					Directory.CreateDirectory(ParentPublisher.LocalDir);
					string destFile = Path.Combine(ParentPublisher.LocalDir, new System.IO.FileInfo(localDownloadedFile).Name);
					if (File.Exists(destFile)) {
						LOG.ErrorFormat("File {0} already exists", destFile);
						File.Delete(destFile);
					}
					File.Move(localDownloadedFile, destFile);
				}
			}
		}
		/// <summary>
		/// Проверяет не изменился ли загружаемый файл. Если файл изменился, то создаёт файл блокировки,
		/// загружает файл, удаляет файл блокировки.
		/// </summary>
		/// <param name="state"> Локальное состояние загрузчика. </param>
		private bool CheckAndDownloadFile(DownloaderLocalState state) {
			// Returns true only when a new copy was downloaded, and false when the file is missing
			// or unchanged; other failures throw BrarovoException. The finally block adds the
			// helper's byte counters to this worker and releases the protocol, even when an
			// exception escapes.
			ProtocolHelper hlp = null;
			try {
				LOG.Info("Checking for remote file changes..");
				hlp = ParentPublisher.InitializeProtocol();
				string remoteFolderPath = ParentPublisher.GetRemoteRelativeDirPath(hlp, GetRemoteSubFolder(ParentPublisher.IsChain));
				// DoOperation rebuilds this same unique name later to find the local copy.
				string remoteFileName = ParentPublisher.GetUniqueFileName(DataProcessor.ExportFileName);
				string lockFile = FileStateChecker.Checker.GetNameForWriteLock(remoteFileName);
				string error;

				hlp.DirExists(remoteFolderPath, out error);
				if (ParentPublisher.WorkWithExtraFiles) {
					DownloadExtraFiles(hlp);
				}
				if (!hlp.DirExists(ParentPublisher.GetRemoteRelativeDirPath(hlp, ""), out error)) {
					throw new BrarovoException(string.Format("Folder '{0}' not found on remote resource.",
														   remoteFolderPath));
				}
				List<FileInfo> files;
				// Lists every file that shares the base name: "data.xml" gives the mask "data.*",
				// which also catches "data.xml.wl" and "data.xml.rl".
				if (!hlp.GetFileList(out files, Path.GetFileNameWithoutExtension(remoteFileName) + ".*", out error)) {
					throw new BrarovoException(error);
				}
				if (FileStateChecker.Checker.FileIsPresent(files, lockFile)) {
					hlp.DeleteFile(lockFile, out error);
					// The stale lock is also dropped from the list, so the check before
					// downloading always creates a fresh write lock.
					files.Remove(FileStateChecker.Checker.GetFile(files, lockFile));
				}
				if (FileStateChecker.Checker.FileIsLockForRead(files, remoteFileName)) {
					throw new BrarovoException(string.Format("File '{0}' is lock for read on remote resource",
													remoteFileName));
				}
				FileInfo fi = FileStateChecker.Checker.GetFile(files, remoteFileName);
				// A missing file is not an error: HasErrors is cleared and nothing is downloaded.
				if (fi == null) {
					LOG.InfoFormat("File '{0}' not found. Operation canceled.", remoteFileName);
					state.HasErrors = false;
					return false;
				}
				var prevModified = state.LastModifiedDate;
				long prevSize = state.LastSize;

				// Change is judged by size and timestamp only, not by content. For example, a
				// stored state of size 0 and DateTime.MinValue differs from a listed 1024-byte
				// file with a real timestamp, so that file is downloaded.
				if (fi.FileSize != prevSize || fi.LastModified != prevModified) {
					LOG.InfoFormat("File '{0}' has been changed since last downloading or previous attempt has been failed.", remoteFileName);
				} else {
					LOG.InfoFormat("File '{0}' not changed since last downloading.", remoteFileName);
					state.HasErrors = false;
					return false;
				}
				if (!FileStateChecker.Checker.FileIsPresent(files, lockFile) && !hlp.CreateEmptyFile(lockFile, out error)) {
					throw new BrarovoException(error);
				}
				// Plain concatenation works because the folder path ends with a separator.
				// DownloadFile receives the bare remote name here, whereas DownloadExtraFiles
				// prefixes remotePath.
				string localFileName = GetLocalDownloadingFolderPath() + remoteFileName;
				if (!hlp.DownloadFile(remoteFileName, localFileName, out error)) {
					throw new BrarovoException(error);
				}
				if (!hlp.DeleteFile(lockFile, out error)) {
					throw new BrarovoException(error);
				}
				// The state changes only after the download and lock removal both succeed. Any
				// exception above keeps the previous size and date, so the next run treats the
				// file as changed again.
				state.LastSize = fi.FileSize;
				state.LastModifiedDate = fi.LastModified;
				state.LastFileName = remoteFileName;
				return true;
			} finally {
				if (hlp != null) {
					BytesSend += hlp.BytesSend;
					BytesReceive += hlp.BytesReceive;
					hlp.ReleaseProtocol();
				}
			}
		}
		/// <summary> Создаёт информационный файл. </summary>
		public void WriteInfoFile(bool success, string info) {
			// Concatenated without a separator, so Settings.LocalDir must end with one for the
			// file to land inside that folder.
			string file = Settings.LocalDir + INFO_FILE_NAME;
			if (File.Exists(file)) {
				File.Delete(file);
			}
			var stb = new StringBuilder();
			stb.AppendFormat("[{0}] ", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			if (success) {
				stb.AppendLine("Статус: Ошибок нет");
			} else {
				stb.AppendLine("Статус: Произошла ошибка");
			}
			stb.AppendLine();
			stb.Append(info);
			// Code page 1251 relies on the provider registered in the static constructor.
			File.WriteAllText(file, stb.ToString(), Encoding.GetEncoding(1251));
		}
		private void CheckLocalDir() {
			if (!Directory.Exists(Settings.LocalDir)) {
				Directory.CreateDirectory(Settings.LocalDir);
			}
		}

		private void ProcessDownloadedFile(CryptoContainerInfo containerInfo) {
			// Decrypts with the publisher's Crypter before anything else. The processor then gets
			// the data first and the metadata second, and LocalDir is recreated if it is missing.
			byte[] lastdata = ParentPublisher.Crypter.DecryptData(containerInfo.Data);
			LOG.Debug("Checking folder for publishing..");
			CheckLocalDir();
			LOG.Debug("Process crypto container data..");
			DataProcessor.ProcessData(lastdata);
			LOG.Debug("Process crypto container metadata..");
			DataProcessor.ProcessCryptoContainerMetaData(containerInfo.MetadataStr);
		}
		private static CryptoContainerInfo LoadFileIntoCryptoContainer(string fileName) {
			LOG.DebugFormat("Reading crypto container '{0}'..", fileName);
			CryptoContainerInfo crypted;
			string err;
			// An unreadable container raises BrarovoException carrying the reader's error text.
			if (!CryptoContainerHelper.ReadContainer(fileName, out crypted, out err)) {
				throw new BrarovoException(err);
			}
			return crypted;
		}
		/// <summary> Выполняет основную работу. </summary>
		/// <param name="stateObj"> Локальное состояние загрузчика. </param>
		protected override bool DoOperation(WorkerLocalState stateObj) {
			// If the base declines, the run ends without touching the state or the processor.
			if (!base.DoOperation(stateObj)) {
				return false;
			}
			try {
				var state = (DownloaderLocalState)stateObj;
				// The processor's local-data hook runs on every run, before any remote check.
				DataProcessor.ProcessLocalDownloadedData();
				// A download always leads to processing. Otherwise the branch depends on HasErrors
				// as it stands after CheckAndDownloadFile, which clears it on the missing-file and
				// unchanged-file paths.
				if (CheckAndDownloadFile(state) || state.HasErrors) {
					LOG.Info("Process downloaded file..");
					string localFolderPath = GetLocalDownloadingFolderPath();
					string localFileName = ParentPublisher.GetUniqueFileName(DataProcessor.ExportFileName);
					// The file name is rebuilt the same way as the remote one, so it points at the
					// copy CheckAndDownloadFile saved.
					CryptoContainerInfo containerInfo = LoadFileIntoCryptoContainer(localFolderPath + localFileName);
					ProcessDownloadedFile(containerInfo);
					if (ParentPublisher.PublisherSettings.UseDuplexConnection && ResponseTransmitter != null && !OverrideDefaultCallback) {
						// The response carries Guid.Empty as the container ID and the local file
						// name as the container name. The processor may add its own tag before
						// AddResponse saves the queue.
						var response = new PublisherResponse(ResponseType.PacketProcessedSuccessfully, Guid.Empty, localFileName, ParentPublisher.CurrentOrganizationID, string.Empty, null);
						DataProcessor.DefaultGetUserDefineResponseTag(response);
						ResponseTransmitter.AddResponse(response);
					}
				}
				state.HasErrors = false;
				return true;
			} catch (Exception ex) {
				// Any failure flags the state and writes the exception into the info file. The
				// exception is then rethrown, so the caller still sees it; the success path writes
				// no info file.
				stateObj.HasErrors = true;
				WriteInfoFile(false, ex.ToString());
				throw;
			}
		}

		internal override bool DataCanBeProcessed(CryptoContainerInfo info, out string description) {
			return DataProcessor.DataCanBeProcessed(info, out description);
		}

		internal override void SetLastData(byte[] data) {
			LOG.Info("Process external file..");
			// The bytes go through a temporary file because containers are read from a path, and
			// the finally block removes that file even on failure.
			string tempFile = Path.GetTempFileName();
			try {
				File.WriteAllBytes(tempFile, data);
				CryptoContainerInfo containerInfo = LoadFileIntoCryptoContainer(tempFile);
				string organizationID;
				// The description is discarded; only the organization ID is used, to set
				// CurrentOrganizationID before processing.
				DataProcessor.GetDescriptionFromMetadata(containerInfo.MetadataStr, out organizationID);
				ParentPublisher.CurrentOrganizationID = organizationID;
				ProcessDownloadedFile(containerInfo);
			} finally {
				if (File.Exists(tempFile)) {
					File.Delete(tempFile);
				}
			}
		}
		#endregion
	}
}
