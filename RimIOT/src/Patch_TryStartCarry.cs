/*
 * Takes over the pawn's pickup when the carry is part of a retrieve from the network. It moves the
 * requested part of the stack straight into the pawn's carry container and skips the game's own
 * pickup. __result is the number of items now carried, and zero means nothing was picked up.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch(typeof(Pawn_CarryTracker), nameof(Pawn_CarryTracker.TryStartCarry),
        new System.Type[] { typeof(Thing), typeof(int), typeof(bool) })]
    public static class Patch_TryStartCarry
    {
        [HarmonyPrefix]
        private static bool Prefix(ref int __result, Pawn_CarryTracker __instance,
            Thing item, int count, bool reserve)
        {
            Pawn pawn = __instance.pawn;

            if (!ExtenderUtility.IsRetrieveScenario(pawn, item))
                return true;

            if (item == null || item.Destroyed)
            {
                __result = 0;
                return false;
            }

            // A negative count asks for the whole stack, and the amount is then capped by the
            // stack size and by the space the carry tracker reports for that def. Example: count
            // -1 on a stack of 75 with room for 50 gives 50.
            int countToPickup = count;
            if (countToPickup < 0)
                countToPickup = item.stackCount;

            countToPickup = Mathf.Min(countToPickup, item.stackCount);
            countToPickup = Mathf.Min(countToPickup, __instance.AvailableStackSpace(item.def));

            if (countToPickup <= 0)
            {
                __result = 0;
                return false;
            }

            Thing thingToCarry;
            // A partial pickup splits a new stack off and leaves the rest where it lies. A full
            // pickup takes the item itself, which is despawned before it is added to the
            // container.
            if (countToPickup < item.stackCount)
                thingToCarry = item.SplitOff(countToPickup);
            else
                thingToCarry = item;

            if (thingToCarry.Spawned)
                thingToCarry.DeSpawn();

            // Read before the add, which may merge the stack into one already carried.
            int carriedCount = thingToCarry.stackCount;
            bool success = __instance.innerContainer.TryAdd(thingToCarry, true);

            if (success)
            {
                __result = carriedCount;
            }
            else
            {
                // If the container refuses the stack, it is put back on the ground near the pawn
                // and the pickup counts as zero.
                GenPlace.TryPlaceThing(thingToCarry, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                __result = 0;
            }

            // Always clear the job's C target after the pickup attempt, whether it succeeded or not.
            if (pawn.jobs?.curJob != null)
            {
                pawn.jobs.curJob.SetTarget(TargetIndex.C, LocalTargetInfo.Invalid);
            }

            return false;
        }
    }
}
