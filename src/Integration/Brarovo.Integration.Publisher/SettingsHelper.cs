/*
 * Reads an optional integer attribute: null when XmlHelper.CheckAttr reports it missing, otherwise
 * the value from XmlHelper.GetAttrValue with 0 as its fallback.
 */
using Brarovo.Framework.Xml;
using System;
using System.Diagnostics;
using System.Xml;

namespace Brarovo.Integration.Publisher
{
    [Serializable]
    [DebuggerStepThrough]
    static internal class SettingsHelper
    {
        internal static int? GetNullableAttrValueInt(XmlNode xn, string attrName)
        {
            return XmlHelper.CheckAttr(xn, attrName) ? XmlHelper.GetAttrValue<int>(xn, attrName, 0) : (int?)null;
        }
    }
}
