/*
 * Checks WorldClock's minute calculation, its text template and its parsing of the on-screen
 * position.
 */
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class WorldClockTests
    {
        [Fact]
        public void TextFillsTheTemplate()
        {
            // The fraction 0.25 of a day is 0.25 × 1440 = 360 minutes.
            Assert.Equal(360, WorldClock.MinuteOfDay(2.25f));
            Assert.Equal("Morning Morning", WorldClock.Text(400, 1, "fuzzy", "{0} {1}", null));
            Assert.Equal("10:15", WorldClock.Text(615, 1, "HH:mm", "{7}", null));
            // With a custom name array of two entries, minute 1439, the last of the day, takes the
            // last name, b.
            Assert.Equal("b", WorldClock.Text(1439, 1, "fuzzy", "{1}", new[] { "a", "b" }));
        }

        [Fact]
        public void PositionInPixelsOrPercentKeepsDefaultOnBadInput()
        {
            // The x value 10% of a width of 1000 gives 100. The plain 20 is taken as pixels.
            WorldClock.Position("10%,20", 1000, 500, out float x, out float y);
            Assert.Equal((100f, 20f), (x, y));
            // An unparsable y resets both coordinates to the defaults 500 and 15, even though x
            // was valid.
            WorldClock.Position("10%,oops", 1000, 500, out x, out y);
            Assert.Equal((500f, 15f), (x, y));
        }
    }
}
