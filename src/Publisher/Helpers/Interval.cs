using System;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Определяет интервал времени для обработки локальных файлов.
	/// </summary>
	public sealed class Interval {
		#region Fields

		private readonly IntervalSettings settings;

		#endregion

		#region Properties

		/// <summary>
		/// Настройки интервала.
		/// </summary>
		public IntervalSettings Settings {
			get { return settings; }
		}

		#endregion

		#region .ctor

		/// <summary>
		/// Создаёт интервал.
		/// </summary>
		/// <param name="settings"> Настройки интервала. </param>
		public Interval(IntervalSettings settings) {
			if (settings == null) {
				throw new BrarovoException("Interval settings must be specified.");
			}
			this.settings = settings;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Возвращает нижнюю и верхнюю границы интервала в зависимости от параметра timePoint.
		/// </summary>
		/// <param name="timePoint"> Точка интервала </param>
		/// <param name="lowBound"> Нижняя граница </param>
		/// <param name="hightBound"> Верхняя граница </param>
		public void GetIntervalBounds(DateTime timePoint, out DateTime lowBound, out DateTime hightBound) {
			// An unknown MeasureType leaves the bounds at MinValue..MaxValue, which covers all
			// time.
			lowBound = DateTime.MinValue;
			hightBound = DateTime.MaxValue;
			// Apart from Second, the upper bound is truncated to the start of the unit. For Hour
			// with Val 3 and 14:25:10, the bounds are 11:00:00..14:00:00.
			switch (settings.MeasureType) {
				case IntervalMeasureType.Second:
					hightBound = timePoint;
					// Seconds are not truncated, so the upper bound is timePoint itself.
					lowBound = hightBound.AddSeconds(-1 * settings.Val);
					break;
				case IntervalMeasureType.Minute:
					hightBound = new DateTime(timePoint.Year, timePoint.Month, timePoint.Day, timePoint.Hour, timePoint.Minute, 0);
					lowBound = hightBound.AddMinutes(-1 * settings.Val);
					break;
				case IntervalMeasureType.Hour:
					hightBound = new DateTime(timePoint.Year, timePoint.Month, timePoint.Day, timePoint.Hour, 0, 0);
					lowBound = hightBound.AddHours(-1 * settings.Val);
					break;
				case IntervalMeasureType.Day:
					hightBound = new DateTime(timePoint.Year, timePoint.Month, timePoint.Day, 0, 0, 0);
					lowBound = hightBound.AddDays(-1 * settings.Val);
					break;
				case IntervalMeasureType.Month:
					hightBound = new DateTime(timePoint.Year, timePoint.Month, 1, 0, 0, 0);
					lowBound = hightBound.AddMonths(-1 * settings.Val);
					break;
				case IntervalMeasureType.Year:
					hightBound = new DateTime(timePoint.Year, 1, 1, 0, 0, 0);
					lowBound = hightBound.AddYears(-1 * settings.Val);
					break;
			}
		}
		#endregion
	}
}
