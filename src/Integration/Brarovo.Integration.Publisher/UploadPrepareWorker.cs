/*
 * Base class for the plug-in that produces the bytes an Uploader encrypts and sends, with the
 * hooks the Uploader calls around that work: container metadata, extra files to upload, acceptance
 * of responses and completion notices.
 */
using System;
using System.Xml;

namespace Brarovo.Integration.Publisher
{
    public abstract class UploadPrepareWorker : LoadableDataProcessor
    {
        public abstract byte[] GetDataForUploading();

        public abstract string GetDataDescription(object state);

        /// <summary>
        /// The cast assumes the parent worker is an Uploader and throws InvalidCastException
        /// otherwise.
        /// </summary>
        protected Uploader ParentUploader
        {
            get { return (Uploader)ParentWorker; }
        }

        public virtual void WriteCryptoContainerMetadata(XmlWriter writer)
        {
            writer.WriteStartElement("organizationID");
            writer.WriteString(ParentUploader.ParentPublisher.CurrentOrganizationID);
            writer.WriteEndElement();
        }

        public virtual string GetLastDataDescription()
        {
            return string.Empty;
        }

        public virtual void OnOperationCompleteSuccesfull()
        {
        }

        public virtual bool OnAcceptResponse(PublisherResponse response)
        {
            return true;
        }

        public virtual void OnLogResult(bool error, Exception ex, string message)
        {
        }

        /// <summary>
        /// Null means there are no extra files, and Uploader then skips its loop.
        /// </summary>
        public virtual string[] GetExtraUploadFiles()
        {
            return null;
        }

        public virtual void OnOperationCompleteSuccesfull(string file)
        {
        }
    }
}
