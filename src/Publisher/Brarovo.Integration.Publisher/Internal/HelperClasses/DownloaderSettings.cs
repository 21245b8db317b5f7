/*
 * Configures download mode: the local or network folder that receives downloaded data, plus the
 * nested data processor settings, which the editor shows as an expandable child object. Both
 * members are loaded and saved only through the explicit IXmlStored implementation, so callers
 * must go through the interface.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	[DebuggerStepThrough]
	public sealed class DownloaderSettings : IXmlStored
	{
		private string localDir;

		[DisplayName("Папка для выгрузки")]
		[Description("Локальная или сетевая папка, куда будут копироваться загруженные данные")]
		public string LocalDir
		{
			get
			{
				return localDir;
			}
			set
			{
				localDir = value;
				// Ensures a trailing separator so file names can be appended directly, e.g.
				// "D:\Out" becomes "D:\Out\".
				if (!localDir.EndsWith(Path.DirectorySeparatorChar))
				{
					localDir += Path.DirectorySeparatorChar;
				}
			}
		}

		[DisplayName("Параметры DownloaderDataProcessor")]
		[Description("Параметры DownloaderDataProcessor")]
		[TypeConverter(typeof(ChildObjectConverter))]
		public DownloaderDataProcessorSettings DataProcessorSettings
		{
			get;
			private set;
		}

		void IXmlStored.Load(XmlNode settingsNode)
		{
			LocalDir = XmlHelper.GetAttrValue(settingsNode, "localDir", string.Empty);
			// Every Load creates a fresh processor settings object, replacing any previous one.
			DataProcessorSettings = new DownloaderDataProcessorSettings();
			DataProcessorSettings.Load(settingsNode);
		}

		void IXmlStored.Save(XmlNode settingsNode)
		{
			XmlHelper.SetAttribute(settingsNode, "localDir", LocalDir);
			XmlNode parNode = XmlHelper.SetNode(settingsNode, "downloaderDataProcessor");
			DataProcessorSettings.Save(parNode);
		}
	}
}
