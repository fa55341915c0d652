/*
 * While a pawn whose current job is marked by this mod checks whether its current toil should end
 * or fail, a flag is raised. The flag makes the game's storage validity test accept any cell in a
 * slot group owned by a storage network. The postfix and the finalizer both lower it, so the flag
 * is cleared even when the check throws.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch(typeof(JobDriver), "CheckCurrentToilEndOrFail")]
    public static class Patch_CheckCurrentToilEndOrFail
    {
        [HarmonyPrefix]
        private static void Prefix(JobDriver __instance)
        {
            if (ExtenderUtility.IsIOTMarkedJob(__instance.pawn))
            {
                IOTBypassContext.Active = true;
            }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            IOTBypassContext.Active = false;
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            IOTBypassContext.Active = false;
        }
    }

    // Allow storage placement into network-owned containers regardless of slot filters
    // while the current toil of a marked job is being checked.
    [HarmonyPatch(typeof(StoreUtility), "IsValidStorageFor")]
    public static class Patch_IsValidStorageFor
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result, IntVec3 c, Map map)
        {
            // Only a false answer given while the flag is raised is changed. A map without a
            // network manager, or a cell outside any slot group, keeps the game's answer.
            if (!IOTBypassContext.Active || __result) return;
            MapComponent_NetworkManager mapComp = map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null) return;
            SlotGroup sg = map.haulDestinationManager.SlotGroupAt(c);
            if (sg == null) return;
            if (mapComp.GetNetworkForContainer(sg.parent) != null)
            {
                __result = true;
            }
        }
    }
}
