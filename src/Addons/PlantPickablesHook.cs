using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons
{
  /* Turns the pickable plants that cannot be placed into ones the cultivator
   * can plant.
   *
   * Each listed pickable prefab gets a Piece, unless it already has one, and
   * a recipe on the cultivator's piece table, paid with the item the plant
   * drops. Plants placed by a player get their regrow time from the settings
   * and show a cut-down sprout while they are picked; an owner's timer lets
   * them grow back. */
  internal static class PlantPickablesHook
  {
    /// <summary>
    /// Prefabs this hook put on the cultivator's table; only these are taken off again when the
    /// feature is turned off, so recipes from other mods stay.
    /// </summary>
    private static readonly HashSet<GameObject> s_added =
      new HashSet<GameObject>();

    /// <summary>
    /// Prefabs whose Piece component was added here. A Piece found on a prefab outside this set
    /// belongs to another mod and is never rewritten.
    /// </summary>
    private static readonly HashSet<GameObject> s_ourPiece =
      new HashSet<GameObject>();

    private static readonly MethodInfo s_updatePieces =
      AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    /// <summary>
    /// Keyed by reference, so each live plant keeps its own filters and mesh pair.
    /// </summary>
    private static readonly Dictionary<Pickable,
      List<(MeshFilter mesh, Mesh full, Mesh cut)>> s_sprouts =
      new Dictionary<Pickable,
        List<(MeshFilter mesh, Mesh full, Mesh cut)>>(
          ReferenceComparer<Pickable>.Instance);

    /// <summary>
    /// One cut mesh per shared source mesh, so every plant of a kind shares the same copy. A null
    /// value is cached too, so an unreadable mesh is tried only once.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> s_cutMeshes =
      new Dictionary<Mesh, Mesh>();

    private static readonly HashSet<Pickable> s_planted =
      new HashSet<Pickable>(ReferenceComparer<Pickable>.Instance);

    private static readonly List<Pickable> s_gone = new List<Pickable>();

    private static readonly MethodInfo s_updateRespawn =
      AccessTools.Method(typeof(Pickable), "UpdateRespawn");

    private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickView =
      AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

    private static float s_nextTick;

    private static bool Wanted()
    {
      ModSettings settings = Runtime.Settings;
      return settings.Enabled && settings.PlantPickables
        && !Runtime.OtherModPlantsPickables();
    }

    /* Called with the ObjectDB and with the ZNetScene, in either order. */
    public static void Sync()
    {
      if (ZNetScene.instance == null || ObjectDB.instance == null) return;

      GameObject cultivator =
        ObjectDB.instance.GetItemPrefab("Cultivator");
      ItemDrop drop = cultivator == null
        ? null : cultivator.GetComponent<ItemDrop>();
      PieceTable table = drop == null || drop.m_itemData == null
        || drop.m_itemData.m_shared == null
          ? null : drop.m_itemData.m_shared.m_buildPieces;
      if (table == null) return;

      bool wanted = Wanted();
      int done = 0;

      if (wanted)
      {
        Piece template = Template(table);

        foreach (PlantPickables.Entry entry in PlantPickables.All)
        {
          GameObject prefab = ZNetScene.instance.GetPrefab(entry.Prefab);
          // A prefab already on the table is skipped, so calling this again adds no duplicates,
          // and a plant another mod listed is left alone.
          if (prefab == null || table.m_pieces.Contains(prefab)) continue;
          if (!Prepare(prefab, entry, template)) continue;

          table.m_pieces.Add(prefab);
          s_added.Add(prefab);
          done++;
        }
      }
      else if (s_added.Count > 0)
      {
        foreach (GameObject prefab in s_added)
        {
          // Only the prefabs added here are removed. The Piece components they got stay on the
          // prefabs, and s_ourPiece still names them for MayRemove.
          table.m_pieces.Remove(prefab);
          done++;
        }
        s_added.Clear();
      }

      // With nothing changed, the player's piece list and the log are left as they are.
      if (done == 0) return;

      if (Player.m_localPlayer != null)
      {
        // Rebuilds the local player's build menu so added or removed recipes show at once.
        s_updatePieces?.Invoke(Player.m_localPlayer, null);
      }
      Log.Info(wanted
        ? "Plant pickables: " + done + " recipes added to the cultivator."
        : "Plant pickables: " + done + " recipes taken off the cultivator.");
    }

    /* The piece an added plant borrows its category and placement from:
     * a sapling if the cultivator lists one, else its first piece. */
    private static Piece Template(PieceTable table)
    {
      Piece fallback = null;
      foreach (GameObject piece in table.m_pieces)
      {
        Piece found = piece == null ? null : piece.GetComponent<Piece>();
        if (found == null) continue;
        if (fallback == null) fallback = found;
        // A sapling returns at once; the first piece found is kept as the fallback.
        if (piece.name.IndexOf("Sapling",
              StringComparison.OrdinalIgnoreCase) >= 0) return found;
      }
      return fallback;
    }

    /* Adds the Piece to the prefab if it has none, and the recipe.
     * False when the pickable has nothing to plant. */
    private static bool Prepare(GameObject prefab,
      PlantPickables.Entry entry, Piece template)
    {
      Pickable pickable = prefab.GetComponent<Pickable>();
      ItemDrop drop = pickable != null
        && pickable.m_itemPrefab != null
          ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
      // With no dropped item there is nothing to pay the recipe with.
      if (drop == null)
      {
        Log.Debug.Invoke("Plant pickables: " + entry.Prefab
          + " has no item to grow, skipped.");
        return false;
      }

      Piece piece = prefab.GetComponent<Piece>();
      if (piece != null && !s_ourPiece.Contains(prefab))
      {
        /* Another mod gave the plant a Piece of its own: it is listed only
         * if that piece has a recipe. */
        return piece.m_resources != null
          && piece.m_resources.Length > 0;
      }
      if (piece == null)
      {
        piece = prefab.AddComponent<Piece>();
        s_ourPiece.Add(prefab);
      }

      ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
      // The plant's own override name wins over the item's name when it is set.
      piece.m_name = string.IsNullOrEmpty(pickable.m_overrideName)
        ? shared.m_name : pickable.m_overrideName;
      piece.m_description = "Plant it: it grows back after picking.";
      Sprite[] icons = shared.m_icons;
      piece.m_icon = icons != null && icons.Length > 0 ? icons[0] : null;
      piece.m_resources = new Piece.Requirement[]
      {
        new Piece.Requirement
        {
          // Recover is set, so removing the plant gives the seed cost back.
          m_resItem = drop,
          m_amount = entry.Cost,
          m_recover = true
        }
      };

      /* No crafting station - the seeds are the price. */
      piece.m_craftingStation = null;

      /* Plantable in any biome, on any ground. */
      piece.m_onlyInBiome = Heightmap.Biome.None;
      piece.m_cultivatedGroundOnly = false;
      piece.m_groundOnly = true;
      piece.m_clipGround = true;
      piece.m_canBeRemoved = true;
      // Not marking plants as targets for non-player-built attacks.
      piece.m_targetNonPlayerBuilt = false;

      /* Category, place effect and placement rules come from the
       * template piece. */
      if (template != null)
      {
        piece.m_category = template.m_category;
        piece.m_placeEffect = template.m_placeEffect;
        piece.m_notOnWood = template.m_notOnWood;
        piece.m_notOnTiltingSurface = template.m_notOnTiltingSurface;
        piece.m_notOnFloor = template.m_notOnFloor;
        piece.m_noInWater = template.m_noInWater;
        piece.m_allowedInDungeons = template.m_allowedInDungeons;
      }

      return true;
    }

    private static bool PlacedByPlayer(Component c)
    {
      ZNetView view = c.GetComponent<ZNetView>();
      ZDO zdo = view == null ? null : view.GetZDO();
      // A creator of zero means the object was not placed by a player, such as one the world
      // generated.
      return zdo != null
        && zdo.GetLong("creator", 0L) != 0L;
    }

    /* The sprout of a picked plant: a copy of the mesh with every vertex
     * above the cut height folded down onto it, towards the centre of the
     * part below. Cached per mesh; null when the mesh cannot be read. */
    private static Mesh CutMesh(Mesh full, Transform mesh, Transform root)
    {
      if (full == null) return null;

      Mesh have;
      if (s_cutMeshes.TryGetValue(full, out have)) return have;

      Mesh cut = null;
      if (full.isReadable)
      {
        Vector3[] source = full.vertices;
        float[] height = new float[source.Length];
        float bottom = float.MaxValue;
        float top = float.MinValue;
        for (int i = 0; i < source.Length; i++)
        {
          // Heights are measured in the plant root's space, so child transforms that are scaled or
          // rotated still give a common up axis.
          height[i] = root.InverseTransformPoint(
            mesh.TransformPoint(source[i])).y;
          if (height[i] < bottom) bottom = height[i];
          if (height[i] > top) top = height[i];
        }
        float cutY = PlantPickables.CutHeightFor(bottom, top);

        Vector3[] local = new Vector3[source.Length];
        float cx = 0f, cz = 0f;
        int below = 0;
        for (int i = 0; i < source.Length; i++)
        {
          local[i] = root.InverseTransformPoint(
            mesh.TransformPoint(source[i]));
          if (height[i] <= cutY)
          {
            cx += local[i].x;
            cz += local[i].z;
            below++;
          }
        }
        if (below > 0)
        {
          cx /= below;
          cz /= below;
        }

        /* The radius of the part below the cut, or a quarter of the whole
         * plant's when nothing lies below it. */
        float radius = 0f;
        float outer = 0f;
        for (int i = 0; i < source.Length; i++)
        {
          float r = new Vector2(local[i].x - cx,
            local[i].z - cz).magnitude;
          if (r > outer) outer = r;
          if (height[i] <= cutY && r > radius) radius = r;
        }
        // With nothing below the cut, the radius is a quarter of the widest vertex. For example,
        // an outer radius of 0.8 folds onto a radius of 0.2.
        if (radius <= 0f) radius = outer * 0.25f;

        Vector3[] shaped = new Vector3[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
          if (height[i] <= cutY)
          {
            shaped[i] = source[i];
            continue;
          }
          float r = new Vector2(local[i].x - cx,
            local[i].z - cz).magnitude;
          float scale = PlantPickables.FoldScale(r, radius);
          // Every vertex above the cut lands at the cut height, drawn towards the centre of the
          // part below by FoldScale.
          Vector3 p = new Vector3(cx + (local[i].x - cx) * scale,
            cutY, cz + (local[i].z - cz) * scale);
          // The folded point is moved back into the mesh's own space, since the mesh data is
          // stored there.
          shaped[i] = mesh.InverseTransformPoint(
            root.TransformPoint(p));
        }

        // A copy is changed, so the shared prefab mesh and its other users keep the full plant.
        cut = UnityEngine.Object.Instantiate(full);
        cut.name = full.name + "_cut";
        cut.vertices = shaped;
        cut.RecalculateBounds();
      }
      s_cutMeshes[full] = cut;
      return cut;
    }

    /* Before the Pickable's own Awake, planted when the creator field is
     * set; after SetCreator, planted always. */
    public static void BeforeAwake(Pickable pickable)
    {
      // Before Awake only the saved creator tells whether the plant was player-placed.
      Setup(pickable, PlacedByPlayer(pickable));
    }

    public static void AfterPlanted(Pickable pickable)
    {
      if (pickable == null) return;
      Setup(pickable, true);
      // SetCreator comes after Awake, so the sprout must be shown here for the current picked
      // state.
      ShowPicked(pickable, pickable.GetPicked());
    }

    private static void Setup(Pickable pickable, bool planted)
    {
      PlantPickables.Entry entry;
      if (!Wanted() || !PlantPickables.TryGet(
            pickable.name, out entry)) return;

      pickable.m_respawnTimeMinutes = PlantPickables.RegrowMinutes(entry,
        pickable.m_respawnTimeMinutes, planted,
        Runtime.Settings.PlantRegrowMinutes);

      if (planted && pickable.m_respawnTimeMinutes > 0f)
      {
        // The set is emptied as a whole past 8192 entries to bound memory; plants dropped this way
        // stop regrowing through Tick until they are set up again.
        if (s_planted.Count > 8192) s_planted.Clear();
        s_planted.Add(pickable);
      }

      /* A planted plant that regrows keeps its visual shown while picked,
       * swapping its meshes for the cut ones instead of hiding it. */
      Transform sprout = planted && pickable.m_respawnTimeMinutes > 0f
        ? pickable.transform.Find("visual") : null;
      // The sprout is used only when the plant would hide nothing else: its own object, or a hide
      // target other than "visual", leaves the normal hiding in place.
      if (sprout != null && sprout.gameObject != pickable.gameObject
        && (pickable.m_hideWhenPicked == null
          || pickable.m_hideWhenPicked == sprout.gameObject))
      {
        // Clearing the hide target keeps the game from switching the visual off on picking;
        // ShowPicked swaps the meshes instead.
        pickable.m_hideWhenPicked = null;
        sprout.gameObject.SetActive(true);

        // Setup runs both before Awake and after SetCreator on the same plant; the existing mesh
        // list is kept, so the meshes are read only once.
        if (!s_sprouts.ContainsKey(pickable))
        {
          List<(MeshFilter mesh, Mesh full, Mesh cut)> pairs =
            new List<(MeshFilter mesh, Mesh full, Mesh cut)>();
          foreach (MeshFilter filter
            in sprout.GetComponentsInChildren<MeshFilter>(true))
          {
            Mesh prefab = filter.sharedMesh;
            Mesh cut = CutMesh(prefab, filter.transform, pickable.transform);
            if (cut != null) pairs.Add((filter, prefab, cut));
          }
          if (pairs.Count > 0)
          {
            // Same bound for the sprout table: past 4096 entries it is cleared, and cleared plants
            // keep whatever mesh they show until set up again.
            if (s_sprouts.Count > 4096) s_sprouts.Clear();
            s_sprouts[pickable] = pairs;
          }
        }
      }
    }

    /* A picked plant shows its sprout, an unpicked one the full-grown
     * plant. */
    public static void ShowPicked(Pickable pickable, bool picked)
    {
      List<(MeshFilter mesh, Mesh full, Mesh cut)> pairs;
      if (!s_sprouts.TryGetValue(pickable, out pairs)) return;

      foreach ((MeshFilter mesh, Mesh full, Mesh cut) in pairs)
      {
        // A destroyed filter means the plant's object is gone; the whole entry is dropped and the
        // remaining pairs are not touched.
        if (mesh == null)
        {
          s_sprouts.Remove(pickable);
          return;
        }
        mesh.sharedMesh = picked ? cut : full;
      }
    }

    /* Twice a second the owner of a picked, planted plant lets it respawn
     * once its regrow time is up; gone plants are dropped. */
    public static void Tick()
    {
      // Returns early when nothing is planted, and otherwise limits the check to every 0.5 s of
      // game time.
      if (s_planted.Count == 0) return;
      if (Time.time < s_nextTick) return;
      if (ZNet.instance == null) return;
      s_nextTick = Time.time + 0.5f;

      long now = ZNet.instance.GetTime().Ticks;
      s_gone.Clear();
      // Gone plants are gathered in s_gone and removed after the loop, since the set cannot change
      // while it is being looped over.
      foreach (Pickable pickable in s_planted)
      {
        // Unity's overloaded null test is true for a destroyed object, so dead plants are caught
        // here.
        if (pickable == null)
        {
          s_gone.Add(pickable);
          continue;
        }
        if (!pickable.GetPicked()) continue;

        ZNetView view = s_pickView(pickable);
        if (view == null || !view.IsValid())
        {
          s_gone.Add(pickable);
          continue;
        }
        // Only the owner advances the respawn, so the networked state has a single writer.
        if (!view.IsOwner()) continue;

        double left = GrowthTimers.RegrowLeft(
          view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L), now,
          pickable.m_respawnTimeMinutes);
        // A NaN from RegrowLeft means no usable time is known, so the plant is left as it is.
        if (!double.IsNaN(left) && left <= 0.0)
        {
          s_updateRespawn?.Invoke(pickable, null);
        }
      }

      foreach (Pickable pickable in s_gone) s_planted.Remove(pickable);
    }

    public static bool MayRemove(Piece piece)
    {
      // A null piece or one not made by this hook keeps the game's own removal check.
      if (piece == null) return true;
      GameObject prefab = ZNetScene.instance?.GetPrefab(
        Utils.GetPrefabName(piece.gameObject));
      if (!s_ourPiece.Contains(prefab)) return true;
      // Whether the player placed it is passed on to the configured rule.
      return PlantPickables.CanRemove(piece.IsPlacedByPlayer());
    }
  }

  /* The recipe list is synced after both the ObjectDB and the ZNetScene
   * awake, since either may come last. */
  [HarmonyPatch]
  internal static class PlantPickablesSyncPatch
  {
    private static System.Collections.Generic.IEnumerable<MethodBase>
      TargetMethods()
    {
      foreach (MethodBase m in Reflect.Methods(typeof(ObjectDB), "Awake"))
        yield return m;
      foreach (MethodBase m in Reflect.Methods(typeof(ZNetScene), "Awake"))
        yield return m;
    }

    private static void Postfix()
    {
      try
      {
        // Either Awake may run first; Sync returns until both instances exist.
        PlantPickablesHook.Sync();
      }
      catch (Exception e)
      {
        // A failure is logged and swallowed, so the game's own Awake still finishes.
        Log.Debug.Invoke("Plant pickables: " + e.Message);
      }
    }
  }

  /* The regrow time and sprout are set up before the Pickable's Awake, and
   * the sprout is shown for its picked state after it. */
  [HarmonyPatch]
  internal static class PlantPickablesAwakePatch
  {
    private static System.Collections.Generic.IEnumerable<MethodBase>
      TargetMethods()
    {
      return Reflect.Methods(typeof(Pickable), "Awake");
    }

    private static void Prefix(Pickable __instance)
    {
      try
      {
        PlantPickablesHook.BeforeAwake(__instance);
      }
      catch (Exception e)
      {
        Log.Debug.Invoke("Plant pickables: " + e.Message);
      }
    }

    private static void Postfix(Pickable __instance)
    {
      try
      {
        PlantPickablesHook.ShowPicked(__instance, __instance.GetPicked());
      }
      catch (Exception e)
      {
        Log.Debug.Invoke("Plant pickables: " + e.Message);
      }
    }
  }

  /* A pickable that gets a creator has just been planted by a player. */
  [HarmonyPatch]
  internal static class PlantPickablesCreatorPatch
  {
    private static System.Collections.Generic.IEnumerable<MethodBase>
      TargetMethods()
    {
      return Reflect.Methods(typeof(Piece), "SetCreator");
    }

    private static void Postfix(Piece __instance)
    {
      try
      {
        // Only a real creator marks a planting; a creator of zero is ignored.
        Pickable pickable = __instance != null
          && __instance.GetCreator() != 0L
            ? __instance.GetComponent<Pickable>() : null;
        if (pickable != null) PlantPickablesHook.AfterPlanted(pickable);
      }
      catch (Exception e)
      {
        Log.Debug.Invoke("Plant pickables: " + e.Message);
      }
    }
  }

  /* Every change of the picked state swaps the sprout meshes. */
  [HarmonyPatch]
  internal static class PlantPickablesPickedPatch
  {
    private static System.Collections.Generic.IEnumerable<MethodBase>
      TargetMethods()
    {
      return Reflect.Methods(typeof(Pickable), "SetPicked");
    }

    private static void Postfix(Pickable __instance, bool picked)
    {
      try
      {
        PlantPickablesHook.ShowPicked(__instance, picked);
      }
      catch (Exception e)
      {
        Log.Debug.Invoke("Plant pickables: " + e.Message);
      }
    }
  }

  /* Whether one of the added plants may be removed follows the settings. */
  [HarmonyPatch]
  internal static class PlantPickablesRemovePatch
  {
    private static System.Collections.Generic.IEnumerable<MethodBase>
      TargetMethods()
    {
      return Reflect.Methods(typeof(Player), "CheckCanRemovePiece");
    }

    private static bool Prefix(Piece piece, ref bool __result)
    {
      try
      {
        // Returning true runs the game's own check; false skips it with a result of false.
        if (PlantPickablesHook.MayRemove(piece)) return true;
        __result = false;
        return false;
      }
      catch (Exception e)
      {
        Log.Debug.Invoke("Plant pickables: " + e.Message);
        // On an error the game's own check decides.
        return true;
      }
    }
  }
}
