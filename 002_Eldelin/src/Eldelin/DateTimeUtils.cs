/*
 * Whole seconds since the Unix epoch, ignoring Kind and truncating fractions.
 */
using System;

namespace Eldelin
{
	public static class DateTimeUtils
	{
		public static long UtcToTimeT(this DateTime d)
		{
			return (long)(d - DateTime.UnixEpoch).TotalSeconds;
		}
	}
}
