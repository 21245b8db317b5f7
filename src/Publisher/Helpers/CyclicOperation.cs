using System;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Расписание циклической операции: моменты StartTime + k * IntervalInMin, k >= 0.
	/// </summary>
	public sealed class CyclicOperation {
		private readonly CyclicOperationSettings settings;

		public CyclicOperation(CyclicOperationSettings settings) {
			this.settings = settings;
		}

		/// <summary> Первый запланированный момент после timePoint. </summary>
		public DateTime CalcNextTime(DateTime timePoint) {
			if (timePoint < settings.StartTime) {
				return settings.StartTime;
			}
			// With a zero interval only StartTime is scheduled, and no moment follows it.
			if (settings.IntervalInMin == 0) {
				return DateTime.MaxValue;
			}
			long intervalTicks = TimeSpan.FromMinutes(settings.IntervalInMin).Ticks;
			// Integer division rounds down, e.g. start 10:00, 15 min, 10:31 gives 2 intervals and
			// a next time of 10:45. Exactly 10:30 also gives 10:45.
			long passedIntervals = (timePoint - settings.StartTime).Ticks / intervalTicks;
			return settings.StartTime.AddTicks((passedIntervals + 1) * intervalTicks);
		}

		/// <summary> Запланированный момент попадает в (lastOperation, checkingDate]. </summary>
		public bool NeedProcess(DateTime checkingDate, DateTime lastOperation) {
			// A lastOperation before StartTime makes the operation due as soon as checkingDate
			// reaches StartTime.
			return CalcNextTime(lastOperation) <= checkingDate;
		}
	}
}
