using System;

namespace IxraRio.Core
{
    /// <summary>
    /// Pure rules for harvesting pickable plants: the known prefabs with their cost and
    /// respawn interval, the regrow choice, and the cut geometry.
    /// </summary>
    public static class PlantPickables
    {
        public const float CutKeep = 0.5f;

        public struct Entry
        {
            public readonly string Prefab;      // the bare prefab name (no "(Clone)")
            public readonly int Cost;
            public readonly float RespawnMinutes;
            public Entry(string prefab, int cost, float respawnMinutes)
            {
                Prefab = prefab; Cost = cost; RespawnMinutes = respawnMinutes;
            }
        }

        public static readonly Entry[] All = new[]
        {
            new Entry("RaspberryBush",        5,  300f),
            new Entry("BlueberryBush",        5,  300f),
            new Entry("CloudberryBush",       5,  300f),
            new Entry("Pickable_Mushroom",    5,  240f),
            new Entry("Pickable_Mushroom_yellow", 5, 240f),
            new Entry("Pickable_Mushroom_blue",   5, 240f),
            new Entry("Pickable_Thistle",     5,  240f),
            new Entry("Pickable_Dandelion",   5,  240f),
            new Entry("Pickable_SmokePuff",   5,  240f),
            new Entry("Pickable_Fiddlehead", 15,  300f),
        };

        /// <summary>Looked up by the harvested object's GameObject name, which the engine renders as
        /// "<c>Pickable_Thistle(Clone)</c>" for an instantiated prefab.</summary>
        public static bool TryGet(string prefabOrCloneName, out Entry entry)
        {
            entry = default(Entry);
            if (string.IsNullOrEmpty(prefabOrCloneName)) return false;
            var name = prefabOrCloneName;
            // Everything from "(Clone)" onward is dropped and the rest trimmed. The match ignores
            // case.
            var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            name = name.Trim();
            foreach (var entry_ in All)
                if (string.Equals(entry_.Prefab, name, StringComparison.OrdinalIgnoreCase))
                { entry = entry_; return true; }
            return false;
        }

        /// <summary>Is the prefab one of the known pickables?</summary>
        public static bool IsPlantable(string prefabOrCloneName) => TryGet(prefabOrCloneName, out _);

        /// <summary>The node's respawn interval: the game's own value when it has one; otherwise
        /// the entry's interval for a player-placed node.</summary>
        public static float RespawnFor(Entry entry, float gameMinutes, bool placedByPlayer)
        {
            // A positive game value always wins. A world node with no game value returns 0
            // unchanged. A player-placed node with 0 gets the entry's value, e.g. 300 for
            // RaspberryBush.
            return gameMinutes > 0f || !placedByPlayer ? gameMinutes : entry.RespawnMinutes;
        }

        /// <summary>The regrow interval. <paramref name="settingMinutes"/> below 1 falls back to
        /// <see cref="RespawnFor"/>. It applies to planted patches only; world nodes keep the game's own interval.</summary>
        public static float RegrowMinutes(
            PlantPickables.Entry entry, float gameMinutes, bool placedByPlayer, float settingMinutes)
        {
            if (placedByPlayer)
            {
                // A setting of 1 or more overrides planted patches only. For example, 0.5 falls
                // back to the game or entry interval.
                return (settingMinutes >= 1f) ? settingMinutes : RespawnFor(entry, gameMinutes, true);
            }

            return gameMinutes;
        }

        public static bool KeepTriangle(float y0, float y1, float y2, float cutY)
        {
            // Only triangles lying wholly at or below the cut height are kept. A triangle that
            // straddles the cut is dropped.
            return y0 <= cutY && y1 <= cutY && y2 <= cutY;
        }

        public static float FoldScale(float distance, float stemRadius)
        {
            // Points within the stem radius keep their full scale. The distance guard also
            // prevents dividing by zero.
            if (distance <= stemRadius || distance <= 0f) return 1f;
            // For example, a radius of 0.1 and a distance of 0.4 give 0.25. A negative radius
            // clamps to 0.
            return Math.Max(0f, stemRadius) / distance;
        }

        public static bool CanRemove(bool placedByPlayer)
        {
            return placedByPlayer;
        }

        public static float CutHeightFor(float minY, float maxY)
        {
            // This is the midpoint of the span, e.g. minY 2 and maxY 4 give 3.
            return minY + (maxY - minY) * 0.5f;
        }
    }
}
