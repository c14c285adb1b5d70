/*
 * Runs crafting, upgrading, building and requirement display through the game classes inside the
 * World fixture. Checks that nearby chests add to what the player has, which chests count, and how
 * the plug-in's switches and rules change that.
 */
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Integration
{
    public class CraftingTests
    {
        /// <summary>
        /// Builds a recipe for a bronze axe tool with the given requirements.
        /// </summary>
        private static Recipe Axe(World w, params Piece.Requirement[] needs)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = w.Item("AxeBronze", 1, ItemDrop.ItemData.ItemType.Tool);
            recipe.m_resources = needs;
            return recipe;
        }

        [Fact]
        public void CraftingCountsNearbyChestsAndTakesTheShortfallSmallestStacksFirst()
        {
            using var w = new World();
            // The player has 2 wood. The chest at 5 holds stacks of 6 and 50, and the chest at 500
            // is out of range.
            w.Player.GetInventory().AddItem(w.Stack("Wood", 2));
            Container chest = w.Chest(new Vector3(5, 0, 0), ("Wood", 6), ("Wood", 50));
            w.Chest(new Vector3(500, 0, 0), ("Wood", 50));
            Recipe recipe = Axe(w, w.Needs("Wood", 10));
            Assert.True(w.Player.HaveRequirements(recipe, false, 1));

            InventoryGui.instance.m_craftRecipe = recipe;
            InventoryGui.instance.m_craftButton.onClick.Invoke();

            // 10 wood were needed: 2 come from the player and the shortfall of 8 from the chest.
            // The 6-stack is used up first, then 2 come from the 50-stack, leaving one stack of
            // 48.
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_axebronze"));
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(new[] { 48 }, chest.GetInventory().GetAllItems().Select(i => i.m_stack));
        }

        [Fact]
        public void UpgradingTakesTheNextQualitysMaterialsFromChests()
        {
            using var w = new World();
            // The base amount is 8 and the per-level amount is 4.
            Recipe recipe = Axe(w, new Piece.Requirement { m_resItem = w.Item("Bronze"), m_amount = 8, m_amountPerLevel = 4 });
            ItemDrop.ItemData axe = w.Stack("AxeBronze", 1);
            axe.m_shared.m_maxQuality = 3;
            w.Player.GetInventory().AddItem(axe);
            Container chest = w.Chest(new Vector3(5, 0, 0), ("Bronze", 5));

            InventoryGui.instance.m_craftRecipe = recipe;
            // Setting the upgrade item makes the click upgrade the axe already held instead of
            // crafting a new one.
            InventoryGui.instance.m_craftUpgradeItem = axe;
            InventoryGui.instance.m_craftButton.onClick.Invoke();
            InventoryGui.instance.m_craftUpgradeItem = null;

            Assert.Equal(2, axe.m_quality);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_axebronze"));
            // The chest's 5 bronze drop to 1, so the upgrade to quality 2 used the per-level 4 and
            // not the base 8.
            Assert.Equal(1, chest.GetInventory().CountItems("$item_bronze"));
        }

        [Fact]
        public void DiscoveryAndTheSwitchesSeeOnlyTheRealInventory()
        {
            using var w = new World();
            w.Chest(new Vector3(5, 0, 0), ("Wood", 20));
            Recipe recipe = Axe(w, w.Needs("Wood", 10));
            ObjectDB.instance.m_recipes.Add(recipe);
            w.Player.UpdateKnownRecipesList();
            // Recipe discovery ignores the chest's 20 wood and leaves the axe unknown, while the
            // requirement check does count that wood.
            Assert.DoesNotContain("$item_axebronze", w.Player.m_knownRecipes);
            Assert.True(w.Player.HaveRequirements(recipe, false, 1));

            Runtime.ToggledOff = true;
            // The toggle is reset in finally so that the CraftFromContainers check below is not
            // also hidden behind it.
            try { Assert.False(w.Player.HaveRequirements(recipe, false, 1)); }
            finally { Runtime.ToggledOff = false; }
            Runtime.Settings.CraftFromContainers = false;
            Assert.False(w.Player.HaveRequirements(recipe, false, 1));
        }

        [Fact]
        public void ChestsOutOfRangeInUseOrLockedDontCount()
        {
            using var w = new World();
            // The chest at 20 lies beyond the range of 10. The chest at 2 is in use, the chest at
            // 3 is private, and the object at 4 is a bare container not made through w.Chest.
            Runtime.Settings.Range = 10f;
            w.Chest(new Vector3(20, 0, 0), ("Wood", 5));
            w.Chest(new Vector3(2, 0, 0), ("Wood", 1)).SetInUse(true);
            w.Chest(new Vector3(3, 0, 0), ("Wood", 2)).m_privacy = Container.PrivacySetting.Private;
            GameObject wild = w.Make("piece_chest_wild", new Vector3(4, 0, 0));
            wild.AddComponent<ZNetView>();
            wild.AddComponent<Container>().GetInventory().AddItem(w.Stack("Wood", 3));
            // Of the amounts 5, 1, 2 and 3, only the private chest's 2 adds up to this count.
            Assert.Equal(2, Runtime.CountNearby("$item_wood", -1));
            Runtime.Settings.OnlyPlayerBuilt = false;
            // The index is invalidated after the setting change, so the next count gathers the
            // containers again.
            Runtime.Index.Invalidate();
            // 5 is the private chest's 2 plus the bare container's 3, which now counts.
            Assert.Equal(5, Runtime.CountNearby("$item_wood", -1));
        }

        [Fact]
        public void PlacingIsRefusedWhenFreshCountsFallShort()
        {
            using var w = new World();
            Container chest = w.Chest(new Vector3(5, 0, 0), ("Stone", 4));
            Piece piece = w.Make("stone_wall").AddComponent<Piece>();
            piece.m_resources = new[] { w.Needs("Stone", 4) };
            // The build check passes with the chest's 4 stone.
            Assert.True(w.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));

            chest.GetInventory().RemoveItem("$item_stone", 1);
            // Without a new HaveRequirements call, placement sees that one stone is missing and
            // refuses, so it counts again at that moment.
            Assert.False(w.Player.TryPlacePiece(piece));
            chest.GetInventory().AddItem(w.Stack("Stone", 1));
            Assert.True(w.Player.TryPlacePiece(piece));
            // The successful placement used all 4 stones from the chest.
            Assert.Equal(0, chest.GetInventory().CountItems("$item_stone"));
        }

        [Fact]
        public void RequirementRowsShowAvailableOverRequired()
        {
            using var w = new World();
            w.Player.GetInventory().AddItem(w.Stack("Wood", 1));
            w.Chest(new Vector3(5, 0, 0), ("Wood", 2));
            GameObject row = w.Make("req");
            var amount = new GameObject("res_amount").AddComponent<TMPro.TextMeshProUGUI>();
            amount.transform.SetParent(row.transform);

            InventoryGui.SetupRequirement(row.transform, w.Needs("Wood", 5), w.Player, true, 1);
            // 1 wood carried plus 2 in the chest shows 3 of the 5 needed, in red because it falls
            // short.
            Assert.Equal("3/5", amount.text);
            Assert.Equal(Color.red, amount.color);

            w.Player.GetInventory().AddItem(w.Stack("Wood", 4));
            InventoryGui.SetupRequirement(row.transform, w.Needs("Wood", 5), w.Player, true, 1);
            // 5 carried plus 2 in the chest gives 7, shown in white.
            Assert.Equal("7/5", amount.text);
            Assert.Equal(Color.white, amount.color);

            Runtime.Settings.ShowAvailableInUi = false;
            InventoryGui.SetupRequirement(row.transform, w.Needs("Wood", 5), w.Player, true, 1);
            // With the setting off, only the required amount is shown.
            Assert.Equal("5", amount.text);
        }

        [Fact]
        public void RuleGroupsComeFromTheGameData()
        {
            using var w = new World();
            // The smelter converts CopperOre, which puts that item in the Ores group that the rule
            // below excludes. The YAML text defines no Ores group of its own.
            w.Item("CopperOre");
            GameObject smelter = w.Make("smelter");
            smelter.SetActive(false);
            smelter.AddComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = w.Item("CopperOre"), m_to = w.Item("Copper") });
            ZNetScene.instance.m_prefabs.Add(smelter);
            w.Chest(new Vector3(5, 0, 0), ("CopperOre", 5), ("Wood", 5));
            Runtime.SetRules(IxraRio.Core.PullRules.FromYaml("piece_chest_wood:\n  exclude:\n    - Ores\n"));
            Assert.Equal(0, Runtime.CountNearby("$item_copperore", -1));
            Assert.Equal(5, Runtime.CountNearby("$item_wood", -1));
        }
    }
}
