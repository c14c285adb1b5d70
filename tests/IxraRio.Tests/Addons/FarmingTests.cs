/*
 * Checks the farming features through the test World: crops snapping to a grid, planting many
 * saplings at once, harvesting crops and bushes with alt use, bushes planted from the cultivator
 * that grow back, and time-left lines in hover texts. The scene is built by hand. Carrots sets up
 * cultivated ground, the carrot crop and sapling prefabs, and a cultivator in the right hand.
 * Prefab registers inactive networked prefabs that carry a small collider in ZNetScene. Place
 * calls the player's PlacePiece at height 32 and then looks up the new object. Private placement
 * fields of Player are read through Harmony's AccessTools, and tests that select a piece clear the
 * selection at the end.
 */
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class FarmingTests
    {
        /// <summary>Cultivated ground around the origin, a carrot sapling prefab and its grown crop, and a cultivator in hand.</summary>
        private static Piece Carrots(World w, int seeds)
        {
            // The sapling asks for cultivated ground, and the ground is cultivated within 12 m of
            // the origin.
            w.Make("heightmap").AddComponent<Heightmap>().Cultivate(Vector3.zero, 12f);
            GameObject crop = Prefab(w, "Pickable_Carrot");
            var pick = crop.AddComponent<Pickable>();
            pick.m_itemPrefab = w.Item("Carrot").gameObject;
            pick.m_harvestable = true;
            GameObject sapling = Prefab(w, "sapling_carrot");
            var piece = sapling.AddComponent<Piece>();
            piece.m_name = "Carrot sapling";
            // Each sapling costs one CarrotSeeds, so the seeds in the inventory limit how many can
            // be planted.
            piece.m_resources = new[] { w.Needs("CarrotSeeds", 1) };
            var plant = sapling.AddComponent<Plant>();
            plant.m_name = "Carrot sapling";
            plant.m_growRadius = 0.5f;
            plant.m_needCultivatedGround = true;
            plant.m_grownPrefabs = new[] { crop };
            ItemDrop.ItemData cultivator = w.Item("Cultivator", 1, ItemDrop.ItemData.ItemType.Tool).m_itemData;
            cultivator.m_shared.m_attack.m_attackStamina = 5f;
            w.Player.m_rightItem = cultivator;
            if (seeds > 0) w.Player.GetInventory().AddItem(w.Stack("CarrotSeeds", seeds));
            return piece;
        }

        /// <summary>An inactive prefab with a network view and a collider, known to the scene.</summary>
        private static GameObject Prefab(World w, string name, string layer = "piece_nonsolid")
        {
            GameObject go = w.Make(name);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>();
            // A radius of 0.1 makes each placed object a small target for the overlap queries.
            go.AddComponent<Collider>().radius = 0.1f;
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        private static GameObject Place(World w, Component prefab, float x, float z)
        {
            // A prefab without a Piece gets one so that it can be placed. The piece is put at the
            // requested height of 32.
            w.Player.PlacePiece(prefab.GetComponent<Piece>() ?? prefab.gameObject.AddComponent<Piece>(), new Vector3(x, 32, z), Quaternion.identity, false, false);
            // The placed copy is found by its name and its exact position.
            return GameObject.FindObjectsOfType<Transform>().Last(t => t.name == prefab.name && t.position == new Vector3(x, 32, z)).gameObject;
        }

        private static GameObject Ghost(Player p) => (GameObject)HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(p);
        private static Player.PlacementStatus Status(Player p) => (Player.PlacementStatus)HarmonyLib.AccessTools.Field(typeof(Player), "m_placementStatus").GetValue(p);

        [Fact]
        public void ACropSnapsToTheGridOfTheCropsAround()
        {
            using var w = new World();
            Piece sapling = Carrots(w, 0);
            Place(w, sapling, 0, 0);
            // Two saplings 1.01 apart on the x axis set the grid spacing that the ghost snaps to.
            Place(w, sapling, 1.01f, 0);
            w.Player.SetSelectedPiece(sapling);

            w.Player.m_placementPoint = new Vector3(2.3f, 0, 0.2f);
            w.Step();
            // The point 2.3, 0.2 snaps to the free grid point 2.02 (2 × 1.01) with z at 0, so
            // placement is valid.
            Assert.Equal(new Vector3(2.02f, 32, 0), Ghost(w.Player).transform.position);
            Assert.Equal(Player.PlacementStatus.Valid, Status(w.Player));
            GameObject grid = GameObject.Find("IxraRio_FarmGrid");
            // The grid is drawn as 10 line renderers under a single object.
            Assert.Equal(10, grid.GetComponentsInChildren<LineRenderer>().Length);

            w.Player.m_placementPoint = new Vector3(1.2f, 0, -0.1f);
            w.Step(0.3f);
            // The point 1.2 snaps to the occupied 1.01, so placement asks for more space.
            Assert.Equal(new Vector3(1.01f, 32, 0), Ghost(w.Player).transform.position);
            Assert.Equal(Player.PlacementStatus.MoreSpace, Status(w.Player));

            // Holding AltPlace turns snapping off: the ghost sits at the raw point and the grid
            // object is removed.
            w.Hold("AltPlace");
            w.Step(0.3f);
            Assert.Equal(new Vector3(1.2f, 32, -0.1f), Ghost(w.Player).transform.position);
            Assert.Null(GameObject.Find("IxraRio_FarmGrid"));
            w.Player.SetSelectedPiece(null);
        }

        [Fact]
        public void CtrlPlantsTheFreeGridPointsAsFarAsSeedsAllow()
        {
            using var w = new World();
            Piece sapling = Carrots(w, 6);
            Place(w, sapling, 0, 0);
            w.Player.SetSelectedPiece(sapling);
            w.Player.m_placementPoint = new Vector3(1.1f, 0, 0);
            w.Hold(KeyCode.LeftControl);
            w.Step(0.3f);
            Assert.Equal(Player.PlacementStatus.Valid, Status(w.Player));
            // Holding left Ctrl previews saplings on the free grid points, and five preview
            // objects are shown with six seeds in hand.
            Assert.Equal(5, GameObject.FindObjectsOfType<Transform>().Count(t => t.name == "IxraRio_GridPreview"));

            Assert.True(w.Player.TryPlacePiece(sapling));
            // The seven saplings are the first one, the one at the ghost and the five previews,
            // and all six seeds are used up.
            Assert.Equal(7, GameObject.FindObjectsOfType<Plant>().Count(p => p.name == "sapling_carrot" && p.GetComponent<ZNetView>() != null));
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_carrotseeds"));
            Assert.Equal("Planted 5 Carrot sapling, out of seeds", MessageHud.Shown.Last());
            Assert.Equal(70f, w.Player.GetStamina());
            w.Player.SetSelectedPiece(null);
        }

        [Fact]
        public void ShiftHarvestPicksTheCropsAroundNearestFirstAsStaminaAllows()
        {
            using var w = new World();
            Piece sapling = Carrots(w, 0);
            GameObject crop = ZNetScene.instance.GetPrefab("Pickable_Carrot");
            Pickable clicked = Place(w, crop.GetComponent<Pickable>(), 3, 0).GetComponent<Pickable>();
            foreach (float x in new[] { 1f, 2f, 5f, 30f }) Place(w, crop.GetComponent<Pickable>(), x, 0);
            // A stamina of 12.5 caps how many crops one harvest can take.
            w.Player.m_stamina = 12.5f;

            w.Use(clicked.gameObject, alt: true);
            Assert.Equal(3, w.Player.GetInventory().CountItems("$item_carrot"));
            // Only 5 and 30 remain, so the three picked were at 1, 2 and the clicked 3.
            Assert.Equal(new[] { 5f, 30f }, GameObject.FindObjectsOfType<Pickable>().Where(p => p.CanBePicked() && p.name == "Pickable_Carrot")
                .Select(p => p.transform.position.x).OrderBy(x => x));
            Assert.Equal("Harvested 3 crops", MessageHud.Shown.Last());

            // The bush sits on the Default layer rather than piece_nonsolid, and the harvest reply
            // counts bushes instead of crops.
            GameObject bush = Prefab(w, "RaspberryBush", "Default");
            var berries = bush.AddComponent<Pickable>();
            berries.m_itemPrefab = w.Item("Raspberry").gameObject;
            berries.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 7f;
            berries.m_respawnTimeMinutes = 300f;
            w.Player.m_stamina = 100f;
            Pickable first = Place(w, berries, 10, 10).GetComponent<Pickable>();
            Place(w, berries, 11, 10);
            w.Use(first.gameObject, alt: true);
            Assert.Equal("Picked 2 bushes", MessageHud.Shown.Last());
        }

        [Fact]
        public void PlantedPickablesComeFromTheCultivatorAndGrowBack()
        {
            using var w = new World();
            Carrots(w, 0);
            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            // Giving the cultivator a PieceTable gives the bush a table to be added to.
            cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivator.AddComponent<PieceTable>();
            GameObject bush = Prefab(w, "RaspberryBush", "Default");
            var visual = new GameObject("visual");
            visual.transform.SetParent(bush.transform, false);
            // The leaf mesh reaches y 2, and after picking a copy that stops at y 1 is shown.
            Mesh leaves = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(0.5f, 1, 0), new Vector3(0, 2, 0.5f) } };
            visual.AddComponent<MeshFilter>().sharedMesh = leaves;
            var pick = bush.AddComponent<Pickable>();
            pick.m_itemPrefab = w.Item("Raspberry").gameObject;
            pick.m_hideWhenPicked = visual;
            pick.m_amount = 3;
            GameObject scene = w.Make("_Scene");
            // The new ZNetScene is filled while inactive and then activated. The asserts that
            // follow show that by then the bush has a Piece in the cultivator's table, with a
            // first resource of 5.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(ZNetScene.instance.m_prefabs);
            scene.SetActive(true);

            Piece piece = bush.GetComponent<Piece>();
            Assert.Contains(bush, cultivator.GetComponent<PieceTable>().m_pieces);
            Assert.Equal(5, piece.m_resources[0].m_amount);
            Runtime.Settings.PlantRegrowMinutes = 2f;
            w.Player.GetInventory().AddItem(w.Stack("Raspberry", 5));
            w.Player.m_placementPoint = new Vector3(4, 0, 4);
            w.Player.SetSelectedPiece(piece);
            // The bush is placed at the placement point 4, 0, 4 while 5 raspberries are in the
            // inventory.
            Assert.True(w.Player.TryPlacePiece(piece));
            w.Player.SetSelectedPiece(null);
            Pickable planted = GameObject.FindObjectsOfType<Pickable>().Single(p => p.name == "RaspberryBush" && p.transform.position.x == 4);
            Pickable wild = Place(w, pick, 8, 8).GetComponent<Pickable>();
            // The wild bush gets its own ZDO made directly through ZDOMan, and unlike the planted
            // bush it may not be removed.
            HarmonyLib.AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(wild.GetComponent<ZNetView>(), ZDOMan.instance.CreateNewZDO(Vector3.zero));

            w.Use(planted.gameObject);
            Assert.Equal(3, w.Player.GetInventory().CountItems("$item_raspberry"));
            MeshFilter shown = planted.transform.Find("visual").GetComponent<MeshFilter>();
            // The visual stays active after picking and shows a trimmed copy of the leaves
            // instead.
            Assert.True(shown.gameObject.activeSelf);
            Assert.NotSame(leaves, shown.sharedMesh);
            Assert.Equal(1f, shown.sharedMesh.vertices.Max(v => v.y));
            Assert.StartsWith("$item_raspberry\nGrows back in <color=#AAFFAAFF>2m 00s</color>", w.Hover(planted.gameObject));

            // 121 s passes the 2 minute regrow time, so the bush can be picked again and the
            // original mesh is back.
            w.Step(121f);
            Assert.True(planted.CanBePicked());
            Assert.Same(leaves, shown.sharedMesh);
            Assert.True(w.Player.CheckCanRemovePiece(planted.GetComponent<Piece>()));
            Assert.False(w.Player.CheckCanRemovePiece(wild.GetComponent<Piece>()));
        }

        [Fact]
        public void HoverTextsShowTimeLeft()
        {
            using var w = new World();
            Piece sapling = Carrots(w, 0);
            Plant plant = Place(w, sapling, 0, 0).GetComponent<Plant>();
            plant.m_growTime = 3000f;
            w.Step(1f);
            // 3000 s minus the 1 s stepped leaves 2999 s, which is shown as 49m 59s.
            Assert.Equal("Carrot sapling ( Healthy )\nReady in <color=#AAFFAAFF>49m 59s</color>", w.Hover(plant.gameObject));

            GameObject wolf = w.Make("Wolf");
            wolf.AddComponent<ZNetView>();
            wolf.AddComponent<Character>().m_name = "Wolf";
            var tame = wolf.AddComponent<Tameable>();
            tame.m_tamingTime = 600f;
            tame.Tame(150f);
            // 150 of 600 s gives 25% tameness, and the 450 s left read as 7m 30s.
            Assert.Equal("Wolf ( wild )\nTameness <color=#AAFFAAFF>25%</color>, tame in <color=#AAFFAAFF>7m 30s</color>", w.Hover(wolf));

            GameObject barrel = w.Make("fermenter");
            barrel.AddComponent<ZNetView>();
            var fermenter = barrel.AddComponent<Fermenter>();
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = w.Item("MeadBaseTasty"), m_to = w.Item("MeadTasty") });
            w.Player.GetInventory().AddItem(w.Stack("MeadBaseTasty", 1));
            w.Use(barrel);
            w.Step(100f);
            Assert.StartsWith("Fermenter ( Fermenting )\nReady in <color=#AAFFAAFF>38m ", w.Hover(barrel));

            Runtime.Settings.GrowthTimers = false;
            // Revision is raised along with the switch, and after one frame the hover text is back
            // to its plain form without the timer.
            Runtime.Settings.Revision++;
            w.Step(1f);
            Assert.Equal("Carrot sapling ( Healthy )", w.Hover(plant.gameObject));
        }
    }
}
