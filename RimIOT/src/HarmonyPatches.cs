/*
 * Applies every Harmony patch in this assembly once, at game startup.
 */
using HarmonyLib;
using Verse;

namespace RimIOT
{
    [StaticConstructorOnStartup]
    public static class HarmonyPatches
    {
        static HarmonyPatches()
        {
            new Harmony("CN.RimIOT").PatchAll();
        }
    }
}
