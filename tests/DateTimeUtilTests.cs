using System;
using Xunit;
using MsgDateTime = Eldelin.Msg.Common.DateTime;

namespace Eldelin.Tests
{
    public class DateTimeUtilTests
    {
        static int[] Parts(MsgDateTime m)
        {
            return new[] { m.Year, m.Month, m.Day, m.Hour, m.Minute, m.Second };
        }

        [Fact]
        public void EpochAndDateTimeConversions()
        {
            var m = DateTimeUtil.GetMessage(1000000000L);
            Assert.Equal(new[] { 2001, 9, 9, 1, 46, 40 }, Parts(m));
            Assert.Equal(1000000000L, DateTimeUtil.GetUnixTime(m));
            Assert.Equal(1000000000L, DateTimeUtil.GetUnixTime(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc)));
            Assert.Equal(new[] { 1969, 12, 31, 23, 59, 59 }, Parts(DateTimeUtil.GetMessage(-1L)));
            Assert.Null(DateTimeUtil.GetMessage(0L));
            Assert.InRange(DateTimeUtil.UnixNow - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -2, 2);
        }

        [Fact]
        public void NullDatesToAndFromTheMessage()
        {
            var m = DateTimeUtil.GetMessage(new NullDateTime { Year = 2020, Month = 5, Day = 17, Hour = 10 });
            Assert.Equal(new[] { 2020, 5, 17, 10, 99, 99 }, Parts(m));
            var back = DateTimeUtil.GetNullDateTime(m);
            Assert.Equal(new int?[] { 2020, 5, 17, 10, 99, 99 }, new int?[] { back.Year, back.Month, back.Day, back.Hour, back.Minute, back.Second });

            m = DateTimeUtil.GetMessage(new NullDate { Year = 2020, Month = 5 });
            Assert.Equal(new[] { 2020, 5, 0, 0, 0, 0 }, Parts(m));
            var date = DateTimeUtil.GetNullDate(m);
            Assert.Equal(new[] { 2020, 5, 0 }, new[] { date.Year, date.Month, date.Day });

            Assert.Null(DateTimeUtil.GetMessage((NullDateTime)null));
            Assert.Null(DateTimeUtil.GetNullDateTime(null));
        }

        static MsgDateTime Msg(string s)
        {
            if (s == null)
                return null;
            var p = Array.ConvertAll(s.Split('-', ' ', ':'), int.Parse);
            return new MsgDateTime { Year = p[0], Month = p[1], Day = p[2], Hour = p[3], Minute = p[4], Second = p[5] };
        }

        [Theory]
        [InlineData(null, null, 0)]
        [InlineData(null, "2020-05-17 10:00:00", -1)]
        [InlineData("2020-05-17 10:00:00", null, 1)]
        [InlineData("2020-05-17 10:00:00", "2021-01-01 00:00:00", -1)]
        [InlineData("2020-06-01 00:00:00", "2020-05-31 23:59:59", 1)]
        [InlineData("2020-05-00 00:00:00", "2020-05-17 10:00:00", 0)]
        [InlineData("2020-12-31 00:00:00", "2020-00-00 00:00:00", 0)]
        [InlineData("2020-05-16 99:99:99", "2020-05-17 99:99:99", -1)]
        [InlineData("2020-05-17 99:99:99", "2020-05-17 23:00:00", 0)]
        [InlineData("2020-05-17 10:30:99", "2020-05-17 10:29:00", 1)]
        [InlineData("2020-05-17 10:30:05", "2020-05-17 10:30:99", 0)]
        [InlineData("2020-05-17 10:30:04", "2020-05-17 10:30:05", -1)]
        public void CompareWithUnknownMarkers(string a, string b, int expected)
        {
            Assert.Equal(expected, DateTimeUtil.Compare(Msg(a), Msg(b)));
        }
    }
}
