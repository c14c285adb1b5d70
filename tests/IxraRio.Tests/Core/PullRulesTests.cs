/*
 * Checks that PullRules.FromYaml turns a small YAML text into per-container pull rules that
 * CanPull answers by container prefab name and item name. It also checks that malformed entries
 * become warnings and that MiniYaml.Parse rejects bad indentation with an exception naming the
 * line.
 */
using System.Collections.Generic;
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class PullRulesTests
    {
        /// <summary>
        /// The wood chest excludes the Valuables group and a name Ores that is not defined under
        /// groups, then lets Coins back in. The private chest excludes everything with the scalar
        /// All instead of a list.
        /// </summary>
        private const string Yaml =
            "groups:\n" +
            "  Valuables:\n" +
            "    - Coins\n" +
            "    - Ruby\n" +
            "piece_chest_wood:\n" +
            "  exclude:\n" +
            "    - Valuables\n" +
            "    - Ores\n" +
            "  includeOverride:\n" +
            "    - Coins\n" +
            "piece_chest_private:\n" +
            "  exclude: All\n";

        [Fact]
        public void GroupsExcludeAndIncludeOverride()
        {
            PullRules rules = PullRules.FromYaml(Yaml);
            // Two container entries and one group are counted. The empty warning list shows that
            // the undefined name Ores raises no warning.
            Assert.Equal(2, rules.ContainerRuleCount);
            Assert.Equal(1, rules.GroupCount);
            Assert.Empty(rules.Warnings);
            // Ruby is blocked through the Valuables group. Coins is in that group too, but
            // includeOverride puts it back. Wood is not named anywhere. piece_chest has no entry,
            // so nothing is blocked there.
            Assert.False(rules.CanPull("piece_chest_wood", "Ruby"));
            Assert.True(rules.CanPull("piece_chest_wood", "Coins"));
            Assert.True(rules.CanPull("piece_chest_wood", "Wood"));
            Assert.True(rules.CanPull("piece_chest", "Ruby"));
        }

        [Fact]
        public void MalformedEntriesWarn()
        {
            // Bad maps to a scalar where a list of items is expected, and only is not a field a
            // container entry accepts. Each gives one warning, and the container still allows
            // pulling.
            PullRules rules = PullRules.FromYaml("groups:\n  Bad: single\npiece_chest:\n  only:\n    - Wood\n");
            Assert.Equal(2, rules.Warnings.Count);
            Assert.Contains("unknown field 'only'", rules.Warnings[1]);
            Assert.True(rules.CanPull("piece_chest", "Wood"));
        }

        [Fact]
        public void YamlErrorsNameTheLine()
        {
            // A tab in the indentation and an indent that drops below the first line's both throw.
            // The message starts with the 1-based line number. A text holding only comments parses
            // to an empty result.
            var tabs = Assert.Throws<MiniYaml.YamlException>(() => MiniYaml.Parse("a:\n\t- b\n"));
            Assert.StartsWith("line 2:", tabs.Message);
            var indent = Assert.Throws<MiniYaml.YamlException>(() => MiniYaml.Parse("  a: 1\nb: 2\n"));
            Assert.StartsWith("line 2:", indent.Message);
            Assert.Empty(MiniYaml.Parse("# only comments\n"));
        }
    }
}
