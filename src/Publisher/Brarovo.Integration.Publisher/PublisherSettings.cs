/*
 * Holds the whole configuration of one publisher instance, shown in a settings editor and read
 * from or written to an XML tree. The root node carries the organization IDs, the temp folder and
 * two flags. Child nodes hold the remote resource, optional cyclic operation settings and crypto
 * settings, plus a "mode" node with duplex, naming and worker options. The "modeType" value
 * decides both Mode and which worker settings class is created. Save writes the same layout back,
 * so a saved tree can be loaded again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	[DebuggerStepThrough]
	public sealed class PublisherSettings : BasePluginSettings
	{
        [DisplayName("Работать с dat файлами напрямую")]
        [Description("Устанавливается true для одного загрузчика и одного выгрузчика (использутеся для новостей и мотивационных программ)")]
        public bool WorkWithCommonDatFiles { get; set; }
        
        [DisplayName("Центральный офис"), Description("Устанавливается true, для ЦО.")]
		public bool IsCentalOffice { get; set; }

		/// <summary>
		/// Kept as the raw ';'-separated string; Publisher.Initialize splits it into a list.
		/// </summary>
		[DisplayName("ID организаций"), Description("Уникальные идентификаторы организаций, обрабатываемых одним экземпляром Publisher, через ';'")]
		public string OrganizationIDs { get; set; }

		private string tempFolder;
		[DisplayName("Временная папка"), Description("Полный путь к папке, которая будет использована для промежуточного хранения данных")]
		public string TempFolder
		{
			get
			{
				return tempFolder;
			}
			set
			{
				tempFolder = value;
				// Ensures a trailing separator so names can be appended by concatenation, e.g.
				// "C:\Temp" becomes "C:\Temp\".
				if (!tempFolder.EndsWith(Path.DirectorySeparatorChar))
				{
					tempFolder += Path.DirectorySeparatorChar;
				}
			}
		}

		[TypeConverter(typeof(ChildObjectConverter))]
		[DisplayName("Удаленный ресурс"), Description("Параметры удаленного ресурса с которым будет работать Publisher")]
		public RemoteResourceSettings RemoteResource { get; private set; }

		[DisplayName("Операция"), Description("Параметры операции проверки состояния")]
		[TypeConverter(typeof(ChildObjectConverter))]
		public CyclicOperationSettings OperationSettings { get; private set; }

		[DisplayName("Криптография"), Description("Параметры шифрования данных")]
		[TypeConverter(typeof(ChildObjectConverter))]
		public CryptoSettings CryptoSettings { get; private set; }

		[DisplayName("Режим"), Description("Режим работы Publisher (загрузка/скачивание)")]
		public PublisherMode Mode { get; private set; }

		[DisplayName("Параметры модуля"), Description("Параметры модуля, осуществляющего загрузку/скачивание")]
		[TypeConverter(typeof(ChildObjectConverter))]
		public IXmlStored WorkerSettings { get; private set; }

		/// <summary>
		/// Использовать обратную связь - будет запускаться потом отдельно
		/// </summary>
		[DisplayName("Использовать обратную связь"), Description("При включении режима появляется возможность получения уведомлений от принимающей стороны")]
		public bool UseDuplexConnection { get; private set; }

		/// <summary>
		/// Used when the mode node has no duplexSyncIntervalInMin attribute.
		/// </summary>
		private const int DEFAULT_DUPLEX_CHECK_INTERVAL_IN_MIN = 60;
		[DisplayName("Периодичность проверки ответов")]
		[Description("Периодичность (в минутах) проверки ответов от противоположной стороны")]
		public int DuplexCheckIntervalInMin { get; private set; }

		/// <summary>
		/// Использовать уникальные имена для файлов, по-умолчанию имена получаемых и отправляемых файлов должны совпадать
		/// </summary>
		[DisplayName("Использовать уникальные имена файлов")]
		[Description("При включении режима, каждый файл, передаваемый на внешний ресурс, будет иметь уникальное имя")]
		public bool UseUniqueFileNames { get; private set; }

		/// <summary>
		/// Имя класса для процессора, отличного от дефолтного, в случае загрузки с несколькими настройками (например сертификаты и сервисы бонусной системы)
		/// </summary>
		[DisplayName("Перекрытый парный DataProcessor")]
		[Description("Переопределение парного DataProcessor'а для сложных случаев - когда один объект может использоваться с несколькими")]
		public string OverridedRelatedProcessorType { get; private set; }

		public override void Load(XmlNode settingsNode)
		{
			OrganizationIDs = XmlHelper.GetAttrValue(settingsNode, "organizationIDs", string.Empty);
			// Without a tempFolder attribute, the folder defaults to a LocalStore subfolder of the
			// application base directory.
			TempFolder = XmlHelper.GetAttrValue(settingsNode, "tempFolder", AppDomain.CurrentDomain.BaseDirectory + "LocalStore" + Path.DirectorySeparatorChar);
			IsCentalOffice = XmlHelper.GetAttrValue<bool>(settingsNode, "centralOffice", false);
            WorkWithCommonDatFiles = XmlHelper.GetAttrValue(settingsNode, "commonDatFiles", false);
			// The remoteResource and cryptoSettings children are always loaded, while
			// operationSettings is optional.
			XmlNode node = settingsNode.SelectSingleNode("remoteResource");
			RemoteResource = new RemoteResourceSettings();
			RemoteResource.Load(node);
			node = settingsNode.SelectSingleNode("operationSettings");
			// Without an operationSettings node, the property stays null, and Save then omits the
			// node.
			if (node != null)
			{
				OperationSettings = new CyclicOperationSettings();
				OperationSettings.Load(node);
			}
			node = settingsNode.SelectSingleNode("cryptoSettings");
			CryptoSettings = new CryptoSettings();
			CryptoSettings.Load(node);
			// All remaining options, including the worker's own settings, are read from the mode
			// child node rather than the root.
			node = settingsNode.SelectSingleNode("mode");
			UseDuplexConnection = XmlHelper.GetAttrValue(node, "useDuplexConnection", false);
			// In XML the attribute is named duplexSyncIntervalInMin; a missing one gives 60
			// minutes.
			DuplexCheckIntervalInMin = XmlHelper.GetAttrValue(node, "duplexSyncIntervalInMin", DEFAULT_DUPLEX_CHECK_INTERVAL_IN_MIN);
			UseUniqueFileNames = XmlHelper.GetAttrValue(node, "useUniqueFileNames", false);
			OverridedRelatedProcessorType = XmlHelper.GetAttrValue(node, "overridedRelatedProcessorType", string.Empty);

			// Matching is case-sensitive: only "downloader" and "uploader" are accepted, and
			// anything else, including a missing attribute, throws.
			string modeType = XmlHelper.GetAttrValue(node, "modeType", string.Empty);
			switch (modeType)
			{
				case "downloader":
					Mode = PublisherMode.Downloader;
					WorkerSettings = new DownloaderSettings();
					// Worker settings come from a workerSettings node nested under mode.
					WorkerSettings.Load(node.SelectSingleNode("workerSettings"));
					break;
				case "uploader":
					Mode = PublisherMode.Uploader;
					WorkerSettings = new UploaderSettings();
					WorkerSettings.Load(node.SelectSingleNode("workerSettings"));
					break;
				default:
					throw new BrarovoException(SettingsXmlConsts.GetInvalidArgumentText("modeType", modeType));
			}
		}

		public override void Save(XmlNode settingsNode)
		{
			XmlHelper.SetAttribute(settingsNode, "organizationIDs", OrganizationIDs);
			// Writes the backing field, which already includes the trailing separator added by the
			// setter.
			XmlHelper.SetAttribute(settingsNode, "tempFolder", tempFolder);
			// Booleans are written with bool.ToString, which gives "True" or "False".
			XmlHelper.SetAttribute(settingsNode, "centralOffice", IsCentalOffice.ToString());
            XmlHelper.SetAttribute(settingsNode, "commonDatFiles", WorkWithCommonDatFiles.ToString());
			XmlNode parNode;
			parNode = XmlHelper.SetNode(settingsNode, "remoteResource");
			RemoteResource.Save(parNode);
			if (OperationSettings != null)
			{
				parNode = XmlHelper.SetNode(settingsNode, "operationSettings");
				OperationSettings.Save(parNode);
			}
			parNode = XmlHelper.SetNode(settingsNode, "cryptoSettings");
			CryptoSettings.Save(parNode);
			parNode = XmlHelper.SetNode(settingsNode, "mode");
			XmlHelper.SetAttribute(parNode, "useDuplexConnection", UseDuplexConnection.ToString());
			XmlHelper.SetAttribute(parNode, "duplexSyncIntervalInMin", DuplexCheckIntervalInMin.ToString());
			XmlHelper.SetAttribute(parNode, "useUniqueFileNames", UseUniqueFileNames.ToString());
			// The attribute is skipped when empty, and Load reads a missing attribute back as an
			// empty string, so the value survives the round trip.
			if (!String.IsNullOrEmpty(OverridedRelatedProcessorType))
			{
				XmlHelper.SetAttribute(parNode, "overridedRelatedProcessorType", OverridedRelatedProcessorType);
			}
			// Writes the modeType string that Load maps back to the same Mode and worker settings
			// class.
			switch (Mode)
			{
				case PublisherMode.Uploader:
					XmlHelper.SetAttribute(parNode, "modeType", "uploader");
					break;
				case PublisherMode.Downloader:
					XmlHelper.SetAttribute(parNode, "modeType", "downloader");
					break;
			}
			// The worker settings node is created under mode, where Load looks for it.
			parNode = XmlHelper.SetNode(parNode, "workerSettings");
			WorkerSettings.Save(parNode);
		}

	}
}
