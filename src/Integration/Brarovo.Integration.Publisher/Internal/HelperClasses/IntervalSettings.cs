/*
 * Describes an interval as a unit and a count, stored in the "measureType" and "value" attributes
 * of one XML node. Load maps the short unit codes to IntervalMeasureType and Save maps them back,
 * so both switches must list the same six code/unit pairs.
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
	public sealed class IntervalSettings : IXmlStored
	{
		[DisplayName("Тип")]
		[Description("Тип интервала")]
		public IntervalMeasureType MeasureType { get; set; }

		[DisplayName("Значение")]
		[Description("Значение")]
		public int Val { get; set; }

		public void Load(XmlNode settingsNode)
		{
			// An empty or unrecognized code matches no case, so MeasureType keeps whatever value
			// it had before Load; on a new object that is the default value of
			// IntervalMeasureType.
			string measureType = XmlHelper.GetAttrValue(settingsNode, "measureType", string.Empty);
			switch (measureType)
			{
				case "sec":
					MeasureType = IntervalMeasureType.Second;
					break;
				case "min":
					MeasureType = IntervalMeasureType.Minute;
					break;
				case "hour":
					MeasureType = IntervalMeasureType.Hour;
					break;
				case "day":
					MeasureType = IntervalMeasureType.Day;
					break;
				case "month":
					MeasureType = IntervalMeasureType.Month;
					break;
				case "year":
					MeasureType = IntervalMeasureType.Year;
					break;
			}
			Val = XmlHelper.GetAttrValue(settingsNode, "value", 0);
		}

		public void Save(XmlNode settingsNode)
		{
			// A unit with no case below leaves this empty, and such a value is then saved as an
			// empty code.
			string measureType = string.Empty;
			switch (MeasureType)
			{
				case IntervalMeasureType.Second:
					measureType = "sec";
					break;
				case IntervalMeasureType.Minute:
					measureType = "min";
					break;
				case IntervalMeasureType.Hour:
					measureType = "hour";
					break;
				case IntervalMeasureType.Day:
					measureType = "day";
					break;
				case IntervalMeasureType.Month:
					measureType = "month";
					break;
				case IntervalMeasureType.Year:
					measureType = "year";
					break;
			}
			XmlHelper.SetAttribute(settingsNode, "measureType", measureType);
			XmlHelper.SetAttribute(settingsNode, "value", Val.ToString());
		}
	}
}
