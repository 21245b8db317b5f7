/*
 * Holds a login and password pair that a settings editor shows by display name. The pair is stored
 * in the "login" and "password" attributes of one XML node, and Load passes an empty string as the
 * default for each.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	[DebuggerStepThrough]
	public sealed class AuthorizedAccessSettingsSimple : IXmlStored
	{
		[DisplayName("Логин")]
		[Description("Логин для доступа к ресурсу")]
		public string Login { get; set; }

		[DisplayName("Пароль")]
		[Description("Пароль для доступа к ресурсу")]
		public string Password { get; set; }

		public void Load(XmlNode settingsNode)
		{
			Password = XmlHelper.GetAttrValue(settingsNode, "password", string.Empty);
			Login = XmlHelper.GetAttrValue(settingsNode, "login", string.Empty);
		}

		public void Save(XmlNode settingsNode)
		{
			XmlHelper.SetAttribute(settingsNode, "password", Password);
			XmlHelper.SetAttribute(settingsNode, "login", Login);
		}
	}
}
