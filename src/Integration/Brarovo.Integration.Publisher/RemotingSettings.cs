/*
 * Reads and writes remoting channel settings on an XML node; the only channel type accepted is
 * "ipc", whose details live in an ipcSettings child and are handled by IPCChannelSettings through
 * the abstract RemotingChannelSettingsBase.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
    [Serializable]
    [DebuggerStepThrough]
    [Obsolete("Не используется")]
    public abstract class RemotingChannelSettingsBase : IXmlStored
    {
        public abstract void Load(XmlNode settingsNode);

        public abstract void Save(XmlNode settingsNode);
    }

    [Serializable]
    [DebuggerStepThrough]
    [Obsolete("Не используется")]
    public sealed class RemotingSettings : IXmlStored
    {
        public RemotingChannelType ChannelType { get; set; }

        public RemotingChannelSettingsBase ChannelSettings { get; private set; }

        public void Load(XmlNode settingsNode)
        {
            // Any other channelType, including a missing attribute read as empty, clears
            // ChannelSettings and throws, while ChannelType keeps its previous value.
            string channelTypeStr = XmlHelper.GetAttrValue(settingsNode, "channelType", string.Empty);
            if (channelTypeStr == "ipc")
            {
                this.ChannelType = RemotingChannelType.IPC;
                this.ChannelSettings = new IPCChannelSettings();
                this.ChannelSettings.Load(settingsNode.SelectSingleNode("ipcSettings"));
                return;
            }
            this.ChannelSettings = null;
            throw new BrarovoException(SettingsXmlConsts.GetInvalidArgumentText("channelType", channelTypeStr));
        }

        /// <summary>
        /// Only the IPC type writes anything, and Save relies on ChannelSettings having been set by
        /// a successful Load.
        /// </summary>
        public void Save(XmlNode settingsNode)
        {
            if (this.ChannelType == RemotingChannelType.IPC)
            {
                XmlHelper.SetAttribute(settingsNode, "channelType", "ipc");
                XmlNode node = XmlHelper.SetNode(settingsNode, "ipcSettings", null);
                this.ChannelSettings.Save(node);
            }
        }
    }
}
