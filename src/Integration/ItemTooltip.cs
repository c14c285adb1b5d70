/*
 * Builds extra tooltip lines for an item and caches the last result, so repeated calls return the
 * stored string while nothing relevant changes. Describe checks the cache key and calls Build on a
 * miss. Build adds one formatted line per enabled setting to a shared StringBuilder.
 */
using System.Text;
using HarmonyLib;
using IxraRio.Core;

namespace IxraRio.Integration
{
    /// <summary>Memoized extra info shown in the game's item tooltip. Prefab name is the name used
    /// in pull rules; the rest is self-explanatory.</summary>
    public static class ItemTooltip
    {
        private static readonly StringBuilder s_sb = new StringBuilder(128);
        private static ItemDrop.ItemData s_lastItem;
        private static int s_lastStack = -1;
        private static bool s_lastCrafting;
        private static int s_lastRevision = -1;
        private static int s_lastNearby = -1;
        private static string s_lastText;

        /// <summary>Null when the mod's tooltip lines are off or there is nothing to add.</summary>
        public static string Describe(ItemDrop.ItemData item, bool crafting)
        {
            ModSettings s = Runtime.Settings;
            if (!s.Enabled || !s.ShowItemInfo || item?.m_shared == null) return null;
            ItemDrop.ItemData.SharedData sh = item.m_shared;
            // The nearby count is computed before the cache check and is part of the key, because
            // chest contents can change while the item, stack and settings stay the same.
            int nearby = s.ShowNearbyCount ? Runtime.CountNearbyShown(sh.m_name) : 0;
            // A cache hit needs the same item reference, stack size, crafting flag, settings
            // revision and nearby count. A null result is cached as well.
            if (item == s_lastItem && item.m_stack == s_lastStack && crafting == s_lastCrafting &&
                s.Revision == s_lastRevision && nearby == s_lastNearby) return s_lastText;
            s_lastItem = item;
            s_lastStack = item.m_stack;
            s_lastCrafting = crafting;
            s_lastRevision = s.Revision;
            s_lastNearby = nearby;
            s_lastText = Build(item, sh, crafting, s, nearby);
            return s_lastText;
        }

        private static string Build(ItemDrop.ItemData item, ItemDrop.ItemData.SharedData sh, bool crafting, ModSettings s, int nearby)
        {
            s_sb.Clear();
            bool otherModShowsTypeAndTier = Runtime.OtherModShowsItemTypeAndTier();
            if (s.ShowItemType && !otherModShowsTypeAndTier) Line("Type", Words(sh.m_itemType.ToString()));
            // The tier is shown when above zero, and also at zero for tools and weapons, so a
            // tier-0 weapon still shows it.
            if (s.ShowToolTier && !otherModShowsTypeAndTier && (sh.m_toolTier > 0 || IsToolOrWeapon(sh.m_itemType))) Line("Tool tier", sh.m_toolTier.ToString());
            // The stack line is skipped in crafting views and for items whose max stack is 1.
            if (s.ShowStackSize && !crafting && sh.m_maxStackSize > 1) Line("Stack", string.Format("{0}/{1}", item.m_stack, sh.m_maxStackSize));
            if (s.ShowNearbyCount && nearby > 0) Line("In nearby chests", nearby.ToString());
            if (s.ShowPrefabName)
            {
                // Uses the drop prefab's name when the item has one; otherwise the shared name is
                // looked up through the catalog.
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : ItemCatalog.PrefabFor(sh.m_name);
                if (!string.IsNullOrEmpty(prefab)) Line("Rules name", prefab);
            }
            // The leading newline separates these lines from the text they follow. If no line was
            // added, the result is null.
            return s_sb.Length > 0 ? "\n" + s_sb.ToString() : null;
        }

        private static void Line(string label, string value)
        {
            s_sb.Append('\n').Append(label).Append(": <color=orange>").Append(value).Append("</color>");
        }

        private static bool IsToolOrWeapon(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow;
        }

        private static string Words(string pascal)
        {
            var sb = new StringBuilder(pascal.Length + 4);
            for (int i = 0; i < pascal.Length; i++)
            {
                // A space is added before an uppercase letter that follows a non-uppercase one, so
                // OneHandedWeapon becomes One Handed Weapon.
                if (i > 0 && char.IsUpper(pascal[i]) && !char.IsUpper(pascal[i - 1])) sb.Append(' ');
                sb.Append(pascal[i] == '_' ? ' ' : pascal[i]);
            }
            return sb.ToString();
        }
    }
}
