/*
 * Moves a pawn's path destination to the interface held in its job's target C, when that interface
 * is spawned and powered. Two cases are redirected. The first is walking to the target A thing, or
 * to its cell, when that thing sits in storage of the interface's own network. The second is
 * walking to the target B cell while carrying something. Other destinations pass through
 * unchanged.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch(typeof(Pawn_PathFollower), nameof(Pawn_PathFollower.StartPath))]
    public static class Patch_StartPath_Redirect
    {
        [HarmonyPrefix]
        private static void Prefix(Pawn ___pawn, ref LocalTargetInfo dest)
        {
            var job = ___pawn?.jobs?.curJob;
            if (job == null)
            {
                return;
            }

            if (!job.targetC.HasThing)
            {
                return;
            }

            var iface = job.targetC.Thing as Building_Interface;
            if (iface == null)
            {
                return;
            }

            if (!iface.Spawned || !iface.IsPowered)
            {
                return;
            }

            // Target A must still be spawned and stored in a slot group owned by the same network
            // as the interface.
            var target = job.targetA.Thing;
            if (target != null && target.Spawned)
            {
                var mapComp = ___pawn.Map?.GetComponent<MapComponent_NetworkManager>();
                if (mapComp != null)
                {
                    var targetSlot = StoreUtility.GetSlotGroup(target.Position, ___pawn.Map);
                    bool targetInSameNetwork = false;
                    if (targetSlot != null)
                    {
                        var targetNet = mapComp.GetNetworkForContainer(targetSlot.parent);
                        var ifaceNet = mapComp.GetNetworkFor(iface);
                        targetInSameNetwork = targetNet != null && targetNet == ifaceNet;
                    }

                    if (targetInSameNetwork)
                    {
                        if (dest.HasThing && dest.Thing == target)
                        {
                            dest = new LocalTargetInfo(iface.Position);
                            return;
                        }

                        // A cell destination that matches the item's position counts as well.
                        if (!dest.HasThing && dest.Cell == target.Position)
                        {
                            dest = new LocalTargetInfo(iface.Position);
                            return;
                        }
                    }
                }
            }

            // While carrying, a path to the target B cell is the deposit leg.
            if (___pawn.carryTracker?.CarriedThing != null)
            {
                var destCell = job.targetB.Cell;
                if (!dest.HasThing && dest.Cell == destCell)
                {
                    dest = new LocalTargetInfo(iface.Position);
                }
            }
        }
    }
}
