using System;
using System.Collections.Generic;
using Xunit;

namespace Eldelin.Tests
{
    public class MusicTagsTests
    {
        [Fact]
        public void TrackNumberAndCountFromTRCK()
        {
            var tags = new MusicTags(new[]
            {
                new KeyValuePair<string, string>("TIT2", "The Song"),
                new KeyValuePair<string, string>("TRCK", "3/12"),
            });

            Assert.Equal("The Song", tags.Title);
            Assert.Equal(3, tags.TrackNumber);
            Assert.Equal(12, tags.TrackCount);
        }
    }
}
