/*
 * Holds the assembly and type names that select a DownloaderDataProcessor implementation, together
 * with that implementation's own settings object, and reads and writes them as XML. Load reads the
 * two names from the "downloaderDataProcessor" child node and creates a processor instance from
 * them. It then asks that processor for its settings object, which loads itself from the same
 * child node. Save writes the names as attributes and lets the nested settings save themselves, so
 * the format of the nested part is decided by the processor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Настройки DownloaderDataProcessor 
    /// </summary>
    [Serializable]
    [DebuggerStepThrough]
    public sealed class DownloaderDataProcessorSettings : IXmlStored {

        /// <summary>
        /// Сборка, где размещена реализация DownloaderDataProcessor
        /// </summary>
        [DisplayName("Сборка")]
        [Description("Название сборки, где размещена реализация DownloaderDataProcessor")]
        public string DownloaderProcessorAssembly {
            get;
            set;
        }

        /// <summary>
        /// Тип, содержащий реализацию методов DownloaderDataProcessor
        /// </summary>
        [DisplayName("Тип")]
        [Description("Название типа, содержащего реализацию методов DownloaderDataProcessor")]
        public string DownloaderProcessorTypeName {
            get;
            set;
        }


        /// <summary>
        /// Специфические параметры выбранной реализации DownloaderDataProcessor
        /// </summary>
        [DisplayName("Параметры")]
        [Description("Специфические параметры выбранной реализации DownloaderDataProcessor")]
        [TypeConverter(typeof(ChildObjectConverter))]
        public IXmlStored DownloaderProcessorSettings {
            // Only Load assigns this property, and it stays null until Load runs or when the
            // chosen processor returns no settings object.
            get;
            private set;
        }

        public void Load(XmlNode settingsNode) {
            XmlNode processorNode = settingsNode.SelectSingleNode("downloaderDataProcessor");

            DownloaderProcessorAssembly = processorNode.GetAttrValue("downloaderProcessorAssembly", string.Empty);
            DownloaderProcessorTypeName = processorNode.GetAttrValue("downloaderProcessorType", string.Empty);
            // The processor is instantiated while loading, so the named assembly and type must be
            // resolvable at this point for Load to succeed.
            var downloaderDataProcessor = AssemblyHelper.GetInstanceFrom<DownloaderDataProcessor>(DownloaderProcessorAssembly, DownloaderProcessorTypeName);
            DownloaderProcessorSettings = downloaderDataProcessor.CreateSettings();
            if (DownloaderProcessorSettings != null) {
                DownloaderProcessorSettings.Load(processorNode);
            }
        }

        public void Save(XmlNode settingsNode) {

            // Attributes go straight onto settingsNode itself, whereas Load reads them from the
            // "downloaderDataProcessor" child of the node it receives.
            settingsNode.SetAttribute("downloaderProcessorAssembly", DownloaderProcessorAssembly);
            settingsNode.SetAttribute("downloaderProcessorType", DownloaderProcessorTypeName);

            if (DownloaderProcessorSettings != null) {
                // The nested settings write into the same node as the names, just as in Load they
                // read from the node that holds the names.
                DownloaderProcessorSettings.Save(settingsNode);
            }
        }
    }
}
