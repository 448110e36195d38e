using System;

namespace Eldelin
{
	public static class DateTimeUtils
	{
		public static long UtcToTimeT(this DateTime d)
		{
			return (long)(d - new DateTime (1970, 1, 1)).TotalSeconds;
		}
	}
}
