/*
 * Declares combinable week-of-month flags and a weekly trigger interface that adds a day-of-week
 * setting.
 */
using System;

namespace ObsaVio.Backup
{
	[Flags]
	public enum WeeksOfMonth
	{
		/// <summary>
		/// Values are powers of two so weeks can combine: FirstWeek | ThirdWeek is 5.
		/// </summary>
		FirstWeek = 1,
		SecondWeek = 2,
		ThirdWeek = 4,
		FourthWeek = 8,
		LastWeek = 16
	}
	
	public interface IWeeklyTrigger : IScheduleTrigger, IDailyTrigger
	{
		DaysOfWeek DayOfWeek { get; set; }
	}
}
