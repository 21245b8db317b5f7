using System;
using System.IO;
using System.Xml;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Base for processors that receive the downloaded container data; the parent worker is always
	/// cast to Downloader.
	/// </summary>
	public abstract class DownloaderDataProcessor : LoadableDataProcessor {
		#region Methods
		/// <summary> Получить родителя. </summary>
		protected Downloader ParentDownloader {
			get { return (Downloader)ParentWorker; }
		}
		/// <summary> Обработать  переданные данные. </summary>
		/// <param name="data"> Данные. </param>
		public abstract void ProcessData(byte[] data);
		/// <summary> Выполняется при окончании раблоты пакета на клиенской машине. </summary>
		public virtual void ProcessLocalDownloadedData() {
		}
		/// <summary> Выполняется после загрузки данных из контейнера и данных в Publisher. </summary>
		/// <param name="metadata"></param>
		public virtual void ProcessCryptoContainerMetaData(string metadata) {
		}
		/// <summary> Получает тип отравителя. </summary>
		protected Type DataSenderType {
			get {
				return RelatedDataProcessorType;
			}
		}
		/// <summary> Тип локального сосотояния отправителя. </summary>
		protected abstract Type DataSenderLocalStateType { get; }
		/// <summary> Получает идентификатор организации и локальное состояние из сообщения. </summary>
		/// <param name="metadata">Сообщение.</param>
		/// <param name="organizationId">Идентификатор организации.</param>
		/// <param name="localState">Локальное состояние.</param>
		protected void GetOrganizationAndLocalStateFromMetadata(string metadata, out string organizationId, out object localState) {
			// The reads are positional. The metadata must hold a root element, then an element
			// whose text is the organization id, then the serialized local state. Whitespace or a
			// declaration between them would shift each step.
			using (StringReader stringReader = new StringReader(metadata)) {
				using (XmlTextReader xmlReader = new XmlTextReader(stringReader)) {
					xmlReader.Read();
					xmlReader.Read();
					organizationId = xmlReader.ReadString();
					xmlReader.Read();
					// The local state is read as DataSenderLocalStateType, so it must match the
					// type the sender wrote.
					ObjectStateSaver.LoadObjectState(xmlReader, DataSenderLocalStateType, out localState);
				}
			}
		}
		/// <summary> Получает описание сообщения. </summary>
		/// <param name="metadata"> Дополнительнаяя информация. </param>
		/// <param name="organizationID"> Идентификатор организации. </param>
		/// <returns> Описание сообщения. </returns>
		public string GetDescriptionFromMetadata(string metadata, out string organizationID) {
			object param;
			GetOrganizationAndLocalStateFromMetadata(metadata, out organizationID, out param);
			// A new sender instance is created only to describe the state. The type needs a
			// parameterless constructor and must derive from UploadPrepareWorker, or the cast
			// throws.
			return ((UploadPrepareWorker)Activator.CreateInstance(DataSenderType)).GetDataDescription(param);
		}
		/// <summary> Можно ли обработать указанный пакет. </summary>
		/// <param name="info"> Пакет. </param>
		/// <returns> Возвращает true, если можно обработать указанный пакет, иначе false. </returns>
		public virtual bool DataCanBeProcessed(CryptoContainerInfo info, out string description) {
			description = null;
			// The cheap checks run first, so metadata is parsed only for containers of the right
			// owner type.
			if (!ParentDownloader.ParentPublisher.Crypter.ContainerCanBeProcessed(info)) {
				return false;
			}
			// Compared by the short type name and case-sensitively; a namespace difference is not
			// seen.
			if (info.OwnerTypeStr != DataSenderType.Name) {
				return false;
			}
			string organizationID;
			description = GetDescriptionFromMetadata(info.MetadataStr, out organizationID);
			// Organization ids are matched case-insensitively. An empty organization list rejects
			// every container.
			foreach (string orgID in ParentDownloader.ParentPublisher.OrganizationIDs) {
				if (string.Compare(organizationID, orgID, true) == 0) {
					return true;
				}
			}
			return false;
		}
		internal virtual void SetLastData(byte[] data) {
			ProcessData(data);
		}
		#endregion
		public virtual void DefaultGetUserDefineResponseTag(PublisherResponse response) { }
	}
}
