/*
 * Names the assembly and type of the UploadPrepareWorker plug-in and holds that plug-in's own
 * settings object, all stored on one XML node.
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
    public sealed class UploaderPrepareWorkerSettings : IXmlStored
    {
        [DisplayName("Сборка")]
        [Description("Название сборки, где размещена реализация PrepareWorker")]
        public string UploaderAssembly { get; set; }

        [DisplayName("Тип")]
        [Description("Название типа, содержащего реализацию методов PrepareWorker")]
        public string UploaderTypeName { get; set; }

        /// <summary>
        /// The concrete type is whatever the plug-in's CreateSettings returns.
        /// </summary>
        [DisplayName("Параметры")]
        [Description("Специфические параметры выбранной реализации PrepareWorker")]
        [TypeConverter(typeof(ChildObjectConverter))]
        public IXmlStored UploaderSettings { get; private set; }

        /// <summary>
        /// Load creates a plug-in instance only to call CreateSettings, then loads those settings
        /// from the same node, so the plug-in's attributes sit beside uploaderAssembly and
        /// uploaderType. Errors from creating the instance propagate to the caller.
        /// </summary>
        public void Load(XmlNode settingsNode)
        {
            UploaderAssembly = XmlHelper.GetAttrValue(settingsNode, "uploaderAssembly", string.Empty);
            UploaderTypeName = XmlHelper.GetAttrValue(settingsNode, "uploaderType", string.Empty);
            UploadPrepareWorker uploaderInstance = AssemblyHelper.GetInstanceFrom<UploadPrepareWorker>(UploaderAssembly, UploaderTypeName);
            UploaderSettings = uploaderInstance.CreateSettings();
            UploaderSettings.Load(settingsNode);
        }

        /// <summary>
        /// UploaderSettings is set only by Load, so Save needs a Load before it.
        /// </summary>
        public void Save(XmlNode settingsNode)
        {
            XmlHelper.SetAttribute(settingsNode, "uploaderAssembly", UploaderAssembly);
            XmlHelper.SetAttribute(settingsNode, "uploaderType", UploaderTypeName);
            UploaderSettings.Save(settingsNode);
        }
    }
}
