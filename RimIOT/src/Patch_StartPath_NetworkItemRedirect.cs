/*
 * Rewrites the destination a pawn is about to path to, so that it walks to a storage network's
 * powered interface instead of to an item or storage cell. A pawn carrying something toward a cell
 * in network storage gets that network's closer interface set as job target C and as its
 * destination. For Ingest and DoBill jobs aimed at a storable item, an item already in network
 * storage only changes the walk. An item elsewhere may be swapped for a same-def item from a
 * network whose interface is closer, and the reservation and job targets move with it. Low Harmony
 * priority makes this run after the default-priority Patch_StartPath_Redirect prefix on the same
 * method.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT
{
    /// <summary>
    /// Redirects remote Ingest/DoBill item targets to the network's closest powered interface when the target is already stored in that network.
    /// Keeps vanilla haul-then-ingest and haul-then-carry-to-bill.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_PathFollower), nameof(Pawn_PathFollower.StartPath))]
    public static class Patch_StartPath_NetworkItemRedirect
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Pawn ___pawn, ref LocalTargetInfo dest)
        {
            var job = ___pawn?.jobs?.curJob;
            if (job == null)
            {
                return;
            }

            // A cell destination while carrying is a deposit route, tried only if target C is not
            // already an interface.
            if (!dest.HasThing)
            {
                if (___pawn.carryTracker?.CarriedThing != null
                    && !(job.targetC.Thing is Building_Interface))
                {
                    TryRedirectCarryToInterface(___pawn, ref dest, job);
                    // An interface in target C shows the redirect took hold; otherwise the cell
                    // destination falls through and returns later at the HasThing check.
                    if (job.targetC.Thing is Building_Interface)
                    {
                        return;
                    }
                }
            }

            var isIngest = job.def == JobDefOf.Ingest;
            var isDoBill = job.def == JobDefOf.DoBill;

            if (!isIngest && !isDoBill)
            {
                return;
            }

            // Non-tool-user eaters are left alone, since the BestFoodSourceOnMap postfix already
            // chose their food by interface distance.
            if (isIngest && Patch_BestFoodSourceOnMap.UsesNonToolUserIngestPath(___pawn))
            {
                return;
            }

            if (!dest.HasThing)
            {
                return;
            }

            var target = dest.Thing;
            if (target == null || !target.Spawned)
            {
                return;
            }

            if (!target.def.EverStorable(false))
            {
                return;
            }

            var mapComp = ___pawn.Map?.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return;
            }

            var pawnPos = ___pawn.Position;
            var map = ___pawn.Map;
            // targetDist is a squared walk estimate and is the bar every interface distance below
            // must beat.
            float targetDist = RegionDistanceUtility.EstimateWalkDistanceSq(pawnPos, target.Position, map);

            // An item already stored in a network is never swapped: only the walk may move to that
            // network's interface, and the method returns whether or not it did.
            var slotGroup = StoreUtility.GetSlotGroup(target.Position, map);
            if (slotGroup != null)
            {
                var selfNet = mapComp.GetNetworkForContainer(slotGroup.parent);
                if (selfNet != null)
                {
                    TryRedirectToInterface(___pawn, ref dest, selfNet, mapComp, pawnPos, map, targetDist, target, isIngest);
                    return;
                }
            }

            // Quick test across all networks before the per-def scan; if no powered interface is
            // closer than the target, no substitute can win.
            var networks = mapComp.AllNetworks;
            var anyIfaceCloser = false;
            for (int n = 0; n < networks.Count; n++)
            {
                if (networks[n].AnyPoweredInterfaceCloserThan(pawnPos, targetDist))
                {
                    anyIfaceCloser = true;
                    break;
                }
            }
            if (!anyIfaceCloser)
            {
                return;
            }

            for (int n = 0; n < networks.Count; n++)
            {
                var net = networks[n];
                if (!net.HasDef(target.def))
                {
                    continue;
                }

                var iface = net.FindClosestPoweredInterface(pawnPos, ___pawn, out float ifaceDist);
                if (iface == null)
                {
                    continue;
                }

                if (ifaceDist >= targetDist)
                {
                    continue;
                }

                if (!___pawn.CanReach(iface.Position, PathEndMode.OnCell, Danger.Some))
                {
                    continue;
                }

                var things = net.GetThingsOfDef(target.def);
                if (things == null)
                {
                    continue;
                }

                for (int t = 0; t < things.Count; t++)
                {
                    var thing = things[t];
                    if (thing == null || thing.Destroyed || !thing.Spawned)
                    {
                        continue;
                    }

                    if (ForbidUtility.IsForbidden(thing, ___pawn))
                    {
                        continue;
                    }

                    if (!___pawn.CanReserve(thing, 1, -1, null, false))
                    {
                        continue;
                    }

                    // For DoBill with a set count, a stack smaller than that count is passed over,
                    // so that one stack covers the job.
                    if (isDoBill && job.count > 0 && thing.stackCount < job.count)
                    {
                        continue;
                    }

                    // The pawn's reservation moves from the original item to the substitute,
                    // leaving the original free for others.
                    ___pawn.Map.reservationManager.Release(target, ___pawn, job);
                    ___pawn.Reserve(thing, job);

                    // Ingest keeps its food in target A; DoBill ingredients sit in target B and
                    // targetQueueB.
                    if (isIngest)
                    {
                        job.SetTarget(TargetIndex.A, thing);
                    }
                    else
                    {
                        job.SetTarget(TargetIndex.B, thing);
                        if (job.targetQueueB != null)
                        {
                            for (int q = 0; q < job.targetQueueB.Count; q++)
                            {
                                // The queued entry for the original is replaced and its count is
                                // clamped to the substitute's stack: a queued 10 with a 6-stack
                                // becomes 6.
                                if (job.targetQueueB[q].Thing == target)
                                {
                                    job.targetQueueB[q] = new LocalTargetInfo(thing);
                                    if (job.countQueue != null && q < job.countQueue.Count && job.countQueue[q] > thing.stackCount)
                                    {
                                        job.countQueue[q] = thing.stackCount;
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // The job keeps the substitute as its target while the pawn paths to the
                    // interface cell.
                    dest = new LocalTargetInfo(iface.Position);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves dest to the network's closest powered interface only when the squared walk
        /// estimate from the pawn is strictly below targetDist and the pawn can reach it; otherwise
        /// dest stays as passed.
        /// </summary>
        private static void TryRedirectToInterface(Pawn pawn, ref LocalTargetInfo dest, StorageNetwork net, MapComponent_NetworkManager mapComp, IntVec3 pawnPos, Map map, float targetDist, Thing target, bool isIngest)
        {
            var iface = ExtenderUtility.FindClosestPoweredInterface(pawn, net, mapComp);
            if (iface == null)
            {
                return;
            }

            if (RegionDistanceUtility.EstimateWalkDistanceSq(pawnPos, iface.Position, map) >= targetDist)
            {
                return;
            }

            if (!pawn.CanReach(iface.Position, PathEndMode.OnCell, Danger.Some))
            {
                return;
            }

            dest = new LocalTargetInfo(iface.Position);
        }

        /// <summary>
        /// Handles a carried thing bound for storage. The destination cell must lie in a slot group
        /// owned by a network whose closest powered interface is closer than the cell and
        /// reachable. On success target C is set to the interface, which the check in Prefix and
        /// IsDepositScenario read as the deposit mark.
        /// </summary>
        private static void TryRedirectCarryToInterface(Pawn pawn, ref LocalTargetInfo dest, Job curJob)
        {
            var map = pawn.Map;
            if (map == null)
            {
                return;
            }

            var destCell = dest.Cell;
            if (!destCell.IsValid || !destCell.InBounds(map))
            {
                return;
            }

            var mapComp = map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return;
            }

            var slotGroup = StoreUtility.GetSlotGroup(destCell, map);
            if (slotGroup == null)
            {
                return;
            }

            var destNet = mapComp.GetNetworkForContainer(slotGroup.parent);
            if (destNet == null)
            {
                return;
            }

            var pawnPos = pawn.Position;
            var iface = destNet.FindClosestPoweredInterface(pawnPos, pawn, out float ifaceDist);
            if (iface == null)
            {
                return;
            }

            float destDist = RegionDistanceUtility.EstimateWalkDistanceSq(pawnPos, destCell, map);
            if (ifaceDist >= destDist)
            {
                return;
            }

            if (!pawn.CanReach(iface.Position, PathEndMode.OnCell, Danger.Some))
            {
                return;
            }

            curJob.SetTarget(TargetIndex.C, iface);
            dest = new LocalTargetInfo(iface.Position);
        }
    }
}
