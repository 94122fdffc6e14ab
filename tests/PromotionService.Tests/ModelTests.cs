/*
 * Checks that the Unix-time extensions convert both ways between a UTC DateTime and its count of
 * seconds, given as a string or a long.
 */
using System;
using PromotionService.Models.Extensions;
using Xunit;

namespace PromotionService.Tests
{
    public class ModelTests
    {
        [Fact]
        public void DateTimeExtensionConvertsUnixTime()
        {
            var time = new DateTime(2026, 12, 10, 8, 30, 0, DateTimeKind.Utc);
            Assert.Equal(time, "1796891400".FromUnix());
            Assert.Equal(time, 1796891400L.FromUnix());
            Assert.Equal(1796891400L, time.ToUnix());
            // A string that doesn't parse yields the epoch instead of throwing.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), "not a number".FromUnix());
        }
    }
}
