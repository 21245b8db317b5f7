/*
 * Top-level uploader settings, read from an uploaderPrepareWorker child element that carries both
 * the expiry interval for unique files and the plug-in settings.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
    [Serializable]
    [DebuggerStepThrough]
    public sealed class UploaderSettings : IXmlStored
    {
        /// <summary>
        /// This value is passed to XmlHelper.GetAttrValue as the fallback for a missing
        /// uniqueFilesExpiredTimeInDay attribute.
        /// </summary>
        const int DEFAULT_UNIQUE_FILES_EXPIRED_TIME_IN_DAY = 30;

        [DisplayName("Параметры PrepareWorker")]
        [Description("Параметры PrepareWorker")]
        [TypeConverter(typeof(ChildObjectConverter))]
        public UploaderPrepareWorkerSettings PrepareWorkerSettings { get; private set; }

        [DisplayName("Интервал устаревания уникальных файлов")]
        [Description("Интервал устаревания уникальных файлов (в сутках). По истечении этого интервала файлы будут удалены с внешнего ресурса.")]
        public int UniqueFilesExpiredTimeInDay { get; private set; }

        /// <summary>
        /// The expiry attribute is read from the child, not from settingsNode, and the same child
        /// is passed to UploaderPrepareWorkerSettings; Load expects the child to exist.
        /// </summary>
        public void Load(XmlNode settingsNode)
        {
            XmlNode prepareWorkerNode = settingsNode.SelectSingleNode("uploaderPrepareWorker");
            this.UniqueFilesExpiredTimeInDay = XmlHelper.GetAttrValue(prepareWorkerNode, "uniqueFilesExpiredTimeInDay", DEFAULT_UNIQUE_FILES_EXPIRED_TIME_IN_DAY);
            this.PrepareWorkerSettings = new UploaderPrepareWorkerSettings();
            this.PrepareWorkerSettings.Load(prepareWorkerNode);
        }

        /// <summary>
        /// Save mirrors Load: it writes the expiry and the plug-in settings onto the child returned
        /// by XmlHelper.SetNode, so PrepareWorkerSettings must have been loaded first.
        /// </summary>
        public void Save(XmlNode settingsNode)
        {
            XmlNode prepareWorkerNode = XmlHelper.SetNode(settingsNode, "uploaderPrepareWorker", null);
            XmlHelper.SetAttribute(prepareWorkerNode, "uniqueFilesExpiredTimeInDay", UniqueFilesExpiredTimeInDay.ToString());
            this.PrepareWorkerSettings.Save(prepareWorkerNode);
        }
    }
}
