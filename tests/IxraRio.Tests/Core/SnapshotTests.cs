/*
 * Checks the tab-separated snapshot log that SnapshotList writes and reads back. Covers ordering,
 * skipping broken lines, picking an entry by position or stamp, and finding the entries beyond a
 * kept count per world and character.
 */
using System.Collections.Generic;
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class SnapshotTests
    {
        /// <summary>
        /// Every snapshot built here has Day 3, so a parsed Day of 0 can only come from a broken
        /// field.
        /// </summary>
        private static Snapshot Shot(string stamp, string world = "W", string character = "c1") =>
            new Snapshot { Stamp = stamp, World = world, Character = character, CharacterName = "Bo", Day = 3 };

        [Fact]
        public void LogParsesNewestFirstAndSkipsBrokenLines()
        {
            // Two good entries are followed by a line with too few fields and by a line whose last
            // field, x, is not a number.
            string text = SnapshotList.Serialize(new[] { Shot("20260101-100000"), Shot("20260301-100000") })
                + "short\tline\n" + "20250101-000000\tW\tc1\tBo\tx\n";
            List<Snapshot> list = SnapshotList.Parse(text);
            // The short line is dropped. The line with x is kept, and the list is ordered newest
            // stamp first whatever the input order.
            Assert.Equal(new[] { "20260301-100000", "20260101-100000", "20250101-000000" }, list.ConvertAll(s => s.Stamp));
            Assert.Equal(0, list[2].Day);
            // Pick takes a 1-based position, where 2 gives the second entry, or a full stamp.
            // Position 4 is past the three entries and gives null.
            Assert.Same(list[1], SnapshotList.Pick(list, "2"));
            Assert.Same(list[2], SnapshotList.Pick(list, "20250101-000000"));
            Assert.Null(SnapshotList.Pick(list, "4"));
        }

        [Fact]
        public void PruneKeepsTheNewestPerWorldAndCharacter()
        {
            var list = new[] { Shot("20260101-000001"), Shot("20260101-000002"), Shot("20260101-000003"), Shot("20260101-000004", world: "Other") };
            // Three snapshots share world W and character c1, and one is in world Other. Keeping 2
            // leaves only the oldest W/c1 entry beyond the limit.
            List<Snapshot> beyond = SnapshotList.Beyond(list, "W", "c1", 2);
            Assert.Equal("20260101-000001", Assert.Single(beyond).Stamp);
            // A keep count of 0 yields two entries here, not all three, so 0 does not mean keep
            // none.
            Assert.Equal(2, SnapshotList.Beyond(list, "W", "c1", 0).Count);
        }
    }
}
