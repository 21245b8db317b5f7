/*
 * Stores one object name for a remoting channel in the "objectName" attribute of the given node.
 * Load passes an empty string as the default when reading it.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Не используется
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	[Obsolete("Не используется")]
	public sealed class IPCChannelSettings : RemotingChannelSettingsBase
	{
		public string ObjectName
		{
			get;
			set;
		}

		public override void Load(XmlNode settingsNode)
		{
			ObjectName = XmlHelper.GetAttrValue(settingsNode, "objectName", string.Empty);
		}

		public override void Save(XmlNode settingsNode)
		{
			XmlHelper.SetAttribute(settingsNode, "objectName", ObjectName);
		}
	}
}
