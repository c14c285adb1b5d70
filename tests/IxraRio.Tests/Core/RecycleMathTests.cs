/*
 * Checks RecycleMath.Returns, which lists what a recipe gives back, on one hand-built recipe, and
 * checks Crafts at a zero argument.
 */
using System.Collections.Generic;
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class RecycleMathTests
    {
        [Fact]
        public void ReturnsEveryLevelScaledAndMerged()
        {
            var recipe = new List<RecycleMath.Requirement>
            {
                new RecycleMath.Requirement("Bronze", 2, 1, true, false),
                new RecycleMath.Requirement("Bronze", 1, 0, true, false),
                new RecycleMath.Requirement("DeerHide", 1, 1, false, false),
                new RecycleMath.Requirement("Hammer", 0, 1, true, true),
            };
            // The two Bronze requirements come back as a single merged Bronze entry of 5. DeerHide
            // and Hammer are absent from this result.
            var back = RecycleMath.Returns(recipe, 3, 2, 50f);
            Assert.Equal(new[] { new KeyValuePair<string, int>("Bronze", 5) }, back);
            // With these arguments Hammer appears as the second returned entry with a count of 1.
            Assert.Equal(new KeyValuePair<string, int>("Hammer", 1), RecycleMath.Returns(recipe, 5, 1, 100f)[1]);
            // A zero second argument gives 0 crafts instead of throwing.
            Assert.Equal(0, RecycleMath.Crafts(5, 0));
            // A 0 percentage returns nothing at all.
            Assert.Empty(RecycleMath.Returns(recipe, 1, 1, 0f));
        }
    }
}
