/*
 * Marks haul jobs that start or end in network storage by putting the network's closest powered
 * interface into target C; the StartPath prefixes then walk the pawn to that interface. Source and
 * destination storage are looked up through their slot groups, and a haul between two different
 * networks is left alone. The interface is set only when the route through it is estimated shorter
 * than the direct route and the pawn can reach it. When the destination is in a network and the
 * job has no count, a count is derived from free space in the destination slot group.
 */
using HarmonyLib;
using RimWorld;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimIOT
{
    /// <summary>
    /// Patches HaulAIUtility.HaulToStorageJob.
    /// When an item is hauled from or to storage in a network, and going through the
    /// closest powered network interface is shorter, the interface is set as the job's
    /// third target so the haul is routed through it.
    /// </summary>
    [HarmonyPatch(typeof(HaulAIUtility), nameof(HaulAIUtility.HaulToStorageJob))]
    public static class Patch_HaulToStorageJob
    {
        [HarmonyPostfix]
        private static void Postfix(ref Job __result, Pawn p, Thing t)
        {
            if (__result == null)
            {
                return;
            }

            if (__result.def != JobDefOf.HaulToCell)
            {
                return;
            }

            if (p?.Map == null || t?.Map == null)
            {
                return;
            }

            if (p.Faction != Faction.OfPlayer)
            {
                return;
            }

            var mapComp = p.Map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return;
            }

            var sourceSlot = StoreUtility.GetSlotGroup(t.Position, p.Map);
            StorageNetwork sourceNet = null;
            if (sourceSlot != null)
            {
                sourceNet = mapComp.GetNetworkForContainer(sourceSlot.parent);
            }

            var destPos = __result.targetB.Cell;
            var destSlot = StoreUtility.GetSlotGroup(destPos, p.Map);
            StorageNetwork destNet = null;
            if (destSlot != null)
            {
                destNet = mapComp.GetNetworkForContainer(destSlot.parent);
            }

            if (sourceNet == null && destNet == null)
            {
                return;
            }

            if (sourceNet != null && destNet != null && sourceNet != destNet)
            {
                return;
            }

            // The destination network wins when both are set; by this point they are the same
            // network.
            var evalNet = destNet ?? sourceNet;
            // For a haul into a network from outside, the interface is chosen near the item;
            // otherwise it is chosen near the pawn.
            var searchPos = sourceNet == null && destNet != null ? t.Position : p.Position;

            var closestPoweredIface = evalNet.FindClosestPoweredInterface(searchPos, p, out _);
            if (closestPoweredIface == null)
            {
                return;
            }

            var map = p.Map;

            // Source only: pawn to interface against pawn to item, both as squared estimates.
            if (sourceNet != null && destNet == null)
            {
                float ifaceDist = RegionDistanceUtility.EstimateWalkDistanceSq(p.Position, closestPoweredIface.Position, map);
                float directDist = RegionDistanceUtility.EstimateWalkDistanceSq(p.Position, t.Position, map);
                if (ifaceDist >= directDist)
                {
                    return;
                }
            }
            else if (sourceNet == null && destNet != null)
            {
                // Destination only: item to interface against item to destination, measured from
                // the item.
                float ifaceDist = RegionDistanceUtility.EstimateWalkDistanceSq(t.Position, closestPoweredIface.Position, map);
                float directDist = RegionDistanceUtility.EstimateWalkDistanceSq(t.Position, destPos, map);
                if (ifaceDist >= directDist)
                {
                    return;
                }
            }
            else
            {
                // Same network at both ends: a single linear leg to the interface against the two
                // linear legs through the item to the destination.
                float ifaceDist = RegionDistanceUtility.EstimateWalkDistanceLinear(p.Position, closestPoweredIface.Position, map);
                float directDist = RegionDistanceUtility.EstimateWalkDistanceLinear(p.Position, t.Position, map) + RegionDistanceUtility.EstimateWalkDistanceLinear(t.Position, destPos, map);
                if (ifaceDist >= directDist)
                {
                    return;
                }
            }

            if (!p.CanReach(closestPoweredIface.Position, PathEndMode.OnCell, Danger.Some))
            {
                return;
            }

            __result.SetTarget(TargetIndex.C, closestPoweredIface);

            // A count of zero or less is treated as unset and filled from the destination's free
            // space.
            if (destNet != null && __result.count <= 0)
            {
                if (destSlot != null)
                {
                    int freeSpace = 0;
                    float capacity = p.GetStatValue(StatDefOf.CarryingCapacity);
                    int stackLimit = t.def.stackLimit;
                    // stackLimit stays the def's limit when a same-def thing already lies on the
                    // destination cell; otherwise it becomes 99999, leaving free space and
                    // carrying capacity as the caps.
                    if (p.Map.thingGrid.ThingAt(destPos, t.def) != null)
                    {
                        stackLimit = t.def.stackLimit;
                    }
                    else
                    {
                        stackLimit = 99999;
                    }

                    // Sums free space over unforbidden cells, stopping once it reaches stackLimit
                    // or carrying capacity. With no existing stack, a capacity of 100 and three
                    // cells with 75 free each, the loop stops at 150 and the count becomes 150.
                    foreach (var c in destSlot.CellsList)
                    {
                        if (!c.IsForbidden(p))
                        {
                            freeSpace += c.GetItemStackSpaceLeftFor(p.Map, t.def);
                            if (freeSpace >= stackLimit)
                            {
                                break;
                            }
                            if (freeSpace >= capacity)
                            {
                                break;
                            }
                        }
                    }
                    __result.count = Mathf.Min(stackLimit, freeSpace);
                    // No free space falls back to one full stack of the def.
                    if (__result.count <= 0)
                    {
                        __result.count = t.def.stackLimit;
                    }
                }
            }
        }
    }
}
