/*
 * Holds each user setting as a public field with its starting value, so a new instance is the
 * default configuration and other code reads or overwrites the fields directly. The bool fields
 * with no initializer (HoverSortAscending, DebugLogging, AreaRepairChargePerPiece and
 * ShowPrefabName) start false, and every other bool starts true. The constant strings next to
 * several fields keep each default text available after the field itself has been changed.
 */
namespace IxraRio.Core
{
    public sealed class ModSettings
    {
        /// <summary>
        /// Starts at 0, and nothing in this class sets it.
        /// </summary>
        public int Revision;

        public bool Enabled = true;
        public bool CraftFromContainers = true;
        public float Range = 100f;
        public bool OnlyPlayerBuilt = true;
        public bool IncludeVehicles = true;
        public bool RespectWards = true;
        public bool SkipContainersInUse = true;
        public bool TakeOwnership = true;
        public bool UseForStations = true;
        public bool FillStationsWithShift = true;
        public bool SharedContainers = true;
        public float RefreshInterval = 0.5f;

        public bool ShowAvailableInUi = true;

        public bool ShowContentsOnHover = true;
        public int HoverMaxItems = 8;
        /// <summary>
        /// These are composite format strings with numbered placeholders filled by the caller. The
        /// &lt;color=#...&gt; tags are literal rich-text markup, and their colours use eight hex
        /// digits like the plain colour fields further down.
        /// </summary>
        public const string DefaultEntryFormat = "<color=#FFFFAAFF>{0}</color> <color=#AAFFAAFF>{1}</color>";
        public const string DefaultOverflowFormat = "<color=#AAAAAAFF>+{0} more</color>";
        public const string DefaultCapacityFormat = "<color=#AAAAAAFF>{0}/{1} slots</color>";
        public string HoverEntryFormat = DefaultEntryFormat;
        public string HoverOverflowFormat = DefaultOverflowFormat;
        public string HoverCapacityFormat = DefaultCapacityFormat;
        /// <summary>
        /// With no initializers, these take ContentsSort's zero value and false.
        /// </summary>
        public ContentsSort HoverSortBy;
        public bool HoverSortAscending;

        public bool ShowCookingTimers = true;
        public bool CookingShowBurnTime = true;
        /// <summary>
        /// The burns text takes two placeholders and the done text takes one. CookingPausedText has
        /// no placeholder at all.
        /// </summary>
        public const string DefaultCookingReadyIn = "<color=#FFFFAAFF>{0}</color> ready in <color=#AAFFAAFF>{1}</color>";
        public const string DefaultCookingDone = "<color=#FFFFAAFF>{0}</color> <color=#AAFFAAFF>ready</color>";
        public const string DefaultCookingBurns = "<color=#FFFFAAFF>{0}</color> <color=#AAFFAAFF>ready</color>, burns in <color=#FF9988FF>{1}</color>";
        public const string DefaultCookingBurnt = "<color=#FF9988FF>{0}</color> (burnt)";
        public const string DefaultCookingPaused = "<color=#AAAAAAFF>(no heat)</color>";
        public string CookingReadyInFormat = DefaultCookingReadyIn;
        public string CookingDoneFormat = DefaultCookingDone;
        public string CookingBurnsFormat = DefaultCookingBurns;
        public string CookingBurntFormat = DefaultCookingBurnt;
        public string CookingPausedText = DefaultCookingPaused;

        public bool ShowWorldClock = true;
        public string ClockTimeFormat = "HH:mm";
        /// <summary>
        /// The template uses {0}, {2} and {3} but not {1}, and its "\n" splits the output into two
        /// lines.
        /// </summary>
        public const string DefaultClockTemplate = "<size={3}>Day {2}</size>\n<b>{0}</b>";
        public const string OldClockTemplate = "Day {2}  <b>{0}</b>";
        public string ClockTemplate = DefaultClockTemplate;
        /// <summary>
        /// Stays null unless it is set.
        /// </summary>
        public string[] ClockPeriodNames;
        /// <summary>
        /// Holds two percentages separated by a comma. ShipPosition uses the same form.
        /// </summary>
        public string ClockPosition = "50%,2%";
        public int ClockFontSize = 24;
        /// <summary>
        /// Eight hex digits with no leading '#'. FarmGridColor "FFFFFF40" has the same form and
        /// differs from white only in its last pair.
        /// </summary>
        public string ClockColor = "FFFFFFFF";
        public bool ClockShadow = true;

        public bool FarmGrid = true;
        public float FarmGridExtraSpacing = 0.01f;
        public int FarmGridSections = 2;
        public string FarmGridColor = "FFFFFF40";

        public bool ShiftHarvest = true;
        public float HarvestRadius = 15f;
        public float HarvestStaminaPerCrop = 4f;
        public int HarvestMaxCrops = 100;
        public bool HarvestBushes = true;

        public bool ShowObjectHealth = true;
        public bool ObjectHealthTrees = true;
        public bool ObjectHealthRocks = true;
        public bool ObjectHealthOther = true;
        public bool ObjectHealthColours = true;
        public bool ObjectHealthPieces = true;

        public bool CreatureHealth = true;
        public bool CreatureBarsOnlyFocused = true;
        public float CreatureBarFadeSeconds = 0.5f;

        public bool ShowShipStatus = true;
        public string ShipPosition = "50%,74%";
        public int ShipFontSize = 18;
        public bool ShipShowWind = true;
        public bool ShipShowPosition = true;

        public bool Recycle = true;
        public bool RecycleButton = true;
        public float RecyclePercent = 100f;
        /// <summary>
        /// Ask is the first member and is also the default for RecycleWithoutRecipe.
        /// </summary>
        public enum NoRecipe { Ask, Delete, Never }
        public NoRecipe RecycleWithoutRecipe = NoRecipe.Ask;
        public bool RecycleOverflowToChest = true;
        public string RecycleLabel = "Trash";
        public string RecycleLabelColor = "FFD800FF";

        public bool SkipIntroVideo = true;
        public bool SaveAndPause = true;
        public bool CraftSearch = true;
        public int SnapshotsToKeep = 10;
        public bool DebugLogging;
        public float PauseVoteSeconds = 30f;
        public float PauseResumeSeconds = 3f;

        public bool GrowthTimers = true;
        public const string DefaultGrowthReady = "Ready in <color=#AAFFAAFF>{0}</color>";
        public const string DefaultGrowthBack = "Grows back in <color=#AAFFAAFF>{0}</color>";
        /// <summary>
        /// Takes two placeholders. The '%' after {0} is plain text and not a format code.
        /// </summary>
        public const string DefaultTaming = "Tameness <color=#AAFFAAFF>{0}%</color>, tame in <color=#AAFFAAFF>{1}</color>";
        public string GrowthReadyFormat = DefaultGrowthReady;
        public string GrowthBackFormat = DefaultGrowthBack;
        public string TamingFormat = DefaultTaming;
        /// <summary>
        /// Zero by default, like the other numeric fields that have no initializer.
        /// </summary>
        public float PlantRegrowMinutes;
        public bool AreaRepairChargePerPiece;
        public bool PlantPickables = true;
        /// <summary>
        /// Only DefaultFindGlowColor seeds a field, FindGlowColor below.
        /// </summary>
        public const string DefaultFindGlowColor = "FF2A1AFF";
        public const string OldFindGlowColor = "FFC04DFF";
        public bool ShowPrefabName;

        public bool EternalFires = true;
        public bool EternalTorches = true;
        public bool EternalCampfires = true;

        public bool ExtraSlots = true;
        /// <summary>
        /// Each ModSettings instance builds its own Options from these five constructor arguments.
        /// </summary>
        public SlotLayout.Options Slots = new SlotLayout.Options(3, 3, true, true, true);

        public bool SlotHotbars = true;

        public bool GraveTakeAll = true;
        public bool AreaRepair = true;
        public float AreaRepairRadius = 30f;

        public bool PortalItems = true;
        public bool TeleportMarkers = true;
        public float TeleportCooldown = 3f;
        public int MaxMarkersPerWorld = 50;
        public bool TeleportToPlayers = true;
        public bool OthersCanTeleportToMe = true;
        public bool TeleportInMultiplayer = true;
        public bool MarkersFollowPortalRules = true;

        public bool FindItems = true;
        public float FindRange = 100f;
        public float FindGlowSeconds = 5f;
        public string FindGlowColor = DefaultFindGlowColor;

        public bool ShowItemInfo = true;
        public bool ShowItemType = true;
        public bool ShowToolTier = true;
        public bool ShowStackSize = true;
        public bool ShowNearbyCount = true;
    }
}
