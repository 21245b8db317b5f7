// Example handlers, the caller's part of the plug-in: the plainest pair that runs every job (a file in, a file out).
using System;
using System.IO;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.Integration.Publisher;

namespace PublisherHost
{
    /// <summary>
    /// Settings of FileUploadPrepareWorker: the source file and the folder of .dat files.
    /// </summary>
    public sealed class FileUploadSettings : IXmlStored
    {
        /// <summary>
        /// Path that GetDataForUploading reads; Load sets it to an empty string when the attribute
        /// is absent.
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// Folder that GetExtraUploadFiles scans for *.dat files.
        /// </summary>
        public string DatFolder { get; set; }

        public void Load(XmlNode settingsNode)
        {
            SourceFile = XmlHelper.GetAttrValue(settingsNode, "sourceFile", string.Empty);
            DatFolder = XmlHelper.GetAttrValue(settingsNode, "datFolder", string.Empty);
        }

        /// <summary>
        /// Writes the same attribute names that Load reads, so saved settings load back.
        /// </summary>
        public void Save(XmlNode settingsNode)
        {
            XmlHelper.SetAttribute(settingsNode, "sourceFile", SourceFile);
            XmlHelper.SetAttribute(settingsNode, "datFolder", DatFolder);
        }
    }

    /// <summary>
    /// The sender's state, written into the container's metadata and read back by the downloader side.
    /// </summary>
    public sealed class FileDataState
    {
        /// <summary>
        /// Only the file name, since GetDataForUploading strips the directory with
        /// Path.GetFileName.
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// Byte count of the data read, not a size taken from the file system.
        /// </summary>
        public long Size { get; set; }

        public DateTime PreparedAt { get; set; }
    }

    public sealed class FileUploadPrepareWorker : UploadPrepareWorker
    {
        /// <summary>
        /// Set by Initialize; GetDataForUploading and GetExtraUploadFiles dereference it, so
        /// Initialize has to run first.
        /// </summary>
        private FileUploadSettings settings;

        /// <summary>
        /// Replaced on each successful read in GetDataForUploading; a missing file returns null and
        /// leaves the previous state in place, and it stays null until the first read.
        /// </summary>
        private FileDataState lastState;

        public override string DisplayName => "File uploader";

        public override Type RelatedDataProcessorType => typeof(FileDataProcessor);

        public override IXmlStored CreateSettings()
        {
            return new FileUploadSettings();
        }

        public override void Initialize(IXmlStored settings)
        {
            this.settings = (FileUploadSettings)settings;
        }

        public override byte[] GetDataForUploading()
        {
            if (!File.Exists(settings.SourceFile))
            {
                return null;
            }
            byte[] data = File.ReadAllBytes(settings.SourceFile);
            // For example, a source path ending in data.bin with 1024 bytes gives SourceFile
            // "data.bin" and Size 1024, with PreparedAt in local time.
            lastState = new FileDataState { SourceFile = Path.GetFileName(settings.SourceFile), Size = data.Length, PreparedAt = DateTime.Now };
            return data;
        }

        public override void WriteCryptoContainerMetadata(XmlWriter writer)
        {
            base.WriteCryptoContainerMetadata(writer);
            // Saves whatever lastState holds at this point, which is the state from the most
            // recent successful read, or null if there has been none.
            ObjectStateSaver.SaveObjectState(writer, lastState);
        }

        public override string GetDataDescription(object state)
        {
            // The cast requires a FileDataState, which is the type FileDataProcessor declares as
            // DataSenderLocalStateType.
            var fileState = (FileDataState)state;
            // Gives, for example, "data.bin, 1024 bytes, prepared " followed by the time in
            // yyyy-MM-dd HH:mm:ss form.
            return string.Format("{0}, {1} bytes, prepared {2:yyyy-MM-dd HH:mm:ss}", fileState.SourceFile, fileState.Size, fileState.PreparedAt);
        }

        public override string GetLastDataDescription()
        {
            // Returns an empty string until something has been read.
            return lastState == null ? string.Empty : GetDataDescription(lastState);
        }

        public override string[] GetExtraUploadFiles()
        {
            // Returns null when the folder does not exist, and an empty array when it exists but
            // holds no matching files.
            return Directory.Exists(settings.DatFolder) ? Directory.GetFiles(settings.DatFolder, "*.dat") : null;
        }

        public override void OnOperationCompleteSuccesfull(string file)
        {
            // Removes the given file once its operation reports success.
            File.Delete(file);
        }

        public override bool OnAcceptResponse(PublisherResponse response)
        {
            LOG.Info("Response accepted: " + response);
            // Logs the response and accepts every one.
            return true;
        }
    }

    public sealed class FileDataProcessor : DownloaderDataProcessor
    {
        public override string DisplayName => "File downloader";

        /// <summary>
        /// Each handler names the other as its related type, which pairs them.
        /// </summary>
        public override Type RelatedDataProcessorType => typeof(FileUploadPrepareWorker);

        /// <summary>
        /// The type that the state written by FileUploadPrepareWorker.WriteCryptoContainerMetadata
        /// is read back as.
        /// </summary>
        protected override Type DataSenderLocalStateType => typeof(FileDataState);

        /// <summary>
        /// Writes the data into LocalDir under ExportFileName, made unique for the organization as the container's name is.
        /// </summary>
        public override void ProcessData(byte[] data)
        {
            // The path is built by plain string concatenation, so LocalDir has to end with a
            // directory separator for the file to land inside it.
            File.WriteAllBytes(ParentDownloader.Settings.LocalDir + ParentDownloader.ParentPublisher.GetUniqueFileName(ExportFileName), data);
        }
    }
}
