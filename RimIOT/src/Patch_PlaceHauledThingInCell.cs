/*
 * Attaches an empty postfix to Toils_Haul.PlaceHauledThingInCell, so the method keeps its
 * behaviour.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch(typeof(Toils_Haul), "PlaceHauledThingInCell")]
    public static class Patch_PlaceHauledThingInCell
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
        }
    }
}
