using System;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	//Sliding window configuration for File Storage
	internal static class SlidingWindow
	{
		/// <summary>
		/// For example, with maxDays 3 and minHours 12 at 20:00 on day 1, the end is day 3 at
		/// 23:59:59, more than 12 hours away, so it is kept. With maxDays 1 at 20:00 only about 4
		/// hours remain, so it becomes day 2 at 23:59:59.
		/// </summary>
		internal static DateTime GetSignatureEndDateTime(DateTime calculateFromUtcDate, int maxDays, int minHours)
		{
			// The day is taken from the current clock, not from calculateFromUtcDate.
			var endOnUtc = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59);
			// the window ends at the end of today plus the maximum days, counting today as the first day

			endOnUtc = endOnUtc.AddDays(maxDays - 1);

			if (endOnUtc.Subtract(calculateFromUtcDate).TotalMinutes <= (minHours * 60))
			{
				// if the end date is too soon, we add another window of the maximum days
				endOnUtc = endOnUtc.AddDays(maxDays);
			}

			return endOnUtc;
		}
	}
}
