/*
 * Checks the world-object add-ons: area repair around a hammered piece, fires and smelters that
 * never run out of fuel, creature health bars, and health numbers in hover texts. The helpers
 * build bare objects with a ZNetView. Wall makes damaged wood walls, and Fire makes fireplaces
 * marked as player-built through a creator in their ZDO. Creature makes characters shown on the
 * EnemyHud, and Thing makes trees, rocks and destructibles. Settings change between asserts within
 * a test to show each switch, and WithLevel puts the static world level back to 0.
 */
using System;
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class WorldObjectTests
    {
        private static WearNTear Wall(World w, float x, float damage, CraftingStation station = null)
        {
            // Walls stand along the X axis. The hover test shows 100 health, so 10 damage reads as
            // 0.9.
            GameObject go = w.Make("wood_wall", new Vector3(x, 0, 0));
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "Wood wall";
            piece.m_craftingStation = station;
            var wear = go.AddComponent<WearNTear>();
            wear.Damage(damage);
            return wear;
        }

        [Fact]
        public void RepairingOnePieceRepairsTheDamagedOnesAroundItNearestFirst()
        {
            using var w = new World();
            // The workbench stands at x = -50, far from the wall at x = 4 that depends on it, and
            // that wall is never repaired.
            var bench = w.Make("piece_workbench", new Vector3(-50, 0, 0)).AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            ItemDrop.ItemData hammer = w.Item("Hammer", 1, ItemDrop.ItemData.ItemType.Tool).m_itemData;
            // Each repair costs 10 stamina and uses durability.
            hammer.m_shared.m_attack.m_attackStamina = 10f;
            hammer.m_shared.m_attack.m_attackAnimation = "swing_hammer";
            hammer.m_shared.m_useDurability = true;
            w.Player.m_rightItem = hammer;
            WearNTear pressed = Wall(w, 0, 0);
            // Damaged walls stand at x = 1, 2, 3 and 50, plus one at x = 4 that needs the bench;
            // the pressed wall at x = 0 starts undamaged.
            WearNTear[] around = { Wall(w, 1, 10), Wall(w, 2, 10), Wall(w, 3, 10), Wall(w, 50, 10), Wall(w, 4, 10, bench) };
            w.Player.SetSelectedPiece(pressed.GetComponent<Piece>());
            w.Player.m_hovering = pressed.gameObject;
            w.Player.m_stamina = 25f;

            // 25 stamina pays for two 10-point repairs, so the nearest two, at x = 1 and 2, are
            // mended and x = 3 is left. The press takes 1 durability and fires the swing animation
            // once.
            w.Player.RepairHovered();

            Assert.Equal(new[] { 1f, 1f, 0.9f, 0.9f, 0.9f }, around.Select(a => a.GetHealthPercentage()));
            Assert.Equal("Repaired 2 pieces around it (out of stamina)", MessageHud.Shown.Last());
            Assert.Equal(99f, hammer.m_durability);
            Assert.Equal("swing_hammer", w.Player.GetComponent<ZSyncAnimation>().m_triggers.Single());

            w.Player.m_stamina = 100f;
            // With stamina refilled, the next press mends x = 3 and again takes only 1 durability.
            pressed.Damage(5);
            w.Player.RepairHovered();
            Assert.Equal("+ 1 piece around it", MessageHud.Shown.Last());
            Assert.Equal(98f, hammer.m_durability);

            // With the per-piece charge, the damaged pressed wall and x = 3 are both repaired, so
            // durability drops by 2, from 98 to 96. The benched wall stays at 0.9.
            Runtime.Settings.AreaRepairChargePerPiece = true;
            pressed.Damage(5);
            around[2].Damage(10);
            w.Player.RepairHovered();
            Assert.Equal(0.9f, around[4].GetHealthPercentage());
            Assert.Equal(96f, hammer.m_durability);
            // Clears the selected piece left on the player.
            w.Player.SetSelectedPiece(null);
        }

        private static Fireplace Fire(World w, string prefab, bool built)
        {
            GameObject go = w.Make(prefab);
            var view = go.AddComponent<ZNetView>();
            // A creator in the ZDO marks the fire as player-built; every fire starts with 2 fuel.
            if (built) view.GetZDO().Set("creator", 1L);
            view.GetZDO().Set("fuel", 2f);
            return go.AddComponent<Fireplace>();
        }

        [Fact]
        public void FiresAPlayerBuiltNeverRunOutAndWildOnesBurnDown()
        {
            using var w = new World();
            Fireplace torch = Fire(w, "piece_groundtorch", true);
            Fireplace hearth = Fire(w, "hearth", true);
            Fireplace wild = Fire(w, "fire_pit", false);
            // Eternal torches are switched off for this test.
            Runtime.Settings.EternalTorches = false;
            GameObject tub = w.Make("piece_bathtub");
            tub.AddComponent<ZNetView>().GetZDO().Set("creator", 1L);
            tub.GetComponent<ZNetView>().GetZDO().Set("fuel", 2f);
            var smelter = tub.AddComponent<Smelter>();
            // A smelter with no ore room and room for 10 fuel, marked with a creator.
            smelter.m_maxOre = 0;
            smelter.m_maxFuel = 10;

            // After 10 s, the built hearth and smelter are topped up to 10 fuel in the ZDO, not
            // through m_infiniteFuel. The torch, with eternal torches off, and the wild fire burn
            // down to 0.
            w.Step(10f);

            float Fuel(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat("fuel");
            Assert.Equal(10f, Fuel(hearth));
            Assert.False(hearth.m_infiniteFuel);
            Assert.Equal(10f, Fuel(smelter));
            Assert.Equal(0f, Fuel(torch));
            Assert.Equal(0f, Fuel(wild));
        }

        [Fact]
        public void AFireOwnedByAnotherGameIsAskedToFillUp()
        {
            using var w = new World();
            Fireplace hearth = Fire(w, "hearth", true);
            // Owner 2 is another peer, so the fuel is not written here; a single RPC_SetFuelAmount
            // with 10 asks the owner to fill up.
            hearth.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            ZNet.Sent.Clear();
            w.Step(1f);
            ZNet.SentCall ask = Assert.Single(ZNet.Sent);
            Assert.Equal("RPC_SetFuelAmount", ask.Method);
            Assert.Equal(new object[] { 10f }, ask.Args);
        }

        private static Character Creature(World w, string name, float x)
        {
            GameObject go = w.Make(name, new Vector3(x, 0, 0));
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_name = name;
            // Each creature has 200 health and is registered with the EnemyHud so it gets a bar.
            c.m_health = 200f;
            EnemyHud.instance.ShowHud(c);
            return c;
        }

        [Fact]
        public void CreatureBarsShowHealthNumbersAndOnlyTheFocusedOneStays()
        {
            using var w = new World();
            Character boar = Creature(w, "Boar", 5), lizard = Creature(w, "Lizard", 6), boss = Creature(w, "Boss", 8), horse = Creature(w, "Horse", 1);
            boss.m_boss = true;
            boar.SetHealth(57.4f);
            Runtime.Settings.ObjectHealthColours = false;
            // m_huds is private and is read with AccessTools; BarOf returns the bar object of a
            // character.
            var huds = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance);
            GameObject BarOf(Character c) => ((EnemyHud.HudData)huds[c]).m_gui;
            w.Player.m_hovering = horse.gameObject;
            w.Step(0.2f);
            Assert.True(BarOf(horse).activeSelf);

            // Riding the horse and hovering the boar gives the boar's bar NCH_HealthNumbers. Its
            // 57.4 health shows as 58, rounded up, out of 200, fully opaque at size 20.
            w.Player.m_mount = horse;
            w.Player.m_hovering = boar.gameObject;
            w.Step(0.2f);
            TMPro.TextMeshProUGUI numbers = BarOf(boar).transform.Find("NCH_HealthNumbers").GetComponent<TMPro.TextMeshProUGUI>();
            Assert.Equal("58/200", numbers.text);
            Assert.Equal(1f, numbers.alpha);
            Assert.Equal(20f, numbers.fontSize);

            // After a second, only the focused boar, the boss and the mount keep their bars. The
            // lizard's bar is hidden, and the mount's bar has no numbers.
            w.Step(1f);
            Assert.True(BarOf(boar).activeSelf);
            Assert.True(BarOf(boss).activeSelf);
            Assert.False(BarOf(lizard).activeSelf);
            Assert.True(BarOf(horse).activeSelf);
            Assert.Null(BarOf(horse).transform.Find("NCH_HealthNumbers"));
            // Once the player is off the horse, its bar is removed or hidden.
            w.Player.m_mount = null;
            w.Step(1f);
            Assert.False(huds.Contains(horse) && BarOf(horse).activeSelf);

            // With only-focused off and Revision bumped, the boar's bar stays without hover, and a
            // new Troll's name shows on a bar.
            Runtime.Settings.CreatureBarsOnlyFocused = false;
            Runtime.Settings.Revision++;
            w.Player.m_hovering = null;
            Creature(w, "Troll", 9);
            w.Step(0.5f);
            Assert.True(BarOf(boar).activeSelf);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text == "Troll");
        }

        private static GameObject Thing<T>(World w, string prefab, float health) where T : Component
        {
            GameObject go = w.Make(prefab);
            go.AddComponent<ZNetView>();
            // MineRock5 takes its health directly; the other types have it set through a cast to
            // Breakable.
            if (typeof(T) == typeof(MineRock5)) go.AddComponent<MineRock5>().m_health = health;
            else ((Breakable)(Component)go.AddComponent<T>()).m_health = health;
            return go;
        }

        [Fact]
        public void TheHealthOfWhatTheCrosshairIsOnShowsInItsHoverText()
        {
            using var w = new World();
            // At world level 1, a mine HP multiplier of 0.5 turns the fir's 40 health into a shown
            // maximum of 60, 40 × 1.5. The 47 read from the ZDO is coloured.
            Game.instance.m_worldLevelMineHPMultiplier = 0.5f;
            GameObject fir = Thing<TreeBase>(w, "FirTree", 40f);
            fir.GetComponent<ZNetView>().GetZDO().Set("health", 47f);
            Assert.Equal("Fir\n<size=+2><color=#B8E07A>47</color>/60</size>", WithLevel(1, () => w.Hover(fir)));

            Runtime.Settings.ObjectHealthColours = false;
            GameObject deposit = Thing<MineRock5>(w, "rock4_copper", 100f);
            // Outside WithLevel the level is 0, so there is no multiplier. The deposit's areas
            // hold 100 each, 400 in all; 30 on area 1 leaves 70 and 150 on area 2 empties it, so
            // 270 remain.
            deposit.GetComponent<MineRock5>().Damage(1, 30f);
            deposit.GetComponent<MineRock5>().Damage(2, 150f);
            Assert.Equal("Rock\n<size=+2>270/400</size>", w.Hover(deposit));

            GameObject stump = Thing<Destructible>(w, "Beech1_Stub", 20f);
            stump.AddComponent<HoverText>().m_text = "Stump";
            // The stump shows its own HoverText with 20/20 beneath it until tree health is turned
            // off. Rock_3 still shows its numbers, so that switch does not cover it.
            Assert.Equal("Stump\n<size=+2>20/20</size>", w.Hover(stump));
            Runtime.Settings.ObjectHealthTrees = false;
            Assert.Equal("Stump", w.Hover(stump));
            Assert.Equal("Rock\n<size=+2>15/15</size>", w.Hover(Thing<Destructible>(w, "Rock_3", 15f)));

            WearNTear wall = Wall(w, 3, 0);
            // An undamaged wall shows nothing; at 75 of 100 it shows its piece name and numbers,
            // until ShowObjectHealth is turned off.
            Assert.Equal("", w.Hover(wall.gameObject));
            wall.Damage(25f);
            Assert.Equal("Wood wall\n<size=+2>75/100</size>", w.Hover(wall.gameObject));
            Runtime.Settings.ShowObjectHealth = false;
            Assert.Equal("", w.Hover(wall.gameObject));
        }

        /// <summary>
        /// Sets the static world level only for the call to f and resets it to 0 afterwards, even
        /// if f throws.
        /// </summary>
        private static T WithLevel<T>(int level, Func<T> f)
        {
            Game.m_worldLevel = level;
            try { return f(); }
            finally { Game.m_worldLevel = 0; }
        }
    }
}
