using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IxraRio.Addons
{
    // After the game's ghost update, the farm grid adjusts the placement ghost and its preview.
    [HarmonyPatch]
    internal static class FarmGridPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "UpdatePlacementGhost");

        /// <summary>
        /// Any error is swallowed, so a fault in the grid never breaks the game's own ghost update.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try
            {
                using var _ = Perf.Measure(Perf.Feature.FarmGrid);
                FarmGrid.AfterUpdateGhost(__instance);
                FarmGrid.UpdatePreview(__instance);
            }
            catch (Exception ex)
            {
                Log.Debug.Invoke("Farm grid: " + ex.Message);
            }
        }
    }

    // A fill-only press is handed to the farm grid and the game's own placing is skipped; after a successful place the grid fills in from it.
    [HarmonyPatch]
    internal static class FarmGridPlantAllPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "TryPlacePiece");

        /// <summary>
        /// This reads the game's private ghost field through a reference, which avoids reflection
        /// on every placement.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static bool Prefix(Player __instance, Piece piece, ref bool __result, out Vector3 __state)
        {
            __state = Vector3.zero;
            try
            {
                var ghost = s_ghost.Invoke(__instance);
                // The ghost position is taken before the original method runs, and both the prefix
                // and the postfix fill from it.
                if (ghost != null) __state = ghost.transform.position; // captured before the game rewrites it
                if (FarmGrid.WantsFillOnly(__instance, piece))
                {
                    using (Perf.Measure(Perf.Feature.FarmGrid)) { FarmGrid.AfterPlaced(__instance, piece, __state); }
                    // Setting the result to false and skipping the original means the game places
                    // nothing itself, and the grid does all of the filling.
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex) { Log.Warn.Invoke("Farm grid (plant all): " + ex.Message); }
            // After an error the game's own placing runs as normal.
            return true;
        }

        static void Postfix(Player __instance, Piece piece, bool __result, Vector3 __state)
        {
            // The grid fills in only after a placement the game reports as successful.
            if (!__result) return;
            try
            {
                using (Perf.Measure(Perf.Feature.FarmGrid)) { FarmGrid.AfterPlaced(__instance, piece, __state); }
            }
            catch (Exception ex) { Log.Warn.Invoke("Farm grid (plant all): " + ex.Message); }
        }
    }

    /// <summary>
    /// Snaps crop placement to a grid lined up with the crops already there and draws that grid.
    /// With Ctrl held, placing a crop also plants the free grid points around it.
    /// </summary>
    internal static class FarmGrid
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly Action<Player, bool> s_setGhostValid =
            AccessTools.MethodDelegate<Action<Player, bool>>(
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));
        private static readonly Func<Player, float> s_buildStamina =
            AccessTools.MethodDelegate<Func<Player, float>>(
                AccessTools.Method(typeof(Player), "GetBuildStamina"));

        private static readonly Collider[] s_hits = new Collider[512];
        private static readonly List<FarmGridMath.Crop> s_crops = new(64);
        private static readonly HashSet<GameObject> s_seen = new();
        private static float s_maxRadius = 1f;

        // Drawing.
        private static Dictionary<string, float> s_radius;
        private static int s_mask;
        private static GameObject s_root;
        private static LineRenderer[] s_lines = new LineRenderer[0];
        private static Vector3[] s_points = new Vector3[0];
        private static Material s_material;
        private static bool s_materialSearched;
        private static int s_lastFrame = -10;
        private static int s_drawnRevision = -1;
        private static Vector3 s_drawnCenter;
        private static float s_drawnDirX;
        private static float s_drawnDirZ;
        private static float s_drawnSpacing;

        /// <summary>After the ghost has been placed. End of UpdatePlacement, so Input is still valid.</summary>
        public static void AfterUpdateGhost(Player player)
        {
            if (player != Player.m_localPlayer) return;
            ModSettings s = Runtime.Settings;
            GameObject ghost = s_ghost(player);
            Plant plant = ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant>() : null;
            if (!s.Enabled || !s.FarmGrid || plant == null || Runtime.OtherModGridsCrops())
            {
                Hide();
                return;
            }
            // While holding the no-grid key, the ghost is left to the game. Clear the lock so the
            // grid does not appear to resume from an old centre the moment the key is released.
            if (FreePlacementHeld())
            {
                s_lock.Clear();
                Hide();
                return;
            }
            Vector3 raw = ghost.transform.position;
            Vector3 fwd = ghost.transform.forward;
            float now = Time.time;

            // Nothing has moved, so do what was already decided.
            if (s_lastRevision == s.Revision && now - s_lastAt < RecheckEvery &&
                (raw - s_lastRaw).sqrMagnitude < 1e-06f && (fwd - s_lastFwd).sqrMagnitude < 1e-06f)
            {
                if (!s_lastSnapped) { Hide(); return; }
                Apply(player, ghost, s_lastTarget, s_lastTaken, s_lastDirX, s_lastDirZ, s_lastSpacing, s);
                return;
            }
            s_lastRaw = raw; s_lastFwd = fwd; s_lastAt = now; s_lastRevision = s.Revision;
            s_lastSnapped = false;
            // With no crops nearby there is nothing to line up with, so the lock is dropped and the
            // ghost is left where the game put it.
            if (!CollectCrops(ghost, raw, plant.m_growRadius, s.FarmGridExtraSpacing)) { s_lock.Clear(); Hide(); return; }

            float gr = plant.m_growRadius;
            // The grid keeps its place and direction once the first crop is chosen.
            if (!s_lock.CanReuse(gr, raw.x, raw.z, fwd.x, fwd.z, now))
            {
                int nearest = FarmGridMath.Nearest(s_crops, raw.x, raw.z);
                FarmGridMath.Crop n = s_crops[nearest];
                // When no direction could be taken from neighbours, the lock is marked so; the ghost's
                // facing is then passed to stand in.
                FarmGridMath.Direction(s_crops, nearest, gr, s.FarmGridExtraSpacing, fwd.x, fwd.z, out float ux, out float uz, out bool worked);
                s_lock.Set(n.X, n.Z, ux, uz,
                           FarmGridMath.Spacing(n.Radius, gr, s.FarmGridExtraSpacing), gr,
                           !worked, fwd.x, fwd.z);
            }

            float dx = s_lock.DirX, dz = s_lock.DirZ, spacing = s_lock.Spacing;
            FarmGridMath.Snap(raw.x, raw.z, s_lock.OriginX, s_lock.OriginZ, dx, dz, spacing,
                              out float x, out float z);
            s_lock.Used(x, z, now);
            Vector3 target = new(x, raw.y, z);
            // The snapped spot is moved to ground height there, as the raw height belongs to the
            // unsnapped position.
            if (ZoneSystem.instance != null) target.y = ZoneSystem.instance.GetGroundHeight(target);
            Heightmap hm = Heightmap.FindHeightmap(target);
            // Without a heightmap or required cultivation at the snapped spot, the grid is hidden and
            // the game's own result stands.
            if (hm == null || (plant.m_needCultivatedGround && !hm.IsCultivated(target))) { Hide(); return; }

            // Hold placement while the spot is already taken, so nothing is planted on top of a crop.
            bool taken = Taken(x, z, spacing);
            s_lastSnapped = true;
            s_lastTarget = target;
            s_lastTaken = taken;
            s_lastDirX = dx;
            s_lastDirZ = dz;
            s_lastSpacing = spacing;
            Apply(player, ghost, target, taken, dx, dz, spacing, s);
        }

        private static void Apply(Player player, GameObject ghost, Vector3 target, bool taken,
                                  float dx, float dz, float spacing, ModSettings s)
        {
            ghost.transform.position = target;
            // Only override a valid state, or the missing cultivation the snapped spot has been checked for.
            Player.PlacementStatus st = s_status(player);
            // Only Valid and NeedCultivated are overridden, so other reasons the game found against
            // placing still stand; NeedCultivated is safe to lift as cultivation was checked at the
            // snapped spot.
            if (st == Player.PlacementStatus.Valid || st == Player.PlacementStatus.NeedCultivated)
            {
                Player.PlacementStatus want = taken ? Player.PlacementStatus.MoreSpace : Player.PlacementStatus.Valid;
                if (want != st)
                {
                    s_status(player) = want;
                    // The ghost's colour is set to match the status written just before.
                    s_setGhostValid?.Invoke(player, want == Player.PlacementStatus.Valid);
                }
            }
            s_lastFrame = Time.frameCount;
            if (s.FarmGridSections > 0) Draw(target, dx, dz, spacing, s); else Hide();
        }

        // ------------------------------------------------------------------ grid planting

        /// <summary>Whether the plant's grid is held: Ctrl, either side.</summary>
        public static bool PlantGridHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        /// <summary>Spacing for what will be planted, free of what is there.</summary>
        private static void GridAt(Player player, float gr, ModSettings s,
                                   out float dirX, out float dirZ, out float spacing)
        {
            if (s_lock.Active)
            {
                dirX = s_lock.DirX; dirZ = s_lock.DirZ; spacing = s_lock.Spacing;
                return;
            }
            Vector3 f = player.transform.forward;
            dirX = f.x; dirZ = f.z;
            float l = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            // Looking straight up or down leaves no horizontal heading, so the grid falls back to
            // world +Z.
            if (l < 0.0001f) { dirX = 0f; dirZ = 1f; }
            else { dirX /= l; dirZ /= l; }
            // With no lock, spacing comes from this crop's own radius on both sides, as no neighbour
            // sets it.
            spacing = FarmGridMath.Spacing(gr, gr, s.FarmGridExtraSpacing);
        }

        /// <summary>Where each new plant will go, and why a point is not there.</summary>
        private static readonly List<Vector3> s_spots = new(64);
        private static readonly List<FarmGridMath.Crop> s_planted = new(32);
        private static int s_spaceMask;
        private static readonly Collider[] s_space = new Collider[64];

        /// <summary>Where each point was left out.</summary>
        private enum Spot { Plant, Taken, Blocked, Ground }
        private static int s_spotTaken, s_spotBlocked, s_spotGround;

        private static void Gather(Player player, Plant plant, Vector3 at, ModSettings s)
        {
            s_spots.Clear();
            s_spotTaken = s_spotBlocked = s_spotGround = 0;
            float gr = plant.m_growRadius;
            GridAt(player, gr, s, out float dx, out float dz, out float spacing);
            // The ghost is not excluded here: at planting time the placed crop is a real plant and
            // must count as taken.
            CollectCrops(null, at, gr, s.FarmGridExtraSpacing);
            if (s_spaceMask == 0)
                s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            float water = ZoneSystem.instance.m_waterLevel;
            foreach (GridPlanting.Point p in GridPlanting.Points(s.FarmGridSections))
            {
                GridPlanting.Position(p, at.x, at.z, dx, dz, spacing, out float x, out float z);
                Vector3 target = new(x, at.y, z);
                // Ground height is sampled at each point, since the centre height does not hold
                // further out on a slope.
                target.y = ZoneSystem.instance.GetGroundHeight(target); // sections can leave the slope
                Heightmap hm = Heightmap.FindHeightmap(target);
                // Points under the water level, off any heightmap, or needing cultivated ground that
                // is not cultivated are counted as unsuitable ground.
                if (hm == null || target.y < water || (plant.m_needCultivatedGround && !hm.IsCultivated(target)))
                { s_spotGround++; continue; }
                // A point counts as taken if it sits on an existing crop or too close to a point
                // already chosen in this pass, so two new plants never share a spot.
                if (Taken(x, z, spacing) || TooCloseToSpot(x, z, spacing)) { s_spotTaken++; continue; }
                if (Location.IsInsideNoBuildLocation(target)) { s_spotBlocked++; continue; }
                if (!PrivateArea.CheckAccess(target, 0f, false, false) || !GrowSpace(target, gr))
                { s_spotBlocked++; continue; }
                s_spots.Add(target);
            }
        }

        private static bool TooCloseToSpot(float x, float z, float spacing)
        {
            foreach (Vector3 o in s_spots)
                if (GridPlanting.TooClose(x, z, o.x, o.z, spacing)) return true;
            return false;
        }

        /// <summary>How many can be planted with what the player has, seeds counted first.</summary>
        private static int Affordable(Player player, Piece piece, float perPlant, bool free)
        {
            // Stamina gives the first bound; each seed requirement then lowers it to whole plants its
            // count covers, e.g. 7 seeds at 2 per plant allow 3.
            int n = GridPlanting.AffordableByStamina(player.GetStamina(), perPlant);
            if (free || piece.m_resources == null) return n;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int have = Runtime.CountInInventory(player.GetInventory(), name, -1) + Runtime.CountNearby(name, -1);
                n = Math.Min(n, have / r.m_amount);
            }
            return n;
        }

        /// Hook into Player.PlacePiece: after the player finished placing a piece.
        public static void AfterPlaced(Player player, Piece piece, Vector3 at)
        {
            ModSettings s = Runtime.Settings;
            if (player == null || player != Player.m_localPlayer || piece == null ||
                !s.Enabled || !s.FarmGrid || Runtime.OtherModGridsCrops()) return;
            Plant plant = piece.GetComponent<Plant>();
            if (plant == null || !PlantGridHeld() || FreePlacementHeld() || ZoneSystem.instance == null) return;
            Gather(player, plant, at, s);
            float perPlant = s_buildStamina != null ? s_buildStamina(player) : 0f;
            // With the free-build global key or the no-cost cheat, seeds are neither checked nor
            // consumed.
            bool free = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) || player.NoCostCheat();

            int planted = 0;
            int seedless = 0;
            int tired = 0;
            foreach (Vector3 target in s_spots)
            {
                // Check before each one, so a plant is only placed with the stamina and seeds it needs.
                if (!player.HaveStamina(perPlant)) { tired++; break; }
                if (!free && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { seedless++; break; }

                player.PlacePiece(piece, target, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false, false);
                // Resources are consumed per plant, one set each, matching the HaveRequirements check
                // just before.
                if (!free) player.ConsumeResources(piece.m_resources, 0, -1, 1);
                player.UseStamina(perPlant);
                planted++;
            }
            // The grid keeps its place, so a click further along still measures from the same grid.
            if (s_lock.Active) s_lock.Used(at.x, at.z, Time.time);
            // Resetting the preview time makes the next UpdatePreview rebuild at once, since the
            // planted crops now fill spots it showed.
            s_previewAt = float.MinValue;
            string why = tired > 0 ? ", out of stamina" : seedless > 0 ? ", out of seeds" : "";
            Log.Info($"Farm grid: Ctrl + click planted {planted} {piece.m_name} around " +
                     $"({at.x:F1}, {at.z:F1}); skipped {s_spotTaken} taken, {s_spotBlocked} blocked, " +
                     $"{s_spotGround} unsuitable ground{why}.");
            if (planted > 0 || tired > 0 || seedless > 0)
                player.Message(MessageHud.MessageType.TopLeft, planted > 0
                    ? $"Planted {planted} {Localization.instance.Localize(piece.m_name)}{why}"
                    : $"Nothing more planted{why}", 0, null, false);
        }

        /// <summary>
        /// True while the grid key is held and the ghost sits snapped on a spot that is already
        /// taken, so only the grid around it would be planted.
        /// </summary>
        public static bool WantsFillOnly(Player player, Piece piece)
        {
            ModSettings s = Runtime.Settings;
            if (player == null || player != Player.m_localPlayer || piece == null ||
                !s.Enabled || !s.FarmGrid || Runtime.OtherModGridsCrops()) return false;
            if (piece.GetComponent<Plant>() == null || !PlantGridHeld() || FreePlacementHeld()) return false;
            GameObject ghost = s_ghost(player);
            // MoreSpace with a snapped, taken spot means the click itself plants nothing, yet the grid
            // around it still can be filled.
            return ghost != null && ghost.activeSelf && s_status(player) == Player.PlacementStatus.MoreSpace &&
                   s_lastSnapped && s_lastTaken;
        }

        private static bool GrowSpace(Vector3 pos, float radius)
        {
            int n = Physics.OverlapSphereNonAlloc(pos, radius, s_space, s_spaceMask);
            for (int i = 0; i < n; i++)
            {
                Plant other = s_space[i].GetComponent<Plant>();
                // Any collider that is not a healthy plant blocks the spot; a plant that is not
                // healthy blocks too.
                if (other == null || other.GetStatus() != Plant.Status.Healthy) return false;
            }
            return true;
        }

        /// <summary>How many the player can still end up with once one is planted by the click, and
        /// where each goes. Called after the ghost is in its place, so Input is still valid.</summary>
        public static void UpdatePreview(Player player)
        {
            if (player != Player.m_localPlayer) return;
            ModSettings s = Runtime.Settings;
            GameObject ghost = s_ghost(player);
            Plant plant = ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant>() : null;
            Piece piece = plant != null ? ghost.GetComponent<Piece>() : null;
            bool want = s.Enabled && s.FarmGrid && plant != null && piece != null && !Runtime.OtherModGridsCrops() &&
                        PlantGridHeld() && !FreePlacementHeld() && ZoneSystem.instance != null;
            if (!want) { HidePreview(); return; }
            Vector3 raw = ghost.transform.position;
            float now = Time.time;
            // The preview is rebuilt at most every PreviewEvery seconds while the ghost stays within 1
            // cm and the same prefab is held, since Gather runs physics queries for every grid point.
            if (s_previewRevision == s.Revision && now - s_previewAt < PreviewEvery
                && (raw - s_previewRaw).sqrMagnitude < 1e-4f && s_previewPrefab == ghost.name) return;
            s_previewRaw = raw; s_previewAt = now; s_previewRevision = s.Revision;

            Gather(player, plant, raw, s);
            float perPlant = s_buildStamina != null ? s_buildStamina(player) : 0f;
            bool free = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) || player.NoCostCheat();
            int n = Affordable(player, piece, perPlant, free);
            // The crop at the aim point is planted by the click too, so leave that one out.
            bool atAim = s_status(player) == Player.PlacementStatus.Valid;
            // One point of the affordable budget goes to the click itself when the aim spot is valid;
            // with 5 affordable and a valid aim, 4 previews show, and never fewer than zero.
            int count = Math.Min(s_spots.Count, Math.Max(0, atAim ? n - 1 : n));
            ShowPreview(ghost, count);
        }

        private static readonly List<GameObject> s_previews = new();
        private static GameObject s_previewHolder;
        private static string s_previewPrefab;
        private static Vector3 s_previewRaw;
        private static float s_previewAt = float.MinValue;
        private static int s_previewRevision = -1;
        private const float PreviewEvery = 0.25f;

        /// <summary>Ghost copies at the remaining grid points, parented to nothing.</summary>
        private static void ShowPreview(GameObject ghost, int count)
        {
            // A different prefab needs different copies, so the old pool is destroyed rather than
            // reused.
            if (s_previewPrefab != ghost.name) { HidePreview(destroy: true); s_previewPrefab = ghost.name; }
            // Grow the pool only as far as needed, up to the most a capped grid can need.
            while (s_previews.Count < count && s_previews.Count < 120)
            {
                if (s_previewHolder == null)
                {
                    s_previewHolder = new GameObject("IxraRio_GridPreviews");
                    // The holder is inactive so copies instantiated under it stay inactive and their
                    // behaviours do not start before they are stripped.
                    s_previewHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_previewHolder);
                }
                GameObject copy = UnityEngine.Object.Instantiate(ghost, s_previewHolder.transform);
                copy.name = "IxraRio_GridPreview";
                // Strip every behaviour and collider, keeping only the renderers that make it a preview.
                foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(mb);
                foreach (Collider col in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                // Unparented with world position kept, so the copies survive on their own and the
                // holder does not toggle them.
                copy.transform.SetParent(null, true);
                copy.SetActive(false);
                s_previews.Add(copy);
            }
            for (int i = 0; i < s_previews.Count; i++)
            {
                GameObject copy = s_previews[i];
                if (copy == null) continue;
                bool on = i < count && i < s_spots.Count;
                if (on) { copy.transform.position = s_spots[i]; copy.transform.rotation = ghost.transform.rotation; }
                if (copy.activeSelf != on) copy.SetActive(on);
            }
        }

        private static void HidePreview(bool destroy = false)
        {
            foreach (GameObject copy in s_previews)
            {
                if (copy == null) continue;
                if (destroy) UnityEngine.Object.Destroy(copy);
                else if (copy.activeSelf) copy.SetActive(false);
            }
            if (destroy) { s_previews.Clear(); s_previewPrefab = null; }
            s_previewAt = float.MinValue;
        }

        /// <summary>Called every frame so the preview goes when the key goes.</summary>
        public static void Tick()
        {
            using (Perf.Measure(Perf.Feature.FarmGrid))
            {
                // Apply stamps s_lastFrame each frame it runs; if it has not run for more than two
                // frames the placement update has stopped, so the grid and previews are hidden instead
                // of left standing.
                if (s_root != null && s_root.activeSelf && Time.frameCount - s_lastFrame > 2) Hide();
                if (s_previews.Count > 0 && (Time.frameCount - s_lastFrame > 2 || !PlantGridHeld()))
                    HidePreview();
            }
        }

        /// <summary>
        /// The no-grid-placement keys Valheim uses for AltPlace, so the grid is left off wherever
        /// the game places freely. JoyAltPlace counts only while JoyRotate is not held.
        /// </summary>
        private static bool FreePlacementHeld()
        {
            return ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
        }

        /// <summary>Crops already there, of any stage. Plants by their own radius; Pickables by the radius of the plant that grows them.</summary>
        private static bool CollectCrops(GameObject ghost, Vector3 pos, float ghostRadius, float extra)
        {
            EnsureRadii();
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "Default_small", "item", "piece", "piece_nonsolid", "static_solid");
            // Wide enough for a matching route between two crops that sit a couple of spacings apart.
            float reach = FarmGridMath.Spacing(Math.Max(ghostRadius, s_maxRadius), ghostRadius, extra) * 2.5f;
            // Triggers are included because crops may carry only trigger colliders. At most 512 hits
            // are read; any beyond that are not seen.
            int n = Physics.OverlapSphereNonAlloc(pos, reach, s_hits, s_mask, QueryTriggerInteraction.Collide);
            s_crops.Clear();
            s_seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i];
                if (col == null) continue;
                Plant plant = col.GetComponentInParent<Plant>();
                if (plant != null)
                {
                    // The ghost carries a Plant itself and is skipped; s_seen keeps a crop with
                    // several colliders from counting more than once.
                    if (plant.gameObject != ghost && s_seen.Add(plant.gameObject))
                        Add(plant.transform.position, plant.m_growRadius);
                    continue;
                }
                Pickable pick = col.GetComponentInParent<Pickable>();
                // A Pickable counts only if its prefab name is a known plant or grown variant, so
                // unrelated pickables do not shape the grid.
                if (pick != null && s_seen.Add(pick.gameObject) && s_radius != null
                    && s_radius.TryGetValue(Utils.GetPrefabName(pick.gameObject), out float r))
                    Add(pick.transform.position, r);
            }
            return s_crops.Count > 0;
        }

        private static void Add(Vector3 p, float r)
        {
            s_crops.Add(new FarmGridMath.Crop(p.x, p.z, r));
        }

        private static bool Taken(float x, float z, float spacing)
        {
            // A spot counts as taken if a crop lies within 45% of the spacing; with spacing 2 that is
            // 0.9 units.
            float tol = spacing * 0.45f;
            foreach (FarmGridMath.Crop c in s_crops)
            {
                float dx = c.X - x, dz = c.Z - z;
                if (dx * dx + dz * dz < tol * tol) return true;
            }
            return false;
        }

        /// <summary>Each crop's own growing radius, by every variant it can take.</summary>
        private static void EnsureRadii()
        {
            // Built once, from the first time ZNetScene exists; until then, Pickables are not counted
            // as crops.
            if (s_radius != null || ZNetScene.instance == null) return;
            s_radius = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Plant p = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (p == null) continue;
                s_radius[prefab.name] = p.m_growRadius;
                // s_maxRadius starts at 1 and only grows, giving the widest grow radius for the crop
                // search reach.
                s_maxRadius = Math.Max(s_maxRadius, p.m_growRadius);
                if (p.m_grownPrefabs != null)
                    foreach (GameObject g in p.m_grownPrefabs)
                        if (g != null) s_radius[g.name] = p.m_growRadius;
            }
        }

        // ------------------------------------------------------------------ drawing

        /// How often an unmoved ghost is worked out again: four times a second.
        private const float RecheckEvery = 0.25f;
        private static float s_lastAt = float.MinValue;
        private static int s_lastRevision = -1;

        // What the last run of the above decided, so a frame that has not moved can redo it.
        private static readonly GridLock s_lock = new();
        private static Vector3 s_lastRaw, s_lastFwd, s_lastTarget;
        private static bool s_lastSnapped, s_lastTaken;
        private static float s_lastDirX, s_lastDirZ, s_lastSpacing;

        /// <summary>Lines through the grid points around the centre, following the ground.</summary>
        private static void Draw(Vector3 center, float dx, float dz, float spacing, ModSettings s)
        {
            // Clamped to 1..10 so the renderer count stays bounded; at 10 that is 42 lines of 21
            // points, each point sampled from the ground height.
            int sections = Mathf.Clamp(s.FarmGridSections, 1, 10);
            if (!EnsureLines(sections, s)) return;

            // Nothing has moved since the last frame, so there is nothing to redo: the lines are
            // already where they need to be.
            if (s_root.activeSelf && s_drawnRevision == s.Revision &&
                (s_drawnCenter - center).sqrMagnitude < 1e-6f &&
                Math.Abs(s_drawnDirX - dx) < 1e-5f && Math.Abs(s_drawnDirZ - dz) < 1e-5f &&
                Math.Abs(s_drawnSpacing - spacing) < 1e-5f) return;
            s_drawnCenter = center; s_drawnDirX = dx; s_drawnDirZ = dz; s_drawnSpacing = spacing;
            s_drawnRevision = s.Revision;

            Vector3 along = new(dx, 0f, dz);
            Vector3 cross = new(-dz, 0f, dx);
            int line = 0;
            // Rows and columns alike, so both directions show straight lines.
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 vary = pass == 0 ? along : cross;     // Points along a line.
                Vector3 step = pass == 0 ? cross : along;     // Lines apart.
                for (int i = -sections; i <= sections; i++)
                {
                    for (int j = -sections; j <= sections; j++)
                    {
                        Vector3 p = center + (step * i + vary * j) * spacing;
                        if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                        p.y += 0.05f;                    // Just off the ground.
                        // The index shifts j from -sections..sections to 0..2*sections, matching the
                        // length of s_points.
                        s_points[j + sections] = p;
                    }
                    s_lines[line].SetPositions(s_points);
                    line++;
                }
            }
            s_root.SetActive(true);
        }

        private static bool EnsureLines(int n, ModSettings s)
        {
            if (!s_materialSearched)
            {
                s_materialSearched = true;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m.name == "Default-Line") { s_material = m; break; }
                }
                if (s_material == null) Log.Warn("Farm grid: line material not found; the grid snaps but is not drawn.");
            }
            if (s_material == null) return false;

            // Each set has 2n+1 parallel lines of 2n+1 points; with n = 3 that is 7 lines per set, 14
            // in all, each with 7 points.
            int count = 2 * (2 * n + 1);                    // Two sets at right angles.
            int pts = 2 * n + 1;
            // Lines are rebuilt when the section count changes or settings change, so a new colour or
            // size takes effect; otherwise the existing renderers are reused.
            if (s_root != null && s_lines.Length == count && s_drawnRevision == s.Revision) return true;

            if (s_root == null)
            {
                s_root = new GameObject("IxraRio_FarmGrid");
                UnityEngine.Object.DontDestroyOnLoad(s_root);
            }
            foreach (LineRenderer old in s_lines)
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            s_lines = new LineRenderer[count];
            s_points = new Vector3[pts];
            Color c = ColorUtility.TryParseHtmlString("#" + (s.FarmGridColor ?? "").TrimStart('#'), out Color parsed)
                ? parsed : new Color(1f, 1f, 1f, 0.25f);
            for (int i = 0; i < count; i++)
            {
                GameObject go = new("line");
                go.transform.SetParent(s_root.transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.material = s_material;
                lr.useWorldSpace = true;
                lr.positionCount = pts;
                lr.startWidth = lr.endWidth = 0.03f;
                lr.startColor = lr.endColor = c;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                s_lines[i] = lr;
            }
            // Clearing the drawn revision forces Draw to write positions into the new renderers, since
            // its skip check would otherwise match the last centre and leave the fresh lines at the
            // origin.
            s_drawnRevision = -1;                            // Positions are new, so they must be written.
            return true;
        }

        private static void Hide()
        {
            if (s_root != null && s_root.activeSelf) s_root.SetActive(false);
        }
    }
}
