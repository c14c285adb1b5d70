/*
 * Applies the listed Harmony patch classes one at a time. A class that throws or hooks nothing is
 * logged and skipped while the rest still load. Afterwards, Apply scans the assembly for
 * [HarmonyPatch] classes missing from the list and reports each one as never running. It returns
 * how many listed classes hooked at least one method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;

namespace IxraRio.Patches
{
    public static class PatchInstaller
    {
        /// <summary>
        /// Patch classes are applied in this order, and only listed classes are ever applied. A new
        /// patch class must be added here, or Apply reports it as never running.
        /// </summary>
        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(ContainerAwakePatch),
            typeof(AugmentScopePatch),
            typeof(SuppressScopePatch),
            typeof(CountItemsPatch),
            typeof(HaveItemPatch),
            typeof(ConsumeScopePatch),
            typeof(RemoveItemPatch),
            typeof(FreshnessPatch),
            typeof(RequirementTextPatch),
            typeof(BuildRevalidatePatch),
            typeof(OwnershipResponsePatch),
            typeof(StationFeedPatch),
            typeof(StationHoverPatch),
            typeof(ContainerHoverPatch),
            typeof(ItemTooltipPatch),
            typeof(StationFillPatch),
            typeof(SharedOpenPatch),
            typeof(SharedViewPatch),
            typeof(SharedLoadPatch),
            typeof(SharedEditPatch),
            typeof(CookingTimerPatch),
            typeof(IxraRio.Addons.FarmGridPatch),
            typeof(IxraRio.Addons.FarmGridPlantAllPatch),
            typeof(IxraRio.Addons.ShiftHarvestPatch),
            typeof(IxraRio.Addons.ObjectHealthPatch),
            typeof(IxraRio.Addons.AreaRepairPatch),
            typeof(IxraRio.Addons.PortalItemsPatch),
            typeof(IxraRio.Addons.TeleportCommandsPatch),
            typeof(IxraRio.Addons.TeleportRpcPatch),
            typeof(IxraRio.Addons.CreatureHealthPatch),
            typeof(IxraRio.Addons.EternalFiresPatch),
            typeof(IxraRio.Addons.EternalTubsPatch),
            typeof(IxraRio.Addons.SaveCommandsPatch),
            typeof(IxraRio.Addons.HoldPausePatch),
            typeof(IxraRio.Addons.PauseVoteChatPatch),
            typeof(IxraRio.Addons.RestoreOnMenuPatch),
            typeof(IxraRio.Addons.CraftSearchTemplatePatch),
            typeof(IxraRio.Addons.CraftSearchPanelPatch),
            typeof(IxraRio.Addons.CraftSearchFilterPatch),
            typeof(IxraRio.Addons.CraftSearchClosePatch),
            typeof(IxraRio.Addons.CraftSearchTickPatch),
            typeof(IxraRio.Addons.CraftSearchKeysPatch),
            typeof(IxraRio.Addons.PlantPickablesSyncPatch),
            typeof(IxraRio.Addons.PlantPickablesAwakePatch),
            typeof(IxraRio.Addons.PlantPickablesPickedPatch),
            typeof(IxraRio.Addons.PlantPickablesCreatorPatch),
            typeof(IxraRio.Addons.PlantPickablesRemovePatch),
            typeof(IxraRio.Addons.GrowthTimersPlantPatch),
            typeof(IxraRio.Addons.GrowthTimersPickablePatch),
            typeof(IxraRio.Addons.GrowthTimersTameablePatch),
            typeof(IxraRio.Addons.GrowthTimersFermenterPatch),
            typeof(IxraRio.Addons.RecycleShowPatch),
            typeof(IxraRio.Addons.RecycleDragPatch),
            typeof(IxraRio.Addons.SkipIntroPatch),
            typeof(IxraRio.Addons.SlotsRowsPatch),
            typeof(IxraRio.Addons.SlotsImportPatch),
            typeof(IxraRio.Addons.SlotsKeepOnLoadPatch),
            typeof(IxraRio.Addons.SlotsUtilityEffectsPatch),
            typeof(IxraRio.Addons.SlotsAddAtPatch),
            typeof(IxraRio.Addons.SlotsFreeSpacePatch),
            typeof(IxraRio.Addons.SlotsHaveEmptyPatch),
            typeof(IxraRio.Addons.SlotsUsedPercentagePatch),
            typeof(IxraRio.Addons.SlotsCanAddPatch),
            typeof(IxraRio.Addons.SlotsDropPatch),
            typeof(IxraRio.Addons.SlotsGuiPatch),
            typeof(IxraRio.Addons.SlotsGridPatch),
            typeof(IxraRio.Addons.SlotsEquipPatch),
            typeof(IxraRio.Addons.SlotsUnequipPatch),
            typeof(IxraRio.Addons.SlotsDeathPatch),
            typeof(IxraRio.Addons.SlotsGravePatch),
            typeof(IxraRio.Addons.SlotsGraveLoadPatch),
            typeof(IxraRio.Addons.SlotsTakeAllPatch),
            typeof(IxraRio.Addons.GraveFitPatch),
            typeof(IxraRio.Addons.SlotsStackAllPatch),
            typeof(IxraRio.Addons.SlotHotkeyInputPatch),
        };

        public static int Apply(Harmony harmony)
        {
            int applied = 0;

            foreach (Type type in PatchTypes)
            {
                try
                {
                    // Each class gets its own processor, so an exception from one class's
                    // TargetMethods, transpiler or bindings is caught below without stopping the
                    // others.
                    var processor = harmony.CreateClassProcessor(type);
                    var hooked = processor.Patch();

                    // An empty result means the class patched no method. It is logged and not
                    // counted as applied.
                    if (hooked.Count == 0)
                    {
                        Log.Error("Patch " + type.Name + " hooked into nothing; that feature is disabled.");
                        continue;
                    }

                    applied++;
                }
                catch (Exception ex)
                {
                    Log.Error(
                        "Patch " + type.Name + " could not be applied (" + ex.GetType().Name + ": " + ex.Message +
                        "). That feature is disabled; the rest of the mod keeps working.");
                }
            }

            var listed = new HashSet<Type>(PatchTypes);
            var assembly = typeof(PatchInstaller).Assembly;

            foreach (Type candidate in assembly.GetTypes())
            {
                // Only directly declared attributes are checked (inherit false). GetTypes also
                // returns nested types such as RemoveItemPatch.State, which carry no attribute and
                // so are not flagged.
                object[] attributes = candidate.GetCustomAttributes(typeof(HarmonyPatch), false);
                if (attributes.Length != 0 && !listed.Contains(candidate))
                {
                    Log.Error(
                        "Patch " + candidate.Name + " is not in PatchInstaller.PatchTypes, " +
                        "so it never runs.");
                }
            }

            // Example: if two listed classes throw and one hooks nothing, the result is the list
            // length minus 3.
            return applied;
        }
    }
}
