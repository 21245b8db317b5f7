/*
 * Stores the schedule of a repeated operation and reads and writes it as attributes of an XML
 * settings node: a start moment, an interval in minutes, and an optional retry delay and retry
 * count. Load needs a start time in the exact fixed format and throws a BrarovoException if it is
 * missing or malformed. A missing interval loads as 0, and missing retry values stay null. Save
 * writes the retry attributes only when they have a value, so a null survives a Save followed by a
 * Load.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	[DebuggerStepThrough]
	public sealed class CyclicOperationSettings : IXmlStored
	{
		/// <summary>
		/// Формат, который описывает SettingsXmlConsts.DATE_TIME_FORMAT
		/// </summary>
		private const string DATE_TIME_FORMAT = "dd.MM.yyyy HH:mm:ss";

		/// <summary>
		/// Saved at whole-second precision, so any milliseconds are lost after a Save and Load.
		/// </summary>
		[DisplayName("Начало")]
		[Description("Момент, от которого отсчитываются интервалы (" + SettingsXmlConsts.DATE_TIME_FORMAT + ")")]
		public DateTime StartTime { get; set; }

		/// <summary>
		/// Loads as 0 when the attribute is absent.
		/// </summary>
		[DisplayName("Интервал (мин)")]
		[Description("Периодичность (в минутах) выполнения операции")]
		public int IntervalInMin { get; set; }

		/// <summary>
		/// Null means the attribute was absent, and Save then leaves it out.
		/// </summary>
		[DisplayName("Задержка (мс)")]
		[Description("Задержка (в миллисекундах) между попытками выполнить операцию в случае возникновения ошибки")]
		public int? AttemptDelayInMs { get; set; }

		/// <summary>
		/// Null in the same way as AttemptDelayInMs, and likewise omitted by Save.
		/// </summary>
		[DisplayName("Количество попыток")]
		[Description("Количество попыток выполнить операцию в случае возникновения ошибок")]
		public int? AttemptCount { get; set; }

		public void Load(XmlNode settingsNode)
		{
			string startTime = XmlHelper.GetAttrValue(settingsNode, SettingsXmlConsts.cyclicOperationStartTime, string.Empty);
			DateTime start;
			// An exact match under the invariant culture is required, so an empty or missing
			// attribute fails, and so does a single-digit day or month written without its leading
			// zero.
			if (!DateTime.TryParseExact(startTime, DATE_TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
			{
				throw new BrarovoException(SettingsXmlConsts.GetInvalidArgumentText(SettingsXmlConsts.cyclicOperationStartTime, startTime));
			}
			StartTime = start;
			IntervalInMin = XmlHelper.GetAttrValue(settingsNode, SettingsXmlConsts.cyclicOperationInterval, 0);
			AttemptDelayInMs = SettingsHelper.GetNullableAttrValueInt(settingsNode, SettingsXmlConsts.cyclicOperationAttemptDelay);
			AttemptCount = SettingsHelper.GetNullableAttrValueInt(settingsNode, SettingsXmlConsts.cyclicOperationAttemptCount);
		}

		public void Save(XmlNode settingsNode)
		{
			// Uses the same format and culture that Load parses, so the saved text reads back
			// unchanged.
			XmlHelper.SetAttribute(settingsNode, SettingsXmlConsts.cyclicOperationStartTime, StartTime.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture));
			XmlHelper.SetAttribute(settingsNode, SettingsXmlConsts.cyclicOperationInterval, IntervalInMin.ToString());
			if (AttemptDelayInMs.HasValue)
			{
				XmlHelper.SetAttribute(settingsNode, SettingsXmlConsts.cyclicOperationAttemptDelay, AttemptDelayInMs.Value.ToString());
			}
			if (AttemptCount.HasValue)
			{
				XmlHelper.SetAttribute(settingsNode, SettingsXmlConsts.cyclicOperationAttemptCount, AttemptCount.Value.ToString());
			}
		}
	}
}
