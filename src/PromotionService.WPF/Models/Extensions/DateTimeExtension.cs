using System;

namespace PromotionService.Models.Extensions
{
	public static class DateTimeExtension
	{
		private static readonly DateTime JavaTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime FromUnix(this string unixSeconds)
		{
			var time = JavaTime;
			long sec = 0;
			if (long.TryParse(unixSeconds, out sec)) time = sec.FromUnix();
			return time;
		}

		public static DateTime FromUnix(this long unixSeconds)
		{
			return JavaTime.AddSeconds(unixSeconds);
		}

		public static long ToUnix(this DateTime date)
		{
			return (long) (date - JavaTime).TotalSeconds;
		}
	}
}
