// Stand-in for the host framework's Brarovo.Framework.Xml: attribute helpers and XmlSerializer state storage.
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Brarovo.Framework.Xml
{
    public static class XmlHelper
    {
        /// <summary>
        /// The attribute's value, or defaultValue for a missing node or attribute.
        /// </summary>
        public static T GetAttrValue<T>(this XmlNode node, string attrName, T defaultValue)
        {
            if (!CheckAttr(node, attrName))
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(node.Attributes[attrName].Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static bool CheckAttr(XmlNode node, string attrName)
        {
            return node != null && node.Attributes != null && node.Attributes[attrName] != null;
        }

        public static void SetAttribute(this XmlNode node, string attrName, string value)
        {
            ((XmlElement)node).SetAttribute(attrName, value);
        }

        /// <summary>
        /// Returns the child element name, made if it is absent.
        /// </summary>
        public static XmlNode SetNode(XmlNode node, string name, string value = null)
        {
            XmlNode child = node.SelectSingleNode(name) ?? node.AppendChild(node.OwnerDocument.CreateElement(name));
            if (value != null)
            {
                child.InnerText = value;
            }
            return child;
        }
    }

    public static class ObjectStateSaver
    {
        public static void SaveObjectState(string fileName, object obj)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                SaveObjectState(writer, obj);
            }
        }

        public static void SaveObjectState<T>(XmlWriter writer, T obj)
        {
            new XmlSerializer(obj.GetType()).Serialize(writer, obj);
        }

        public static bool LoadObjectState<T>(string fileName, out T obj)
        {
            return LoadObjectState(fileName, typeof(T), out obj);
        }

        public static bool LoadObjectState<T>(string fileName, Type type, out T obj)
        {
            obj = default(T);
            if (!File.Exists(fileName))
            {
                return false;
            }
            using (XmlReader reader = XmlReader.Create(fileName))
            {
                return LoadObjectState(reader, type, out obj);
            }
        }

        public static bool LoadObjectState<T>(XmlReader reader, Type type, out T obj)
        {
            obj = default(T);
            var serializer = new XmlSerializer(type);
            if (!serializer.CanDeserialize(reader))
            {
                return false;
            }
            obj = (T)serializer.Deserialize(reader);
            return true;
        }
    }
}
