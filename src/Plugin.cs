/*
 * Starts the mod inside BepInEx: it binds every setting, copies the values into the shared
 * Runtime.Settings object, loads the per-container YAML pull rules and installs the Harmony
 * patches. Two FileSystemWatchers flag edits to the rules file and to the settings file from a
 * background thread. Update picks those flags up on the Unity main thread, reloading the rules at
 * once and the settings after half a second of quiet, and re-applies them. ApplyConfig runs on
 * start, on every SettingChanged and after each file reload. Compatibility probes are stored as
 * delegates on Runtime, so feature code can ask whether another plugin already provides the same
 * function. Update also drives the per-frame ticks of several subsystems, the clock and pull
 * toggle hotkeys, and the periodic performance line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using IxraRio.Addons;
using IxraRio.Core;
using IxraRio.Integration;
using IxraRio.Patches;
using UnityEngine;

namespace IxraRio
{
    /// <summary>
    /// BepInEx identifies the plugin by these three constants. The two BepInProcess attributes
    /// limit loading to a process named valheim.exe or valheim, so any other executable sharing the
    /// BepInEx install skips the plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the BepInEx plugin id, as the Harmony instance id in Awake and as the argument
        /// to UnpatchAll in OnDestroy. BepInEx also names the settings file after the plugin id, so
        /// changing this value moves the settings to a new file, which is the situation
        /// MigrateLegacyConfig handles.
        /// </summary>
        public const string Guid = "bravario.ralriliaboxes";
        public const string Name = "IxraRio";
        public const string Version = "1.9.1";

        /// <summary>
        /// Lives directly in the BepInEx config folder. The watcher in WatchRules filters on this
        /// exact name, so a file under any other name is neither read nor watched.
        /// </summary>
        private const string RulesFileName = "bravario.IxraRio.yml";
        /// <summary>
        /// Read only by MigrateLegacyConfig, which copies it over when the current settings file
        /// does not exist yet.
        /// </summary>
        private const string LegacyConfigFileName = "bravario.craftystorage.cfg";
        /// <summary>
        /// LoadRules checks these in array order and stops at the first one found, so when both
        /// exist the earlier name wins and the other is ignored.
        /// </summary>
        private static readonly string[] LegacyRulesFileNames = { "bravario.RalriLiaBoxes.yml", "bravario.CraftyStorage.yml" };

        /// <summary>
        /// Written only when neither the rules file nor any legacy rules file exists. Every line
        /// starts with '#', so the first parse sees nothing but YAML comments and yields no
        /// container rules. The text doubles as help for whoever opens the file.
        /// </summary>
        private const string DefaultRules =
            "# IxraRio rules: per-container restrictions for pulling items.\n" +
            "# Changes are picked up live while the game is running.\n" +
            "#\n" +
            "# groups: reusable lists of ITEM PREFAB names (case sensitive).\n" +
            "# <container prefab>:\n" +
            "#   exclude:          items or groups that must NOT be pulled from this container type\n" +
            "#   includeOverride:  items or groups that are always allowed (wins over exclude)\n" +
            "#\n" +
            "# Predefined groups: All, Food, Potion, Fish, Swords, Bows, Crossbows, Axes, Clubs, Knives,\n" +
            "# Pickaxes, Polearms, Spears, Equipment, Trophy, Boss Trophy, Crops, Seeds, Ores, Metals, Woods.\n" +
            "#\n" +
            "# Example:\n" +
            "# groups:\n" +
            "#   Valuables:\n" +
            "#     - Coins\n" +
            "#     - Ruby\n" +
            "# piece_chest_private:\n" +
            "#   exclude:\n" +
            "#     - All\n" +
            "# piece_chest_wood:\n" +
            "#   exclude:\n" +
            "#     - Valuables\n" +
            "#   includeOverride:\n" +
            "#     - Coins\n";

        /// <summary>
        /// Recomputed on each access from the BepInEx config folder. LoadRules creates, copies to
        /// and reads this path.
        /// </summary>
        private string RulesPath => Path.Combine(Paths.ConfigPath, RulesFileName);

        /// <summary>
        /// Created near the end of Awake, after settings, rules and watchers are in place. Until
        /// then it is null, which is why OnDestroy uses the null-conditional call.
        /// </summary>
        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set from the FileSystemWatcher's event thread and cleared in Update on the Unity main
        /// thread. Volatile keeps the main thread from reading a stale cached value of the flag.
        /// </summary>
        private volatile bool _rulesDirty;

        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Same cross-thread hand-off as _rulesDirty, but for the BepInEx settings file.
        /// </summary>
        private volatile bool _configDirty;
        /// <summary>
        /// Game time (Time.time) at which a pending settings reload may run; -1 means none is
        /// pending. ReloadConfigIfChanged pushes it forward while change events keep arriving.
        /// </summary>
        private float _configReloadAt = -1f;

        // config entries
        private ConfigEntry<bool> _enabled, _craft, _fillWithShift, _shared, _cookingTimers, _cookingBurnTime;
        private ConfigEntry<string> _cookReadyIn, _cookDone, _cookBurns, _cookBurnt, _cookPaused;
        private ConfigEntry<float> _range;
        private ConfigEntry<KeyboardShortcut> _toggleKey;
        private ConfigEntry<bool> _onlyPlayerBuilt, _includeVehicles, _respectWards, _skipInUse, _takeOwnership, _stations;
        private ConfigEntry<float> _refreshInterval;
        private ConfigEntry<bool> _showAvailable, _debug;
        private ConfigEntry<bool> _showContents, _hoverAscending;
        private ConfigEntry<int> _hoverMaxItems;
        private ConfigEntry<ContentsSort> _hoverSortBy;
        private ConfigEntry<string> _hoverEntry, _hoverOverflow, _hoverCapacity;
        private ConfigEntry<bool> _itemInfo, _itemType, _itemTier, _itemStack, _itemNearby, _itemPrefab;
        private ConfigEntry<bool> _worldClock, _clockShadow;
        private ConfigEntry<bool> _farmGrid, _shiftHarvest;
        private ConfigEntry<bool> _recycle, _recycleButton;
        private ConfigEntry<float> _recyclePercent;
        private ConfigEntry<IxraRio.Core.ModSettings.NoRecipe> _recycleNoRecipe;
        private ConfigEntry<WhenFull> _recycleFull;
        private ConfigEntry<KeyCode> _recycleKey;
        private ConfigEntry<string> _recycleLabel, _recycleColor;
        private ConfigEntry<bool> _graveTakeAll;
        private ConfigEntry<bool> _objectHealth, _healthTrees, _healthRocks, _healthOther, _healthColours;
        private ConfigEntry<bool> _areaRepair, _repairPerPiece;
        private ConfigEntry<float> _repairRadius;
        private ConfigEntry<bool> _portalItems, _tpMarkers, _tpPlayers, _tpMultiplayer, _tpPortalRules, _tpToMe;
        private ConfigEntry<float> _tpCooldown;
        private ConfigEntry<bool> _harvestBushes;
        private ConfigEntry<bool> _findItems;
        private ConfigEntry<bool> _creatureHealth, _healthPieces;
        private ConfigEntry<bool> _shipStatus, _shipWind, _shipPos;
        private ConfigEntry<string> _shipPosition;
        private ConfigEntry<int> _shipFont;
        private ConfigEntry<float> _findRange, _findSeconds;
        private ConfigEntry<string> _findColor;
        private ConfigEntry<int> _tpMax;
        private ConfigEntry<bool> _extraSlots, _slotsAmmo, _slotsFood, _slotsMisc, _slotsHotbars;
        private ConfigEntry<int> _slotsQuick, _slotsUtility;
        private ConfigEntry<bool> _eternalFires, _eternalTorches, _eternalCampfires;
        private ConfigEntry<bool> _plantPickables, _growthTimers;
        private ConfigEntry<float> _plantRegrow;
        private ConfigEntry<string> _growReady, _growBack, _taming;
        /// <summary>
        /// Indexed by slot position rather than packed. Quick keys use 0-2, ammo keys 8-10 and food
        /// keys 11-13, and every other index stays null. ApplyConfig copies index for index into
        /// SlotBars.Keys and turns null into KeyboardShortcut.Empty, so the positions used here
        /// must match the ones SlotBars reads.
        /// </summary>
        private readonly ConfigEntry<KeyboardShortcut>[] _slotKeys = new ConfigEntry<KeyboardShortcut>[40];
        private ConfigEntry<bool> _skipIntro, _saveAndPause, _craftSearch;
        private ConfigEntry<KeyboardShortcut> _pauseKey;
        private ConfigEntry<int> _snapshotsToKeep;
        private ConfigEntry<float> _pauseVoteSeconds, _pauseResumeSeconds;
        private ConfigEntry<float> _harvestRadius, _harvestStamina;
        private ConfigEntry<int> _harvestMax;
        private ConfigEntry<float> _gridExtra;
        private ConfigEntry<KeyboardShortcut> _clockKey;
        private ConfigEntry<string> _clockFormat, _clockTemplate, _clockPosition, _clockColor, _clockPeriods, _gridColor;
        private ConfigEntry<int> _clockFontSize, _gridSections;
        private ConfigEntry<bool> _barsOnlyFocused;
        private ConfigEntry<float> _barFade;

        /// <summary>
        /// Only NearestChest is tested. ApplyConfig reduces the choice to the
        /// RecycleOverflowToChest flag, so DropAtFeet, or any added member, sets that flag to
        /// false.
        /// </summary>
        public enum WhenFull { NearestChest, DropAtFeet }

        /// <summary>
        /// A file whose stored ConfigVersion is at or above this number skips UpgradeOldDefaults
        /// entirely. Each new upgrade step needs this raised by one and its own version guard.
        /// </summary>
        private const int CurrentConfigVersion = 4;
        // Files created before the clock grew two lines or before found containers got a brighter
        // glow keep those defaults in the config file forever. Changing a value migrates
        // it; the version flag makes sure this happens only once.
        private void UpgradeOldDefaults()
        {
            // Hidden from configuration managers by Browsable = false. A brand-new file binds this
            // at 0, so the upgrade steps run for it too. Such a file already holds the current
            // defaults, though, and for range, font size and regrow time those differ from the old
            // values checked below, so those steps leave it alone.
            ConfigEntry<int> version = Config.Bind("9 - Internal", "ConfigVersion", 0,
                new ConfigDescription("Used by the mod to update old default values once. Don't change it.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // Already migrated: returns before Save, so the file is not rewritten on every start.
            if (version.Value >= CurrentConfigVersion)
            {
                return;
            }
            // Steps are cumulative by version: a file stored at version 2 skips this step and the
            // clock step and runs only steps 3 and 4. The float test uses a 0.01 tolerance, so
            // 20.0 matches while a user's 20.5 is kept.
            if (version.Value < 1 && Math.Abs(_range.Value - 20f) < 0.01f)
            {
                _range.Value = 100f;
                Logger.LogInfo("Range was still the old default (20 m); updated to the new default, 100 m.");
            }
            // Template and font size are tested separately, so a file where only one of the two
            // was customised still gets the other updated.
            if (version.Value < 2)
            {
                // Two-line template: the date goes under the large time, smaller and dimmer.
                if (_clockTemplate.Value == ModSettings.OldClockTemplate)
                {
                    _clockTemplate.Value = ModSettings.DefaultClockTemplate;
                }
                if (_clockFontSize.Value == 22)
                {
                    _clockFontSize.Value = 24;
                }
            }
            // Compared ignoring case, so the old colour is recognised whichever case its hex
            // digits were written in. Any other colour is left alone.
            if (version.Value < 3 && string.Equals(_findColor.Value, ModSettings.OldFindGlowColor, StringComparison.OrdinalIgnoreCase))
            {
                _findColor.Value = ModSettings.DefaultFindGlowColor;
            }
            // The new default of 0 means the game's own regrow time, so a file still holding 30
            // minutes is switched to that behaviour. Any other number the user chose stays.
            if (version.Value < 4 && Math.Abs(_plantRegrow.Value - 30f) < 0.01f)
            {
                _plantRegrow.Value = 0f;
                Logger.LogInfo("Plant pickables: RegrowMinutes was the old default (30 min); planted bushes, mushrooms and flowers now grow back in the game's own time.");
            }
            // Stamped even when no value matched, so none of the checks runs again for this file.
            // Save then writes any changed values and the stamp together.
            version.Value = CurrentConfigVersion;
            Config.Save();
        }

        /// <summary>
        /// The order matters. The log delegates come first so every later step can log. The legacy
        /// settings file is copied before any Bind, so the bound entries read its values. Rules and
        /// watchers follow the settings, the components are added next, and patching comes last,
        /// once Runtime already holds settings and rules.
        /// </summary>
        private void Awake()
        {
            Log.Info = message => Logger.LogInfo(message);
            Log.Warn = message => Logger.LogWarning(message);
            Log.Error = message => Logger.LogError(message);
            // DebugLogging is read on every call rather than captured once, so switching it takes
            // effect immediately without rebinding the delegate.
            Log.Debug = message => { if (Runtime.Settings.DebugLogging) Logger.LogInfo("[debug] " + message); };

            MigrateLegacyConfig();
            BindConfig();
            LoadRules();
            WatchRules();
            WatchConfig();
            // Only installs probe delegates on Runtime. No other plugin is inspected until some
            // feature calls one of them.
            SetUpCompatibility();
            // These components live on the plugin's own GameObject and share its lifetime.
            // ApplyConfig later finds SlotBars there through GetComponent.
            gameObject.AddComponent<ClockHud>();
            gameObject.AddComponent<IxraRio.Addons.ShipHud>();
            gameObject.AddComponent<SlotBars>();
            gameObject.AddComponent<SaveAndPause>();
            IxraRio.Core.Pictograms.PrepareInBackground(InventorySlots.HintPixels);

            // The Harmony id is the plugin Guid, so UnpatchAll(Guid) in OnDestroy removes only this
            // mod's patches.
            _harmony = new Harmony(Guid);
            // Apply returns how many patch groups went in. The log line prints that next to
            // PatchTypes.Length, so a count below the total shows that some groups were not
            // applied.
            int groups = PatchInstaller.Apply(_harmony);
            Logger.LogInfo($"{Name} {Version} loaded ({groups}/{PatchInstaller.PatchTypes.Length} patch groups active).");
        }

        // The settings file was renamed; when only the old one exists, its values are copied
        // across instead of leaving the user's settings behind.
        private void MigrateLegacyConfig()
        {
            // Copies only when the old file exists and the new one does not, so an existing
            // current file is never replaced. File.Copy without the overwrite flag would throw
            // rather than replace in any case.
            try
            {
                string oldPath = Path.Combine(Paths.ConfigPath, LegacyConfigFileName);
                if (!File.Exists(oldPath) || File.Exists(Config.ConfigFilePath))
                {
                    return;
                }
                File.Copy(oldPath, Config.ConfigFilePath);
                // Makes the ConfigFile read the copied text now, before BindConfig runs, so every
                // later Bind picks up the imported values instead of defaults. Any IO failure in
                // this method ends in the warning below, and startup continues with defaults.
                Config.Reload();
                Logger.LogInfo("Imported settings from " + LegacyConfigFileName + ".");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not import " + LegacyConfigFileName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each Bind either creates the entry with its default, adding the row to the file, or
        /// returns the entry carrying the value already in the file. The feature switches are bound
        /// first, then each feature's option section. UpgradeOldDefaults and ApplyConfig run at the
        /// end, once every entry exists.
        /// </summary>
        private void BindConfig()
        {
            // Each switch here is copied into a same-purpose field of Runtime.Settings by
            // ApplyConfig. This class only copies the values; the code that honours them reads
            // Settings.
            _craft = Config.Bind("0 - Features", "CraftFromContainers", true,
                "ON/OFF: craft, build and upgrade using materials from nearby containers.");
            _stations = Config.Bind("0 - Features", "FeedStations", true,
                "ON/OFF: feed smelters, blast furnaces, kilns, windmills, spinning wheels, eitr refineries, fermenters and ovens from nearby containers (ore, fuel, mead bases, raw food) when your inventory has none.");
            _fillWithShift = Config.Bind("0 - Features", "ShiftFillsStations", true,
                "ON/OFF: hold Shift while pressing use on a smelter, furnace, kiln, windmill, spinning wheel, eitr refinery or oven to add as much as it can take at once (from your inventory, and from containers when FeedStations is on).");
            _shared = Config.Bind("0 - Features", "SharedContainers", true,
                "ON/OFF: several players can have the same chest open at once and move items in it (no more 'in use'). Every player using the chest needs the mod with this on; a player without it still gets 'in use'. Carts and ships are not shared.");
            _cookingTimers = Config.Bind("0 - Features", "CookingTimers", true,
                "ON/OFF: countdown for each item on cooking stations, the iron cooking station and the stone oven (time until cooked, and until burnt). Options in '8 - Cooking Timers'.");
            _worldClock = Config.Bind("0 - Features", "WorldClock", true,
                "ON/OFF: in-game time and day at the top of the screen (options in 'A - World Clock').");
            _farmGrid = Config.Bind("0 - Features", "FarmGrid", true,
                "ON/OFF: crops planted with the cultivator snap to an even grid lined up with the crops around them; hold Shift (free placement) to plant anywhere (options in 'B - Farm Grid').");
            _shiftHarvest = Config.Bind("0 - Features", "ShiftHarvest", true,
                "ON/OFF: Shift + use on a ripe crop harvests the crops around it (on a berry or fruit bush: every fruit bush around it), nearest first, as many as your stamina allows (options in 'C - Shift Harvest').");
            _objectHealth = Config.Bind("0 - Features", "ObjectHealth", true,
                "ON/OFF: health of the tree, log, rock or ore deposit under your crosshair, e.g. 'Fir 47/60' (options in 'D - Object Health').");
            _areaRepair = Config.Bind("0 - Features", "AreaRepair", true,
                "ON/OFF: repairing a piece with the hammer also repairs every damaged piece around it (options in 'E - Area Repair').");
            _portalItems = Config.Bind("0 - Features", "PortalItems", true,
                "ON/OFF: ores, metals, dragon eggs and other restricted items go through portals (for you), without the 'cannot teleport' warning and icon.");
            _tpMarkers = Config.Bind("0 - Features", "TeleportMarkers", true,
                "ON/OFF: personal teleport markers with /tp in chat: /tp create <name>, /tp <name>, /tp delete <name>, /tp list, /tp player <name> (options in 'F - Teleports').");
            _findItems = Config.Bind("0 - Features", "FindItems", true,
                "ON/OFF: /find <item> in chat makes every container around you holding that item glow for a few seconds (options in 'G - Find').");
            _creatureHealth = Config.Bind("0 - Features", "CreatureHealth", true,
                "ON/OFF: creature and boss health bars show their health as numbers next to the name, e.g. 'Greyling 12/20'.");
            _shipStatus = Config.Bind("0 - Features", "ShipStatus", true,
                "ON/OFF: while you are on a boat: speed, sail, heading, wind and position above the sailing HUD (options in 'H - Ship Status').");
            _extraSlots = Config.Bind("0 - Features", "ExtraSlots", true,
                "ON/OFF: a panel beside the inventory with equipment, extra utility, quick, ammo, food and misc slots (options in 'I - Extra Slots'). Stays off while shudnal's ExtraSlots is installed; items in the slots are kept either way.");
            _recycle = Config.Bind("0 - Features", "Recycle", true,
                "ON/OFF: a Trash button beside the inventory recycles the item you drop on it (materials back) (options in 'L - Recycle'). Stays off while RecyclePlus is installed.");
            _eternalFires = Config.Bind("0 - Features", "EternalFires", true,
                "ON/OFF: torches, braziers, campfires and hearths you built never run out of fuel once lit (options in 'J - Eternal Fires'). Stays off while TorchesEternal is installed.");
            _growthTimers = Config.Bind("0 - Features", "GrowthTimers", true,
                "ON/OFF: looking at a healthy crop or sapling shows the time until it is grown, a picked berry bush, mushroom or flower the time until it grows back, e.g. 'Ready in 1h 23m', a wild animal being tamed its tameness and the time left, from 0% on, and a fermenter the time until the mead is ready (options in 'M - Growth Timers').");
            _plantPickables = Config.Bind("0 - Features", "PlantPickables", true,
                "ON/OFF: plant raspberry, blueberry and cloudberry bushes, mushrooms (red, yellow, blue), thistle, dandelion, smoke puffs and fiddlehead with the cultivator, paid in what they grow (5 each, fiddlehead 15); planted ones grow back after picking and only planted ones can be removed again (cost back). Stays off while PlantEverything is installed.");
            _skipIntro = Config.Bind("0 - Features", "SkipIntroVideo", true,
                "ON/OFF: the Deep North intro video doesn't play when the game opens (it can still be watched from the main menu's cinematics). Applies the next time the game starts.");
            _saveAndPause = Config.Bind("0 - Features", "SaveAndPause", true,
                "ON/OFF: /saveall saves the world and every character and makes a snapshot of the world and your character; /loadall brings both back together; P (host) pauses the game for everyone, friends connected or not (options in 'O - Save & Pause').");
            _craftSearch = Config.Bind("0 - Features", "CraftSearch", true,
                "ON/OFF: a search field above the recipe list of every crafting station (workbench, forge, cauldron, stone oven, preparation table, mead ketill, galdr table, black forge...): type part of a name to see only those recipes.");
            _showContents = Config.Bind("0 - Features", "ChestContentsOnHover", true,
                "ON/OFF: list what a chest, cart or ship storage holds when you look at it (options in '6 - Chest Contents').");
            _itemInfo = Config.Bind("0 - Features", "ItemTooltipInfo", true,
                "ON/OFF: extra lines in item tooltips: type, tool tier, stack, amount in nearby containers (options in '7 - Item Tooltip').");
            _showAvailable = Config.Bind("0 - Features", "AvailableAmountText", true,
                "ON/OFF: show 'available/required' on crafting and building requirements when containers contribute.");

            // renamed from another section when the options got regrouped
            MigrateOrphan(_stations, "2 - Containers", "UseForStations");
            MigrateOrphan(_showAvailable, "4 - UI", "ShowAvailableAmount");

            _enabled = Config.Bind("1 - General", "Enabled", true, "Master switch for the whole mod (all features).");
            // AcceptableValueRange makes BepInEx clamp values to 1-100, so a file saying 150
            // yields 100. The 100 default is also the value UpgradeOldDefaults moves the old 20 m
            // default to.
            _range = Config.Bind("1 - General", "Range", 100f,
                new ConfigDescription("Maximum distance (meters) from the player to containers used for crafting/building.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // Empty by default. Update tests MainKey against None before anything else, so the
            // shortcut does nothing until the user assigns one.
            _toggleKey = Config.Bind("1 - General", "ToggleKey", KeyboardShortcut.Empty,
                "Optional hotkey to turn pulling from containers on/off in game.");
            _onlyPlayerBuilt = Config.Bind("2 - Containers", "OnlyPlayerBuilt", true,
                "Ignore containers that were not built by a player (dungeon/treasure chests).");
            _includeVehicles = Config.Bind("2 - Containers", "IncludeShipsAndCarts", true, "Also use containers on ships and carts.");
            _respectWards = Config.Bind("2 - Containers", "RespectWards", true,
                "Skip containers inside wards you don't have access to.");
            _skipInUse = Config.Bind("2 - Containers", "SkipContainersInUse", true,
                "Skip containers currently opened by another player (recommended for multiplayer).");
            _takeOwnership = Config.Bind("2 - Containers", "TakeNetworkOwnership", true,
                "Multiplayer: ask the player whose game currently controls a chest to hand it over (the same request the game makes when you open it) before using it. Required to use chests near other players; when off, only chests your game already controls are used.");
            _refreshInterval = Config.Bind("3 - Performance", "RefreshInterval", 0.5f,
                new ConfigDescription("Seconds between rescans of nearby containers while standing still. Item counts update instantly regardless.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            _debug = Config.Bind("5 - Debug", "DebugLogging", false,
                "Verbose logging to BepInEx/LogOutput.log (and a 'Perf:' line every minute).");

            // The range check accepts -1 as well as 0 to 100. The value is copied to HoverMaxItems
            // unchanged.
            _hoverMaxItems = Config.Bind("6 - Chest Contents", "MaxEntries", 8,
                new ConfigDescription("How many items the list shows; the rest is summarised by OverflowFormat. -1 shows everything.",
                    new AcceptableValueRange<int>(-1, 100)));
            _hoverSortBy = Config.Bind("6 - Chest Contents", "SortBy", ContentsSort.Amount,
                "Order of the list: Amount, Name, Weight (total) or Value (total).");
            _hoverAscending = Config.Bind("6 - Chest Contents", "SortAscending", false,
                "Reverse the order (smallest first / Z to A).");
            // The chest-contents and cooking format strings reach Runtime.Settings exactly as
            // written. Unlike the growth and taming formats, ApplyConfig does not trial them
            // through SafeFormat.
            _hoverEntry = Config.Bind("6 - Chest Contents", "EntryFormat",
                ModSettings.DefaultEntryFormat,
                "One line per item. {0} = total amount, {1} = item name. Rich text colours allowed.");
            _hoverOverflow = Config.Bind("6 - Chest Contents", "OverflowFormat", ModSettings.DefaultOverflowFormat,
                "Shown when there are more items than MaxEntries. {0} = how many are not listed. Empty = nothing.");
            _hoverCapacity = Config.Bind("6 - Chest Contents", "CapacityFormat", ModSettings.DefaultCapacityFormat,
                "{0} = slots in use, {1} = total slots. Empty = nothing.");

            _itemType = Config.Bind("7 - Item Tooltip", "ShowItemType", true,
                "Item type (Material, Tool, One Handed Weapon...).");
            _itemTier = Config.Bind("7 - Item Tooltip", "ShowToolTier", true,
                "Tool tier of tools and weapons (what they can mine / chop).");
            _itemStack = Config.Bind("7 - Item Tooltip", "ShowStackSize", true,
                "Stack size and maximum stack (e.g. 34/50).");
            _itemNearby = Config.Bind("7 - Item Tooltip", "ShowNearbyCount", true,
                "How many of this item the nearby containers hold (within Range, respecting the rules file).");
            _itemPrefab = Config.Bind("7 - Item Tooltip", "ShowPrefabName", false,
                "The item's internal (prefab) name, the one to write in the rules file.");

            _cookingBurnTime = Config.Bind("8 - Cooking Timers", "ShowBurnTime", true,
                "When an item is cooked, also show how long until it burns.");
            _cookReadyIn = Config.Bind("8 - Cooking Timers", "ReadyInFormat", ModSettings.DefaultCookingReadyIn,
                "Item still cooking. {0} = item it becomes, {1} = time left (m:ss).");
            _cookDone = Config.Bind("8 - Cooking Timers", "DoneFormat", ModSettings.DefaultCookingDone,
                "Item cooked (used when ShowBurnTime is off or the station never burns food). {0} = item.");
            _cookBurns = Config.Bind("8 - Cooking Timers", "BurnsFormat",
                ModSettings.DefaultCookingBurns,
                "Item cooked and waiting. {0} = item, {1} = time until it burns (m:ss).");
            _cookBurnt = Config.Bind("8 - Cooking Timers", "BurntFormat", ModSettings.DefaultCookingBurnt,
                "Item burnt. {0} = what it turned into.");
            _cookPaused = Config.Bind("8 - Cooking Timers", "PausedText", ModSettings.DefaultCookingPaused,
                "Added to a line whose timer has stopped (fire out, no fuel). Empty = nothing.");

            // Home by default. Update flips ClockHud.ToggledOff on each press, but only while a
            // local player exists.
            _clockKey = Config.Bind("A - World Clock", "ToggleKey", new KeyboardShortcut(KeyCode.Home),
                "Key that shows / hides the clock while playing.");
            _clockFormat = Config.Bind("A - World Clock", "TimeFormat", "HH:mm",
                "HH:mm = 24 h (14:05), hh:mm tt = 12 h (02:05 PM), or 'fuzzy' for the period name (Late morning...).");
            // UpgradeOldDefaults replaces this value only when it still equals
            // ModSettings.OldClockTemplate, so custom templates survive the upgrade.
            _clockTemplate = Config.Bind("A - World Clock", "Text", ModSettings.DefaultClockTemplate,
                "What is shown. {0} = time, {1} = period name, {2} = day number, {3} = a smaller font size (3/4 of FontSize, for <size={3}>). \\n = new line. Rich text (<b>, <color=#FFD700>...) allowed.");
            _clockPosition = Config.Bind("A - World Clock", "Position", "50%,2%",
                "Top-centre of the text: x,y in pixels or x%,y% of the screen.");
            // Clamped to 8-96. UpgradeOldDefaults moves an old value of 22 to 24 in the same step
            // as the template.
            _clockFontSize = Config.Bind("A - World Clock", "FontSize", 24,
                new ConfigDescription("Text size.", new AcceptableValueRange<int>(8, 96)));
            _clockColor = Config.Bind("A - World Clock", "Color", "FFFFFFFF", "Text colour, RRGGBBAA.");
            _clockShadow = Config.Bind("A - World Clock", "Shadow", true,
                "Dark shadow behind the text, readable on snow and sky.");
            // The default joins the built-in names with commas. ApplyConfig splits on commas again
            // without trimming, so a space after a comma becomes part of the following name.
            _clockPeriods = Config.Bind("A - World Clock", "PeriodNames", string.Join(",", WorldClock.DefaultFuzzyNames),
                "Names for the periods of the day ({1} and TimeFormat = fuzzy), comma-separated, spread evenly from midnight.");

            _gridSections = Config.Bind("B - Farm Grid", "GridLines", 2,
                new ConfigDescription("How many grid cells to draw around the crop you are placing (0 = snap without drawing).",
                    new AcceptableValueRange<int>(0, 10)));
            _gridExtra = Config.Bind("B - Farm Grid", "ExtraSpacing", 0.01f,
                new ConfigDescription("Metres added between crops, on top of the space they need to grow.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _gridColor = Config.Bind("B - Farm Grid", "LineColor", "FFFFFF40",
                "Grid line colour, RRGGBBAA (the last two digits are the transparency).");

            _harvestRadius = Config.Bind("C - Shift Harvest", "Radius", 15f,
                new ConfigDescription("Metres around the crop you press on.", new AcceptableValueRange<float>(1f, 50f)));
            _harvestStamina = Config.Bind("C - Shift Harvest", "StaminaPerCrop", 4f,
                new ConfigDescription("Stamina used per crop; the harvest stops when you run out. 0 = free.",
                    new AcceptableValueRange<float>(0f, 50f)));
            _harvestMax = Config.Bind("C - Shift Harvest", "MaxCrops", 100,
                new ConfigDescription("Most crops one press can harvest.", new AcceptableValueRange<int>(1, 500)));
            _harvestBushes = Config.Bind("C - Shift Harvest", "BerryBushes", true,
                "Shift + use on a berry or fruit bush (raspberries, blueberries, cloudberries...) picks every fruit bush around it, of any kind (mushrooms and other plants are left alone).");

            _healthTrees = Config.Bind("D - Object Health", "Trees", true, "Trees, logs and stumps.");
            _healthRocks = Config.Bind("D - Object Health", "RocksAndDeposits", true,
                "Big rocks and ore deposits (copper, tin, silver...): the total of every piece still standing.");
            _healthOther = Config.Bind("D - Object Health", "OtherObjects", true,
                "Other things you break with tools: small rocks, bushes, stones...");
            _healthColours = Config.Bind("D - Object Health", "Colours", true,
                "Current health in green, amber or red by how much is left.");
            _healthPieces = Config.Bind("D - Object Health", "DamagedPieces", true,
                "Walls, floors, doors and other building pieces once they are damaged (intact ones show nothing).");

            // The range tops out at 30, the same value as the default, so the radius can be
            // lowered but not raised.
            _repairRadius = Config.Bind("E - Area Repair", "Radius", 30f,
                new ConfigDescription("Metres around the piece you repair; every damaged piece within it that its station allows is fixed in one press.",
                    new AcceptableValueRange<float>(1f, 30f)));
            _repairPerPiece = Config.Bind("E - Area Repair", "ChargePerPiece", false,
                "Hammer durability per area repair: false = one repair's worth per press, true = one per piece. Stamina is always charged per piece and the repair stops when you run out.");

            // 0 is allowed, and the value is clamped to 0-600 seconds.
            _tpCooldown = Config.Bind("F - Teleports", "CooldownSeconds", 3f,
                new ConfigDescription("Seconds between two /tp teleports.", new AcceptableValueRange<float>(0f, 600f)));
            _tpMax = Config.Bind("F - Teleports", "MaxMarkersPerWorld", 50,
                new ConfigDescription("Most markers per character in one world.", new AcceptableValueRange<int>(1, 500)));
            _tpPlayers = Config.Bind("F - Teleports", "ToPlayers", true,
                "/tp player <name> teleports next to another player: anyone nearby or sharing their position on the map, and anyone else with IxraRio who accepts it (OthersCanTeleportToMe).");
            _tpToMe = Config.Bind("F - Teleports", "OthersCanTeleportToMe", true,
                "Other players with IxraRio can /tp player to you even when you don't share your position on the map. Off: only while you share it or stand near them.");
            _tpMultiplayer = Config.Bind("F - Teleports", "AllowInMultiplayer", true,
                "Allow /tp while other players are connected.");
            _tpPortalRules = Config.Bind("F - Teleports", "FollowPortalRules", true,
                "When PortalItems is off, /tp refuses like a portal while you carry ores and other restricted items.");

            _findRange = Config.Bind("G - Find", "Range", 100f,
                new ConfigDescription("Metres around you that /find searches.", new AcceptableValueRange<float>(5f, 300f)));
            _findSeconds = Config.Bind("G - Find", "GlowSeconds", 5f,
                new ConfigDescription("How long the containers glow.", new AcceptableValueRange<float>(1f, 30f)));
            // UpgradeOldDefaults swaps ModSettings.OldFindGlowColor for this default once, when it
            // finds the old colour still in the file.
            _findColor = Config.Bind("G - Find", "GlowColor", ModSettings.DefaultFindGlowColor,
                "Glow colour, RRGGBBAA (bright red by default, apart from SargamAutoStore's green and blue).");

            _shipPosition = Config.Bind("H - Ship Status", "Position", "50%,74%",
                "Top-centre of the readout: x,y in pixels or x%,y% of the screen.");
            _shipFont = Config.Bind("H - Ship Status", "FontSize", 18,
                new ConfigDescription("Text size.", new AcceptableValueRange<int>(8, 64)));
            _shipWind = Config.Bind("H - Ship Status", "ShowWind", true,
                "Wind efficiency for the sail (the game's own formula) on the second line.");
            _shipPos = Config.Bind("H - Ship Status", "ShowPosition", true, "Your X / Z coordinates on the second line.");

            // Both counts are limited to 0-3. ApplyConfig packs them, together with the ammo, food
            // and misc toggles, into one SlotLayout.Options value.
            _slotsQuick = Config.Bind("I - Extra Slots", "QuickSlots", 3,
                new ConfigDescription("Quick slots for potions and meads.", new AcceptableValueRange<int>(0, 3)));
            _slotsUtility = Config.Bind("I - Extra Slots", "ExtraUtilitySlots", 3,
                new ConfigDescription("Extra utility slots beside the equipment (belts, wishbone, charms...); their effects work like the one you wear.",
                    new AcceptableValueRange<int>(0, 3)));
            _slotsAmmo = Config.Bind("I - Extra Slots", "AmmoSlots", true, "3 slots for arrows and bolts.");
            _slotsFood = Config.Bind("I - Extra Slots", "FoodSlots", true, "3 slots for food.");
            _slotsMisc = Config.Bind("I - Extra Slots", "MiscSlots", true, "2 slots for keys.");
            _slotsHotbars = Config.Bind("I - Extra Slots", "Hotbars", true,
                "A potion bar right of the Forsaken power with your quick slots, empty ones included (Alt + Z / X / C).");
            _graveTakeAll = Config.Bind("I - Extra Slots", "GraveTakeAll", true,
                "Your own grave comes back in one go whenever it fits: potions, ammo, food and spare utility items go back to their slots and take no inventory cell; worn gear comes back into the inventory, not put on. The Take all window only opens when it really doesn't fit (then nothing is put on). Off: the game's own check.");
            // Quick keys default to Alt+Z, Alt+X and Alt+C, with LeftAlt as the modifier, and are
            // stored at indices 0-2 of _slotKeys.
            KeyCode[] first = { KeyCode.Z, KeyCode.X, KeyCode.C };
            for (int i = 0; i < 3; i++)
            {
                _slotKeys[i] = Config.Bind("I - Extra Slots", "Quick" + (i + 1) + "Key",
                    new KeyboardShortcut(first[i], KeyCode.LeftAlt),
                    "Drinks the potion in quick slot " + (i + 1) + ".");
            }
            // Ammo keys start at index 8. KeyCode.Alpha1 + i walks Unity's consecutive digit keys,
            // so the defaults are Alt+1, Alt+2 and Alt+3.
            for (int i = 0; i < 3; i++)
            {
                _slotKeys[8 + i] = Config.Bind("I - Extra Slots", "Ammo" + (i + 1) + "Key",
                    new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt),
                    "Equips the ammo in ammo slot " + (i + 1) + ".");
            }
            // Food keys sit at indices 11-13, right after the ammo keys, with defaults Alt+Q,
            // Alt+E and Alt+R.
            KeyCode[] foodDefaults = { KeyCode.Q, KeyCode.E, KeyCode.R };
            for (int i = 0; i < 3; i++)
            {
                _slotKeys[11 + i] = Config.Bind("I - Extra Slots", "Food" + (i + 1) + "Key",
                    new KeyboardShortcut(foodDefaults[i], KeyCode.LeftAlt),
                    "Eats the food in food slot " + (i + 1) + ".");
            }

            // Copied by ApplyConfig to the static SaveAndPause.PauseKey rather than into
            // ModSettings.
            _pauseKey = Config.Bind("O - Save & Pause", "PauseKey", new KeyboardShortcut(KeyCode.P),
                "Pauses the game for everyone (also /pause): alone at once, with others by vote (everyone types 1 = pause or 2 = keep playing in chat; more than half must say 1). Paused: asks to resume. Players with IxraRio pause too; others are told.");
            _pauseVoteSeconds = Config.Bind("O - Save & Pause", "VoteSeconds", 30f,
                new ConfigDescription("How long a pause vote stays open. It ends early once everyone voted or the outcome is sure.",
                    new AcceptableValueRange<float>(5f, 120f)));
            _pauseResumeSeconds = Config.Bind("O - Save & Pause", "ResumeSeconds", 3f,
                new ConfigDescription("Countdown shown to everyone before /resume ends the pause.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _snapshotsToKeep = Config.Bind("O - Save & Pause", "SnapshotsToKeep", 10,
                new ConfigDescription("Snapshots /saveall keeps per world and character; older ones are deleted (they are the game's own backups, also listed in Manage saves).",
                    new AcceptableValueRange<int>(1, 50)));

            // 0 is the current default. UpgradeOldDefaults moves a file still holding the old 30
            // to it.
            _plantRegrow = Config.Bind("N - Plant Pickables", "RegrowMinutes", 0f,
                new ConfigDescription("0 (default) = the game's own time: a bush, mushroom or flower you planted grows back like a wild one (4-5 hours). 1 or more = that many minutes instead.",
                    new AcceptableValueRange<float>(0f, 600f)));

            // ApplyConfig runs this format and the next two through SafeFormat with sample values.
            // A broken one falls back to its ModSettings default instead of reaching the display.
            _growReady = Config.Bind("M - Growth Timers", "ReadyInFormat",
                ModSettings.DefaultGrowthReady,
                "Line under a healthy crop or sapling, and under a fermenter at work. {0} = time left (1h 23m, or 12m 05s counting down to 0m 00s). Rich text colours allowed.");
            _growBack = Config.Bind("M - Growth Timers", "GrowsBackFormat",
                ModSettings.DefaultGrowthBack,
                "Line under a picked berry bush, mushroom or flower. {0} = time left. Rich text colours allowed.");
            _taming = Config.Bind("M - Growth Timers", "TamingFormat",
                ModSettings.DefaultTaming,
                "Line under a wild animal being tamed (boar, wolf, lox...), shown from 0% on. {0} = tameness in percent, {1} = time left while it is fed and calm. Rich text colours allowed.");

            _recyclePercent = Config.Bind("L - Recycle", "ReturnPercent", 100f,
                new ConfigDescription("How much of an item's materials come back, every upgrade level included (0-100).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _recycleNoRecipe = Config.Bind("L - Recycle", "ItemsWithoutRecipe", IxraRio.Core.ModSettings.NoRecipe.Ask,
                "Items that give nothing back (no recipe, or fewer than one craft, e.g. 15 arrows): Ask = delete after a confirmation, Delete = delete at once, Never = keep them.");
            _recycleFull = Config.Bind("L - Recycle", "WhenInventoryFull", WhenFull.NearestChest,
                "Materials that don't fit in your inventory: into the nearest chest with room (else at your feet), or dropped at your feet.");
            // A plain KeyCode rather than a KeyboardShortcut, so it takes no modifiers.
            // ApplyConfig writes it straight to the static Recycle.Key.
            _recycleKey = Config.Bind("L - Recycle", "Hotkey", KeyCode.Delete,
                "Recycles the item you are dragging (None = only the Trash button).");
            _recycleButton = Config.Bind("L - Recycle", "ShowTrashButton", true, "The Trash button beside the inventory.");
            _recycleLabel = Config.Bind("L - Recycle", "TrashLabel", "Trash", "The button's label.");
            _recycleColor = Config.Bind("L - Recycle", "TrashLabelColor", "FFD800FF", "The label colour, RRGGBBAA.");

            _barsOnlyFocused = Config.Bind("K - Creature Health", "OnlyWhileFocused", true,
                "A creature's health bar shows only while your crosshair is on it and hides as soon as you look away (bosses, players and your mount keep theirs). Off = the game's own delay.");
            _barFade = Config.Bind("K - Creature Health", "FadeOutSeconds", 0.5f,
                new ConfigDescription("How long a health bar takes to fade out after you look away (0 = at once).",
                    new AcceptableValueRange<float>(0f, 3f)));

            _eternalTorches = Config.Bind("J - Eternal Fires", "Torches", true,
                "Standing torches, wall sconces and braziers never run out.");
            _eternalCampfires = Config.Bind("J - Eternal Fires", "CampfiresAndHearths", true,
                "Campfires, hearths, bonfires, the hot tub and every other fire you build never run out.");

            // UpgradeOldDefaults comes after every Bind because it reads and writes entries from
            // several sections. ApplyConfig then pushes all values once. SettingChanged is
            // subscribed only afterwards, so the upgrade's own value changes do not each trigger
            // another ApplyConfig.
            UpgradeOldDefaults();
            ApplyConfig();
            // A change to any single entry, from a configuration manager or from code, re-copies
            // every value, because the handler ignores which setting changed.
            Config.SettingChanged += (_, _) => ApplyConfig();
        }

        // Carries the value of a row that moved to another section over to its new entry,
        // then drops the old row from the file.
        private void MigrateOrphan(ConfigEntry<bool> entry, string oldSection, string oldKey)
        {
            // OrphanedEntries holds rows read from the file that no Bind has claimed. It is
            // reached by reflection with both public and non-public flags. If the property is
            // missing or is not a Dictionary<ConfigDefinition, string>, the method returns without
            // doing anything.
            try
            {
                var orphansProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (orphansProperty?.GetValue(Config) is not System.Collections.Generic.Dictionary<ConfigDefinition, string> orphans)
                {
                    return;
                }
                // ConfigDefinition is compared by section and key, so the old names must be passed
                // exactly as they appear in the file.
                var definition = new ConfigDefinition(oldSection, oldKey);
                if (!orphans.TryGetValue(definition, out string text))
                {
                    return;
                }
                // bool.TryParse accepts true or false in any letter case. Any other text leaves
                // the new entry at its current value, but the old row is still removed below.
                if (bool.TryParse(text, out bool value))
                {
                    entry.Value = value;
                }
                // Save rewrites the file from what remains, so the old row disappears from disk
                // and the next start finds nothing to migrate. Any exception here is logged only
                // at debug level, and the new entry keeps whatever value it had.
                orphans.Remove(definition);
                Config.Save();
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Config migration of " + oldSection + "/" + oldKey + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every entry into the single shared Runtime.Settings object in place, and a few
        /// values into statics: Recycle.Key, SlotBars.Keys, SaveAndPause.PauseKey and Perf.Enabled.
        /// It is called from BindConfig, from every SettingChanged and after each file reload, so
        /// it only assigns values and binds nothing.
        /// </summary>
        private void ApplyConfig()
        {
            ModSettings settings = Runtime.Settings;
            settings.Enabled = _enabled.Value;
            settings.CraftFromContainers = _craft.Value;
            settings.Range = _range.Value;
            settings.OnlyPlayerBuilt = _onlyPlayerBuilt.Value;
            settings.IncludeVehicles = _includeVehicles.Value;
            settings.RespectWards = _respectWards.Value;
            settings.SkipContainersInUse = _skipInUse.Value;
            settings.TakeOwnership = _takeOwnership.Value;
            settings.UseForStations = _stations.Value;
            settings.FillStationsWithShift = _fillWithShift.Value;
            settings.SharedContainers = _shared.Value;
            settings.ShowCookingTimers = _cookingTimers.Value;
            settings.CookingShowBurnTime = _cookingBurnTime.Value;
            settings.CookingReadyInFormat = _cookReadyIn.Value;
            settings.CookingDoneFormat = _cookDone.Value;
            settings.CookingBurnsFormat = _cookBurns.Value;
            settings.CookingBurntFormat = _cookBurnt.Value;
            settings.CookingPausedText = _cookPaused.Value;
            settings.ShowWorldClock = _worldClock.Value;
            settings.ClockTimeFormat = _clockFormat.Value;
            settings.ClockTemplate = _clockTemplate.Value;
            settings.ClockPosition = _clockPosition.Value;
            settings.ClockFontSize = _clockFontSize.Value;
            settings.ClockColor = _clockColor.Value;
            settings.ClockShadow = _clockShadow.Value;
            // A blank or whitespace value gives null. Otherwise it is a plain comma split:
            // 'Night,Dawn,Day' gives three names, 'Night, Dawn' keeps the leading space in '
            // Dawn', and 'a,,b' gives an empty middle name.
            settings.ClockPeriodNames = string.IsNullOrWhiteSpace(_clockPeriods.Value)
                ? null : _clockPeriods.Value.Split(',');
            settings.FarmGrid = _farmGrid.Value;
            settings.FarmGridSections = _gridSections.Value;
            settings.FarmGridExtraSpacing = _gridExtra.Value;
            settings.FarmGridColor = _gridColor.Value;
            settings.ShiftHarvest = _shiftHarvest.Value;
            settings.ShowObjectHealth = _objectHealth.Value;
            settings.ObjectHealthTrees = _healthTrees.Value;
            settings.ObjectHealthRocks = _healthRocks.Value;
            settings.ObjectHealthOther = _healthOther.Value;
            settings.ObjectHealthColours = _healthColours.Value;
            settings.ObjectHealthPieces = _healthPieces.Value;
            settings.CreatureHealth = _creatureHealth.Value;
            settings.ShowShipStatus = _shipStatus.Value;
            settings.ExtraSlots = _extraSlots.Value;
            settings.EternalFires = _eternalFires.Value;
            settings.PlantPickables = _plantPickables.Value;
            settings.PlantRegrowMinutes = _plantRegrow.Value;
            settings.GrowthTimers = _growthTimers.Value;
            // SafeFormat tries each template with sample arguments: one value for the two growth
            // formats, two (50 and '1h 00m') for taming. A taming template using {2} throws during
            // that trial, so the default is used instead.
            settings.GrowthReadyFormat = SafeFormat(_growReady.Value, ModSettings.DefaultGrowthReady, "1h 00m");
            settings.GrowthBackFormat = SafeFormat(_growBack.Value, ModSettings.DefaultGrowthBack, "1h 00m");
            settings.TamingFormat = SafeFormat(_taming.Value,
                ModSettings.DefaultTaming, 50, "1h 00m");
            settings.SkipIntroVideo = _skipIntro.Value;
            settings.SaveAndPause = _saveAndPause.Value;
            settings.CraftSearch = _craftSearch.Value;
            settings.SnapshotsToKeep = _snapshotsToKeep.Value;
            settings.PauseVoteSeconds = _pauseVoteSeconds.Value;
            settings.PauseResumeSeconds = _pauseResumeSeconds.Value;
            settings.CreatureBarsOnlyFocused = _barsOnlyFocused.Value;
            settings.Recycle = _recycle.Value;
            settings.RecycleButton = _recycleButton.Value;
            settings.RecyclePercent = _recyclePercent.Value;
            settings.RecycleWithoutRecipe = _recycleNoRecipe.Value;
            // The two-member choice is reduced to a bool here; nothing else reads _recycleFull.
            settings.RecycleOverflowToChest = _recycleFull.Value == WhenFull.NearestChest;
            settings.RecycleLabel = _recycleLabel.Value;
            // Falls back to the default colour text only when the entry holds null. An empty
            // string is passed through.
            settings.RecycleLabelColor = _recycleColor.Value ?? "FFD800FF";
            Recycle.Key = _recycleKey.Value;
            // Sync runs on every settings change, including the first apply during Awake. It is
            // wrapped so a failure is logged at debug level and the settings below are still
            // copied.
            try
            {
                PlantPickablesHook.Sync();
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Plant pickables: " + ex.Message);
            }
            settings.CreatureBarFadeSeconds = _barFade.Value;
            settings.EternalTorches = _eternalTorches.Value;
            settings.EternalCampfires = _eternalCampfires.Value;
            // A new Options value is built on every apply. The arguments go in this order: quick
            // count, utility count, ammo, food, misc.
            settings.Slots = new SlotLayout.Options(_slotsQuick.Value, _slotsUtility.Value,
                _slotsAmmo.Value, _slotsFood.Value, _slotsMisc.Value);
            settings.SlotHotbars = _slotsHotbars.Value;
            settings.GraveTakeAll = _graveTakeAll.Value;
            // Copies every position of _slotKeys, all 40 of them. Unbound positions become Empty,
            // so an index never keeps a key from an earlier apply.
            for (int i = 0; i < _slotKeys.Length; i++)
            {
                SlotBars.Keys[i] = _slotKeys[i]?.Value ?? KeyboardShortcut.Empty;
            }
            // The first apply runs from BindConfig, before Awake adds the SlotBars component, so
            // GetComponent has no component to return on that call.
            SlotBars.KeysChanged(GetComponent<SlotBars>());
            SaveAndPause.PauseKey = _pauseKey.Value;
            settings.ShipPosition = _shipPosition.Value;
            settings.ShipFontSize = _shipFont.Value;
            settings.ShipShowWind = _shipWind.Value;
            settings.ShipShowPosition = _shipPos.Value;
            settings.AreaRepair = _areaRepair.Value;
            settings.AreaRepairRadius = _repairRadius.Value;
            settings.AreaRepairChargePerPiece = _repairPerPiece.Value;
            settings.PortalItems = _portalItems.Value;
            settings.TeleportMarkers = _tpMarkers.Value;
            settings.TeleportCooldown = _tpCooldown.Value;
            settings.MaxMarkersPerWorld = _tpMax.Value;
            settings.TeleportToPlayers = _tpPlayers.Value;
            settings.OthersCanTeleportToMe = _tpToMe.Value;
            settings.TeleportInMultiplayer = _tpMultiplayer.Value;
            settings.MarkersFollowPortalRules = _tpPortalRules.Value;
            settings.HarvestRadius = _harvestRadius.Value;
            settings.HarvestStaminaPerCrop = _harvestStamina.Value;
            settings.HarvestMaxCrops = _harvestMax.Value;
            settings.HarvestBushes = _harvestBushes.Value;
            settings.FindItems = _findItems.Value;
            settings.FindRange = _findRange.Value;
            settings.FindGlowSeconds = _findSeconds.Value;
            settings.FindGlowColor = _findColor.Value;
            settings.RefreshInterval = _refreshInterval.Value;
            settings.ShowAvailableInUi = _showAvailable.Value;
            settings.ShowContentsOnHover = _showContents.Value;
            settings.HoverMaxItems = _hoverMaxItems.Value;
            settings.HoverSortBy = _hoverSortBy.Value;
            settings.HoverSortAscending = _hoverAscending.Value;
            settings.HoverEntryFormat = _hoverEntry.Value;
            settings.HoverOverflowFormat = _hoverOverflow.Value;
            settings.HoverCapacityFormat = _hoverCapacity.Value;
            settings.ShowItemInfo = _itemInfo.Value;
            settings.ShowItemType = _itemType.Value;
            settings.ShowToolTier = _itemTier.Value;
            settings.ShowStackSize = _itemStack.Value;
            settings.ShowNearbyCount = _itemNearby.Value;
            settings.ShowPrefabName = _itemPrefab.Value;
            settings.DebugLogging = _debug.Value;
            // Performance measurement is switched on and off together with debug logging.
            Perf.Enabled = settings.DebugLogging;
            // Incremented once per apply, after every field above is written. Index.Invalidate
            // follows it, so invalidation never happens while settings are only partly copied.
            settings.Revision++;
            Runtime.Index.Invalidate();
        }

        // Other mods that offer the same features; running both doubles them up.
        private void SetUpCompatibility()
        {
            // Some checks are repeated every few seconds: someone may switch the other mod
            // off to use ours, and the option should follow along.
            Runtime.OtherModShowsChestContents = () =>
                OtherPluginOptionIsOn("Azumatt.AzuHoverStats", "4 - Show Chest Contents", "Show Chest Contents");
            // Three probe styles are used. The chest-contents, tooltip and teleport probes check
            // on every call. The Throttled probes cache their answer for five seconds and log
            // once. The plant and slot probes check once, on first call, and keep that answer.
            Runtime.OtherModShowsItemTypeAndTier = () =>
                OtherPluginOptionIsOn("Azumatt.AzuHoverStats", "1 - General", "Show Tooltip Information");
            // True when the first clock plugin has both its Enabled and ShowClock options on, or
            // when the second clock plugin has its Show Clock option on; either case alone is
            // enough.
            Runtime.OtherModShowsClock = Throttled(() =>
                (OtherPluginOptionIsOn("aedenthorn.ClockMod", "General", "Enabled") &&
                 OtherPluginOptionIsOn("aedenthorn.ClockMod", "General", "ShowClock")) ||
                OtherPluginOptionIsOn("Azumatt.AzuClock", "1 - General", "Show Clock"), "world clock", "another clock mod shows the time");
            // UnrestrictedMineralPortals handles the /tp command itself.
            Runtime.OtherModOwnsTeleportCommand = () => IsPluginLoaded("com.andersondavid.valheim.unrestrictedmineralportals");
            // RecyclePlus has its own Trash button, so IxraRio steps back while it is installed.
            Runtime.OtherModRecycles = Throttled(() =>
                IsPluginLoaded("TastyChickenLegs.RecyclePlus"), "recycling", "RecyclePlus has its own Trash button");
            // Nullable flag captured by the closure, where null means not yet checked. The first
            // call does the lookup and logs once if the plugin is present. Later calls return the
            // cached answer, so installing or removing that plugin is only noticed after a
            // restart.
            bool? plantMod = null;
            Runtime.OtherModPlantsPickables = () =>
            {
                if (plantMod == null)
                {
                    plantMod = IsPluginLoaded("advize.PlantEverything");
                    if (plantMod == true)
                    {
                        Logger.LogInfo("IxraRio plant pickables stay off: PlantEverything is installed and adds the same cultivator recipes.");
                    }
                }
                return plantMod == true;
            };
            // Checks presence only, so the answer can change only if BepInEx's plugin list or
            // instance changes, and the five-second cache keeps that lookup cheap.
            Runtime.OtherModKeepsFiresLit = Throttled(() =>
                IsPluginLoaded("Xenofell.TorchesEternal"), "eternal fires", "TorchesEternal keeps fires lit");
            // Same check-once pattern as the plant probe, with its own captured flag.
            bool? slotsMod = null;
            Runtime.OtherModOwnsSlots = () =>
            {
                if (slotsMod == null)
                {
                    slotsMod = IsPluginLoaded("shudnal.ExtraSlots");
                    if (slotsMod == true)
                    {
                        Logger.LogInfo("IxraRio extra slots stay off: shudnal's ExtraSlots is installed (remove it to use ours; the items stay where they are).");
                    }
                }
                return slotsMod == true;
            };
            // Reads an option of the other plugin rather than its mere presence, so switching that
            // option off is picked up within five seconds.
            Runtime.OtherModRepairsArea = Throttled(() =>
                OtherPluginOptionIsOn("Azumatt.AzuAreaRepair", "1 - General", "Area Repair"), "area repair", "AzuAreaRepair repairs areas");
            // True when either of the two grid plugins is loaded.
            Runtime.OtherModGridsCrops = Throttled(() =>
                IsPluginLoaded("com.orianaventure.mod.VentureFarmGrid") ||
                IsPluginLoaded("Moopfam.FarmGridRemake"), "farm grid", "another farm grid mod is installed");
        }

        // A format string from the config must be tolerated: one stray brace would throw a
        // FormatException every frame for as long as the bad line sits in the file.
        private static string SafeFormat(string value, string fallback, params object[] sample)
        {
            // Null, empty or whitespace returns the fallback without a trial.
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }
            try
            {
                // A single trial format with the sample arguments; the result is discarded. Only
                // FormatException is caught. A template without any placeholders passes, since
                // Format ignores unused arguments.
                string.Format(value, sample);
                return value;
            }
            catch (FormatException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// A plugin counts only when BepInEx both lists it and has created its instance. A listed
        /// entry whose Instance is null counts as absent.
        /// </summary>
        private static bool IsPluginLoaded(string guid) =>
            Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null;

        // Re-checked at most every 5 s (e.g. switching another mod's option back on later), and
        // logged once.
        private Func<bool> Throttled(Func<bool> check, string feature, string reason)
        {
            // Each call to Throttled creates its own value, log flag and next-check time, so every
            // probe caches independently. next starts at float.MinValue, so the first call always
            // runs the check. Example: a check at Time.time 12.3 sets next to 17.3, and calls
            // until then return the cached value.
            bool value = false;
            bool logged = false;
            float next = float.MinValue;
            return () =>
            {
                if (Time.time >= next)
                {
                    next = Time.time + 5f;
                    // A throwing check counts as false until the next check, so a failing probe
                    // never holds this plugin's feature off.
                    try { value = check(); }
                    catch (Exception) { value = false; }
                    // Logged at most once per probe: the first time the check comes back true. The
                    // message is not repeated if the value later goes false and true again.
                    if (value && !logged)
                    {
                        logged = true;
                        Logger.LogInfo("IxraRio " + feature + " stays off: " + reason + " (turn one of them off to use the other).");
                    }
                }
                return value;
            };
        }

        /// <summary>
        /// Looks up the other plugin by id, then scans its bound config keys for an exact,
        /// case-sensitive match on both section and key.
        /// </summary>
        private static bool OtherPluginOptionIsOn(string guid, string section, string key)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
                {
                    return false;
                }
                foreach (ConfigDefinition definition in info.Instance.Config.Keys)
                {
                    if (definition.Section == section && definition.Key == key)
                    {
                        // Counts as on when the boxed value prints as 'On' in any case, which
                        // covers an enum or string option, or when it is the boolean true. The
                        // first matching key decides, whatever its value.
                        return string.Equals(info.Instance.Config[definition].BoxedValue?.ToString(), "On", StringComparison.OrdinalIgnoreCase)
                            || Equals(info.Instance.Config[definition].BoxedValue, true);
                    }
                }
            }
            catch (Exception)
            {
                // the other mod's config changed shape: behave as if it is off
            }
            // Reached when the plugin is missing, the key is absent, or reading its config threw.
            return false;
        }

        private void LoadRules()
        {
            // Makes sure the rules file exists, parses it with PullRules.FromYaml and hands the
            // result to Runtime.SetRules. Update calls this again whenever the watcher flags a
            // change.
            try
            {
                if (!File.Exists(RulesPath))
                {
                    // Older installs kept the rules under their old names; bring them along.
                    string oldPath = null;
                    foreach (string name in LegacyRulesFileNames)
                    {
                        string path = Path.Combine(Paths.ConfigPath, name);
                        if (File.Exists(path))
                        {
                            // File.Copy leaves the legacy file in place, so both files exist
                            // afterwards. Because the current file now exists, this import branch
                            // never runs again.
                            File.Copy(path, RulesPath);
                            oldPath = name;
                            break;
                        }
                    }
                    if (oldPath != null)
                    {
                        Logger.LogInfo("Imported your existing rules from " + oldPath + ".");
                    }
                    else
                    {
                        // Reached only when no legacy file exists. The commented template is
                        // written, then parsed below like any other file.
                        File.WriteAllText(RulesPath, DefaultRules);
                    }
                }
                // Reading and parsing both happen before SetRules, so a file that throws at either
                // stage leaves the running rules unchanged.
                PullRules parsed = PullRules.FromYaml(File.ReadAllText(RulesPath));
                // Warnings do not stop loading. They are logged, and the parsed rules still
                // replace the previous ones.
                foreach (string warning in parsed.Warnings)
                {
                    Logger.LogWarning(RulesFileName + ": " + warning);
                }
                Runtime.SetRules(parsed);
                Logger.LogInfo($"Rules loaded: {parsed.ContainerRuleCount} container rule(s), {parsed.GroupCount} custom group(s).");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not read {RulesFileName}, keeping previous rules: {ex.Message}");
            }
        }

        private void WatchRules()
        {
            try
            {
                // FileSystemWatcher raises its events on a background thread, so the handlers only
                // set _rulesDirty and Update does the reload on the main thread. The watcher is
                // limited to the exact rules file name in the config folder.
                _watcher = new FileSystemWatcher(Paths.ConfigPath, RulesFileName)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                FileSystemEventHandler flag = (_, _) => _rulesDirty = true;
                _watcher.Changed += flag;
                _watcher.Created += flag;
                // Renamed uses RenamedEventHandler, a different delegate type, so it needs its own
                // lambda instead of flag. A save done by writing a temporary file and renaming it
                // over the original raises this event.
                _watcher.Renamed += (_, _) => _rulesDirty = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Without a watcher the rules are still loaded once at start; only live reload is
                // lost.
                Logger.LogWarning("Live reload of " + RulesFileName + " unavailable: " + ex.Message);
            }
        }

        private void WatchConfig()
        {
            try
            {
                // Watches BepInEx's own settings file in its directory, wired the same way as
                // WatchRules but setting _configDirty.
                string directory = Path.GetDirectoryName(Config.ConfigFilePath);
                _configWatcher = new FileSystemWatcher(directory, Path.GetFileName(Config.ConfigFilePath))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                FileSystemEventHandler flag = (_, _) => _configDirty = true;
                _configWatcher.Changed += flag;
                _configWatcher.Created += flag;
                _configWatcher.Renamed += (_, _) => _configDirty = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Live reload of " + Path.GetFileName(Config.ConfigFilePath) + " unavailable: " + ex.Message);
            }
        }

        // Saving the file mid-write makes BepInEx's reader throw, so the reload waits until the
        // file has stopped changing.
        private void ReloadConfigIfChanged()
        {
            // Each time the flag is seen, the deadline moves to half a second after the current
            // frame. Example: changes seen at 10.0 s and 10.3 s push the reload to 10.8 s, while a
            // single change at 10.0 s reloads on the first frame at or after 10.5 s.
            if (_configDirty)
            {
                _configDirty = false;
                _configReloadAt = Time.time + 0.5f;
            }
            // A negative value means nothing is pending. A future deadline means events are still
            // settling.
            if (_configReloadAt < 0f || Time.time < _configReloadAt)
            {
                return;
            }
            // Cleared before the attempt, so a reload that fails is not retried until the file
            // changes again.
            _configReloadAt = -1f;
            try
            {
                // Range is captured only to decide whether to log. The message appears when the
                // reload changed Range by more than 0.001 m.
                float rangeBefore = Runtime.Settings.Range;
                Config.Reload();
                // Called explicitly after Reload, so Runtime.Settings matches the file whether or
                // not Reload raised SettingChanged for each entry.
                ApplyConfig();
                if (Math.Abs(rangeBefore - Runtime.Settings.Range) > 0.001f)
                {
                    Logger.LogInfo($"Settings reloaded: Range = {Runtime.Settings.Range} m.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not reload " + Path.GetFileName(Config.ConfigFilePath) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the Unity main thread every frame. It consumes the rules flag, handles the
        /// delayed settings reload, ticks the subsystems in a fixed order, then handles the clock
        /// key, the performance line and the pull toggle key.
        /// </summary>
        private void Update()
        {
            if (_rulesDirty)
            {
                // Cleared before loading, so a change arriving while LoadRules runs sets the flag
                // again and is picked up on the next frame.
                _rulesDirty = false;
                LoadRules();
            }

            // Runs before the subsystem ticks, so a reload that is due takes effect in the same
            // frame as those ticks.
            ReloadConfigIfChanged();
            Runtime.Tick();
            FarmGrid.Tick();
            TeleportCommands.Tick();
            PlantPickablesHook.Tick();
            FindCommand.Tick();
            // MainKey None means the key is unbound. The local player test keeps key presses in
            // menus from flipping the hidden state before a game is running.
            if (_clockKey.Value.MainKey != KeyCode.None && _clockKey.Value.IsDown() && Player.m_localPlayer != null)
            {
                ClockHud.ToggledOff = !ClockHud.ToggledOff;
            }
            // EndFrame receives the current time and a 60 s window. It returns text only when
            // there is a report to print, and null otherwise.
            string performance = Perf.EndFrame(Time.time, 60d);
            if (performance != null)
            {
                Logger.LogInfo(performance);
            }

            // Flips only Runtime.ToggledOff, not the Enabled setting, so nothing is written to the
            // settings file.
            if (_toggleKey.Value.MainKey != KeyCode.None && _toggleKey.Value.IsDown())
            {
                Runtime.ToggledOff = !Runtime.ToggledOff;
                // Index.Invalidate is called here, as it is at the end of ApplyConfig, whenever
                // the pull state changes.
                Runtime.Index.Invalidate();
                Player local = Player.m_localPlayer;
                if (local != null)
                {
                    local.Message(MessageHud.MessageType.Center,
                        Runtime.ToggledOff ? "Crafting from containers: OFF" : "Crafting from containers: ON");
                }
            }
        }

        private void OnDestroy()
        {
            // Both watchers are disposed first, so no further change flags arrive. Each call
            // tolerates the null left when Awake stopped before that field was set.
            _watcher?.Dispose();
            _configWatcher?.Dispose();
            // Removes only the patches registered under this plugin's id, which is the same Guid
            // the Harmony instance was created with.
            _harmony?.UnpatchAll(Guid);
            Scope.Reset();
        }
    }
}
