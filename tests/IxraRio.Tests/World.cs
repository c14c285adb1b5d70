using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxraRio.Tests
{
    /// <summary>
    /// A small game world for one test: the game's managers, a local player at the origin, item
    /// prefabs and chests. The scene is unloaded when the test ends; the patches stay.
    /// </summary>
    public sealed class World : IDisposable
    {
        private static IxraRio.Plugin s_plugin;
        /// <summary>Every line the plug-in logged.</summary>
        public static readonly List<string> Logged = new List<string>();
        public static IxraRio.Plugin Plugin => s_plugin;
        /// <summary>The settings file as the plug-in left it at load.</summary>
        public static string[] ImportedConfig;

        private static object PluginField(string name) => AccessTools.Field(typeof(IxraRio.Plugin), name).GetValue(s_plugin);

        /// <summary>Lets the plug-in finish reloading the files it was told changed, so no reload
        /// reaches into the next test.</summary>
        public static void Settle()
        {
            for (int i = 0; i < 50; i++)
            {
                System.Threading.Thread.Sleep(40);
                if (!(bool)PluginField("_configDirty") && (float)PluginField("_configReloadAt") < 0f && !(bool)PluginField("_rulesDirty")) return;
                for (int f = 0; f < 10; f++) MonoBehaviour.StepFrame(0.05f);
            }
        }
        public readonly Player Player;

        public World()
        {
            if (s_plugin == null)
            {
                string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IxraRio.Tests." + Environment.ProcessId);
                BepInEx.Paths.ConfigPath = System.IO.Path.Combine(root, "config");
                SaveSystem.SavesPath = System.IO.Path.Combine(root, "saves");
                if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true);
                System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                // A player coming from the mod's old name: its settings file is still under that name.
                System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "bravario.craftystorage.cfg"),
                    "[1 - General]\nRange = 60\n[2 - Containers]\nUseForStations = false\n[4 - UI]\nShowAvailableAmount = false\n[A - World Clock]\nFontSize = 22\n");
                BepInEx.Logging.ManualLogSource.Logged += line => { lock (Logged) Logged.Add(line); };
                // The plug-in is loaded as the loader does: a component on a kept GameObject.
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                s_plugin = manager.AddComponent<IxraRio.Plugin>();
                // The imported values are kept for the import's test; the other tests run on the defaults.
                ImportedConfig = System.IO.File.ReadAllLines(s_plugin.Config.ConfigFilePath);
                s_plugin.Config[new BepInEx.Configuration.ConfigDefinition("1 - General", "Range")].BoxedValue = 100f;
                s_plugin.Config[new BepInEx.Configuration.ConfigDefinition("0 - Features", "FeedStations")].BoxedValue = true;
                s_plugin.Config[new BepInEx.Configuration.ConfigDefinition("0 - Features", "AvailableAmountText")].BoxedValue = true;
                Settle();
            }
            IxraRio.Integration.Runtime.Settings = new IxraRio.Core.ModSettings();
            IxraRio.Integration.Runtime.SetRules(null);
            var main = Make("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<Game>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Hud>();
            main.AddComponent<EnemyHud>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Chat>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Console>();
            var player = Make("Player");
            player.AddComponent<ZNetView>();
            player.AddComponent<ZSyncAnimation>();
            Player = player.AddComponent<Player>();
            Player.SetPlayerID(1, "Tester");
            Player.m_localPlayer = Player;
            MessageHud.Shown.Clear();
            Localization.instance.m_translations.Clear();
            Step();
        }

        public GameObject Make(string name, Vector3 position = default)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go;
        }

        /// <summary>An item prefab registered in ObjectDB; its shared name is "$item_" + the prefab name in lower case.</summary>
        public ItemDrop Item(string prefab, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            GameObject existing = ObjectDB.instance.GetItemPrefab(prefab);
            if (existing != null) return existing.GetComponent<ItemDrop>();
            var drop = Make(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + prefab.ToLowerInvariant(), m_maxStackSize = maxStack, m_itemType = type };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            ObjectDB.instance.m_items.Add(drop.gameObject);
            return drop;
        }

        public ItemDrop.ItemData Stack(string prefab, int amount)
        {
            ItemDrop.ItemData item = Item(prefab).m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        /// <summary>A player-built chest holding stacks of (prefab, amount).</summary>
        public Container Chest(Vector3 position, params (string prefab, int amount)[] stacks) => Chest("piece_chest_wood", position, stacks);

        public Container Chest(string prefab, Vector3 position, params (string prefab, int amount)[] stacks)
        {
            GameObject go = Make(prefab, position);
            go.AddComponent<ZNetView>().GetZDO().Set("creator", Player.GetPlayerID());
            var chest = go.AddComponent<Container>();
            foreach (var (item, amount) in stacks) chest.GetInventory().AddItem(Stack(item, amount));
            return chest;
        }

        public Piece.Requirement Needs(string prefab, int amount) =>
            new Piece.Requirement { m_resItem = Item(prefab), m_amount = amount, m_amountPerLevel = amount };

        /// <summary>Runs frames for the given game seconds.</summary>
        public void Step(float seconds = 0.02f)
        {
            for (float t = 0; t < seconds; t += 0.02f) MonoBehaviour.StepFrame(0.02f);
        }

        private readonly List<KeyCode> _held = new List<KeyCode>();
        private readonly List<string> _buttons = new List<string>();

        /// <summary>Holds a key down until the test ends.</summary>
        public void Hold(KeyCode key)
        {
            _held.Add(key);
            Input.Press(key);
        }

        /// <summary>Holds one of the game's buttons until the test ends.</summary>
        public void Hold(string button)
        {
            _buttons.Add(button);
            ZInput.Press(button);
        }

        public static object Call(object target, string method, params object[] args) =>
            AccessTools.Method(target.GetType(), method).Invoke(target, args);

        /// <summary>Puts the crosshair on the target and returns the HUD's text for it after a frame.</summary>
        public string Hover(GameObject target)
        {
            Player.m_hovering = target;
            Step();
            return Hud.instance.m_hoverName.text;
        }

        /// <summary>Presses Use with the crosshair on the target, with AltPlace held when alt.</summary>
        public void Use(GameObject target, bool alt = false)
        {
            Player.m_hovering = target;
            if (alt) ZInput.Press("AltPlace");
            ZInput.Press("Use");
            Step();
            ZInput.Release("Use");
            if (alt) ZInput.Release("AltPlace");
        }

        /// <summary>The cell of a grid of the open inventory window at (x, y), as last drawn.</summary>
        public static InventoryElement Cell(InventoryGrid grid, int x, int y) =>
            grid.m_gridRoot.GetComponentsInChildren<InventoryElement>().Single(e => e.m_pos == new Vector2i(x, y));

        /// <summary>Clicks a cell of a grid, with the left or the right mouse button.</summary>
        public static void Click(InventoryGrid grid, int x, int y, bool right = false) =>
            Cell(grid, x, y).GetComponent<UIInputHandler>().Click(right);

        /// <summary>Runs a line typed in the chat and returns what the chat printed for it.</summary>
        public string Type(string line)
        {
            int before = Chat.instance.m_chatBuffer.Count;
            Chat.instance.m_input.text = line;
            Chat.instance.InputText();
            return string.Join("\n", Chat.instance.m_chatBuffer.Skip(before));
        }

        public void Dispose()
        {
            foreach (KeyCode key in _held) Input.Release(key);
            foreach (string button in _buttons) ZInput.Release(button);
            UnityEngine.SceneManagement.SceneManager.LoadScene("main");
            Player.m_localPlayer = null;
            IxraRio.Integration.Runtime.Index.Invalidate();
        }
    }
}
