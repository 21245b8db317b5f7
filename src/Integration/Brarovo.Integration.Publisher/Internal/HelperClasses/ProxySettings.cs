/*
 * Holds proxy server parameters (address, port, login, password) for a settings editor and stores
 * each as an attribute of one XML node. Load passes an empty string or 0 as the default for each
 * attribute, and Save writes them back by the same attribute names.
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
	public sealed class ProxySettings : IXmlStored
	{
		[DisplayName("Адрес")]
		[Description("Адрес сервера")]
		public string Address { get; set; }

		[DisplayName("Порт")]
		[Description("Порт")]
		public int Port { get; set; }

		[DisplayName("Логин")]
		[Description("Логин для доступа к серверу")]
		public string Login { get; set; }

		[DisplayName("Пароль")]
		[Description("Пароль для доступа к серверу")]
		public string Password { get; set; }

		public void Load(XmlNode settingsNode)
		{
			Address = XmlHelper.GetAttrValue(settingsNode, "address", string.Empty);
			Port = XmlHelper.GetAttrValue(settingsNode, "port", 0);
			Login = XmlHelper.GetAttrValue(settingsNode, "login", string.Empty);
			Password = XmlHelper.GetAttrValue(settingsNode, "password", string.Empty);
		}

		public void Save(XmlNode settingsNode)
		{
			XmlHelper.SetAttribute(settingsNode, "address", Address);
			XmlHelper.SetAttribute(settingsNode, "login", Login);
			XmlHelper.SetAttribute(settingsNode, "password", Password);
			// The port is written as decimal text, for example 8080 as "8080".
			XmlHelper.SetAttribute(settingsNode, "port", Port.ToString());
		}
	}
}
