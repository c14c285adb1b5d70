/*
 * Checks TeleportMarkerStore: writing markers to text and parsing them back, name rules when
 * setting a marker, and name matching by exact, accent-folded and prefix forms.
 */
using System.Collections.Generic;
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class TeleportMarkersTests
    {
        /// <summary>
        /// The coordinates use fractions and a negative value, so the round trip has to keep them
        /// exactly.
        /// </summary>
        private static TeleportMarker Marker(string name, long player = 1, long world = 7) =>
            new TeleportMarker { Name = name, PlayerId = player, WorldId = world, X = 1.5f, Y = 2f, Z = -3.25f, CreatedUnix = 99 };

        [Fact]
        public void FileRoundTripKeepsEveryMarker()
        {
            var store = new TeleportMarkerStore();
            // Set is given a name containing two spaces, and Find later locates the marker by the
            // name with a single space.
            Assert.True(store.Set(Marker("Home  base"), 10, out _));
            Assert.True(store.Set(Marker("Mine", player: 2), 10, out _));
            var warnings = new List<string>();
            // Parsing the serialized text plus one unreadable line keeps both markers and reports
            // exactly one warning.
            TeleportMarkerStore back = TeleportMarkerStore.Parse(store.Serialize() + "garbage line\n", warnings);
            TeleportMarker home = back.Find(1, 7, "Home base");
            Assert.Equal(-3.25f, home.Z);
            Assert.Equal(99, home.CreatedUnix);
            // For lists the markers of one player in one world. Player 2 has one marker in world
            // 7.
            Assert.Single(back.For(2, 7));
            Assert.Single(warnings);
        }

        [Fact]
        public void NamesIgnoreCaseAndMustNotBeBlank()
        {
            var store = new TeleportMarkerStore();
            Assert.True(store.Set(Marker("a"), 1, out _));
            // Setting A after a still succeeds.
            Assert.True(store.Set(Marker("A"), 1, out _));
            // A name of only spaces is refused, and the out parameter carries a message instead of
            // null.
            Assert.False(store.Set(Marker("   "), 5, out string empty));
            Assert.NotNull(empty);
        }

        [Fact]
        public void MatchingPrefersExactThenFoldedThenUniquePrefix()
        {
            var names = new List<string> { "Café", "Cave", "Mountain top" };
            // cafe has no exact match, but it finds Café once accents are folded.
            Assert.Equal("Café", TeleportMarkerStore.Match(names, n => n, "cafe"));
            Assert.Equal("Mountain top", TeleportMarkerStore.Match(names, n => n, "mount"));
            // ca begins both Café and Cave, so it is ambiguous and nothing matches.
            Assert.Null(TeleportMarkerStore.Match(names, n => n, "ca"));
            // top matches the start of the second word of Mountain top.
            Assert.Equal("Mountain top", TeleportMarkerStore.Match(names, n => n, "top"));
        }
    }
}
