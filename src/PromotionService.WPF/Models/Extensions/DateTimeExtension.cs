/*
 * Converts between Unix seconds and DateTime values, measured from a UTC epoch.
 */
using System;

namespace PromotionService.Models.Extensions
{
	public static class DateTimeExtension
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime FromUnix(this string unixSeconds)
		{
			var time = UnixEpoch;
			long sec = 0;
			// Null or unparsable text does not throw and returns the epoch itself.
			if (long.TryParse(unixSeconds, out sec)) time = sec.FromUnix();
			return time;
		}

		public static DateTime FromUnix(this long unixSeconds)
		{
			return UnixEpoch.AddSeconds(unixSeconds);
		}

		public static long ToUnix(this DateTime date)
		{
			// The cast truncates toward zero, so 1.9 seconds past the epoch gives 1; subtraction
			// ignores the date's Kind.
			return (long) (date - UnixEpoch).TotalSeconds;
		}
	}
}
