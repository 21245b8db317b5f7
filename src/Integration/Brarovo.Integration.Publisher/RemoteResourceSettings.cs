/*
 * Holds the connection settings for one remote resource (kind, address, timeouts, retry counts,
 * optional access and proxy sub-settings and an entity cache mode) and maps them to and from the
 * attributes and child elements of one XML node. Load fills the properties from the node, and Save
 * writes them back under the same names, writing optional values only when they are set. The
 * attributes on each property give it a caption and description in a property grid, and
 * ChildObjectConverter lets the two sub-setting objects expand there. Both sub-setting properties
 * have private setters, so Load is the only place that creates or clears them.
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
    public sealed class RemoteResourceSettings : IXmlStored
    {
        [DisplayName("Тип")]
        [Description("Тип удаленного ресурса")]
        public RemoteResourceType ResourceType { get; set; }

        [DisplayName("Адрес")]
        [Description("Адрес удаленного ресурса")]
        public string Address { get; set; }

        /// <summary>
        /// Each nullable value here is null when its attribute was absent on Load, and Save then
        /// leaves the attribute out, so an absent value stays absent after a round trip.
        /// </summary>
        [DisplayName("Таймаут соединения (мс)")]
        [Description("Таймаут (в миллисекундах), по истечении которого попытка соединения будет признана неудачной")]
        public int? ConnectTimeoutInMs { get; set; }

        [DisplayName("Таймаут записи (мс)")]
        [Description("Таймаут (в миллисекундах), по истечении которого попытка отправить данные на удаленный ресурс будет признана неудачной")]
        public int? WriteTimeoutInMs { get; set; }

        [DisplayName("Таймаут чтения (мс)")]
        [Description("Таймаут (в миллисекундах), по истечении которого попытка прочитать данные с удаленного ресурса будет признана неудачной")]
        public int? ReadTimeoutInMs { get; set; }

        [DisplayName("Задержка (мс)")]
        [Description("Задержка (в миллисекундах) между попытками обращения к удаленному ресурсу в случае возникновения ошибки")]
        public int? AttemptDelayInMs { get; set; }

        [DisplayName("Количество попыток")]
        [Description("Количество попыток произвести операцию с удаленным ресурсом в случае возникновения ошибок")]
        public int? AttemptCount { get; set; }

        [DisplayName("Параметры доступа")]
        [Description("Авторизационные параметры доступа к удаленному ресурсу")]
        [TypeConverter(typeof(ChildObjectConverter))]
        public AuthorizedAccessSettingsSimple AccessSettings { get; private set; }

        [DisplayName("Proxy-сервер")]
        [Description("Параметры Proxy-сервера")]
        [TypeConverter(typeof(ChildObjectConverter))]
        public ProxySettings ProxySettings { get; private set; }

        [DisplayName("Тип EntityManager-а")]
        [Description("Какой использовать EntityManager при соединении с сервером RMS")]
        public EntityCacheMode? EntityCacheMode { get; set; }

        public void Load(XmlNode settingsNode)
        {
            // A missing attribute reads as the empty string and falls to the default case, so
            // resourceType is required; the match is exact and case-sensitive, so "FTP" is
            // rejected, and resourceType="sftp" throws with the text "Unsupported value for node
            // 'resourceType: sftp'".
            string resourceTypeStr = XmlHelper.GetAttrValue(settingsNode, "resourceType", string.Empty);
            switch (resourceTypeStr)
            {
                case "ftp":
                    ResourceType = RemoteResourceType.FTP;
                    break;
                case "http":
                    ResourceType = RemoteResourceType.HTTP;
                    break;
                case "localfs":
                    ResourceType = RemoteResourceType.LocalFileSystem;
                    break;
                default:
                    throw new BrarovoException(SettingsXmlConsts.GetInvalidArgumentText("resourceType", resourceTypeStr));
            }
            // Address becomes the empty string rather than null when the attribute is absent.
            Address = XmlHelper.GetAttrValue(settingsNode, "address", string.Empty);
            ConnectTimeoutInMs = SettingsHelper.GetNullableAttrValueInt(settingsNode, "connectTimeoutInMs");
            WriteTimeoutInMs = SettingsHelper.GetNullableAttrValueInt(settingsNode, "writeTimeoutInMs");
            ReadTimeoutInMs = SettingsHelper.GetNullableAttrValueInt(settingsNode, "readTimeoutInMs");
            AttemptDelayInMs = SettingsHelper.GetNullableAttrValueInt(settingsNode, "attemptDelayInMs");
            AttemptCount = SettingsHelper.GetNullableAttrValueInt(settingsNode, "attemptCount");

            // Each sub-settings object is rebuilt from its child element, or set to null when the
            // child is absent, so loading into a reused instance drops sub-settings left from an
            // earlier Load.
            XmlNode accessNode = settingsNode.SelectSingleNode("accessSettings");
            if (accessNode != null)
            {
                AccessSettings = new AuthorizedAccessSettingsSimple();
                AccessSettings.Load(accessNode);
            }
            else
            {
                AccessSettings = null;
            }

            XmlNode proxyNode = settingsNode.SelectSingleNode("proxySettings");
            if (proxyNode != null)
            {
                ProxySettings = new ProxySettings();
                ProxySettings.Load(proxyNode);
            }
            else
            {
                ProxySettings = null;
            }

            // The text is compared exactly and case-sensitively with the enum member names
            // Filtered, RMS and Non; an empty or absent attribute, or any other text, assigns
            // nothing, so EntityCacheMode keeps whatever it held before this call (null on a fresh
            // instance).
            string entityManagerType = XmlHelper.GetAttrValue(settingsNode, "entityManager", string.Empty);
            if (!string.IsNullOrEmpty(entityManagerType))
            {
                if (entityManagerType == Brarovo.Integration.Publisher.EntityCacheMode.Filtered.ToString())
                {
                    EntityCacheMode = Brarovo.Integration.Publisher.EntityCacheMode.Filtered;
                }
                else if (entityManagerType == Brarovo.Integration.Publisher.EntityCacheMode.RMS.ToString())
                {
                    EntityCacheMode = Brarovo.Integration.Publisher.EntityCacheMode.RMS;
                }
                else if (entityManagerType == Brarovo.Integration.Publisher.EntityCacheMode.Non.ToString())
                {
                    EntityCacheMode = Brarovo.Integration.Publisher.EntityCacheMode.Non;
                }
            }
        }

        public void Save(XmlNode settingsNode)
        {
            // A ResourceType outside the three handled members writes no resourceType attribute,
            // and a later Load of such a fresh node then throws.
            switch (ResourceType)
            {
                case RemoteResourceType.FTP:
                    XmlHelper.SetAttribute(settingsNode, "resourceType", "ftp");
                    break;
                case RemoteResourceType.HTTP:
                    XmlHelper.SetAttribute(settingsNode, "resourceType", "http");
                    break;
                case RemoteResourceType.LocalFileSystem:
                    XmlHelper.SetAttribute(settingsNode, "resourceType", "localfs");
                    break;
            }
            // Address is written even when empty; the timeouts are written in a different order
            // than Load reads them, which is harmless because each attribute is read by name.
            XmlHelper.SetAttribute(settingsNode, "address", Address);
            if (ConnectTimeoutInMs.HasValue)
            {
                XmlHelper.SetAttribute(settingsNode, "connectTimeoutInMs", ConnectTimeoutInMs.Value.ToString());
            }
            if (ReadTimeoutInMs.HasValue)
            {
                XmlHelper.SetAttribute(settingsNode, "readTimeoutInMs", ReadTimeoutInMs.Value.ToString());
            }
            if (WriteTimeoutInMs.HasValue)
            {
                XmlHelper.SetAttribute(settingsNode, "writeTimeoutInMs", WriteTimeoutInMs.Value.ToString());
            }
            if (AttemptDelayInMs.HasValue)
            {
                XmlHelper.SetAttribute(settingsNode, "attemptDelayInMs", AttemptDelayInMs.Value.ToString());
            }
            if (AttemptCount.HasValue)
            {
                XmlHelper.SetAttribute(settingsNode, "attemptCount", AttemptCount.Value.ToString());
            }

            // Child elements are written only for non-null sub-settings, which mirrors Load
            // setting a property to null when its child is missing.
            if (AccessSettings != null)
            {
                XmlNode accessNode = XmlHelper.SetNode(settingsNode, "accessSettings", null);
                AccessSettings.Save(accessNode);
            }

            if (ProxySettings != null)
            {
                XmlNode proxyNode = XmlHelper.SetNode(settingsNode, "proxySettings", null);
                ProxySettings.Save(proxyNode);
            }

            if (EntityCacheMode != null)
            {
                // ToString on the nullable gives the enum member name, the same text Load compares
                // against, so the value survives a round trip.
                XmlHelper.SetAttribute(settingsNode, "entityManager", EntityCacheMode.ToString());
            }
        }
    }
}
