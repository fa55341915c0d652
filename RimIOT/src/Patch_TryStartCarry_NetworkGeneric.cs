/*
 * Makes carrying out of a storage network instant, and supplies shared network checks for the
 * other patches. The TryStartCarry prefix acts only when the item sits in storage owned by a
 * network, the pawn stands on or 8-way next to one of that network's spawned powered interfaces,
 * and the current job is not HaulToCell. In that case it splits off the amount, despawns it, adds
 * it straight to the carry container and skips vanilla. ExtenderUtility tests the current job for
 * an interface in target C, as set by Patch_HaulToStorageJob and the carry redirect, and uses it
 * to recognise retrieving from or depositing into that interface's network.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimIOT
{
    /// <summary>
    /// Generic TryStartCarry patch: makes carry instant when the pawn is already
    /// adjacent to a powered network interface and the target item is in that network.
    ///
    /// HaulToCell carries are left completely untouched.
    ///
    /// Everything outside the IOT network goes through vanilla logic.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_CarryTracker), nameof(Pawn_CarryTracker.TryStartCarry), new Type[] { typeof(Thing), typeof(int), typeof(bool) })]
    public static class Patch_TryStartCarry_NetworkGeneric
    {
        /// <summary>
        /// When the pawn is adjacent to a powered network interface and the target item
        /// is in that network, perform an instant carry (no walking/lifting job needed).
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(ref int __result, Pawn_CarryTracker __instance, Thing item, int count, bool reserve)
        {
            // Returning true hands the carry to vanilla; every case outside the network path does
            // so.
            var pawn = __instance.pawn;
            if (pawn?.Map == null)
            {
                return true;
            }

            if (item == null || item.Destroyed || !item.Spawned)
            {
                return true;
            }

            if (pawn.jobs?.curJob?.def == JobDefOf.HaulToCell)
            {
                return true;
            }

            var mapComp = pawn.Map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return true;
            }

            // The item's own storage cell decides the network, through the slot group's parent
            // container.
            var slotGroup = StoreUtility.GetSlotGroup(item.Position, pawn.Map);
            if (slotGroup == null)
            {
                return true;
            }

            var network = mapComp.GetNetworkForContainer(slotGroup.parent);
            if (network == null)
            {
                return true;
            }

            bool isAdjacentToNetworkInterface = false;
            // Entries in interfaces are cast with as, so anything that is not a Building_Interface
            // is ignored; the first spawned, powered one touching the pawn is enough.
            foreach (var building in network.interfaces)
            {
                var iface = building as Building_Interface;
                if (iface != null && iface.Spawned && iface.IsPowered
                    && pawn.Position.AdjacentTo8WayOrInside(iface.Position))
                {
                    isAdjacentToNetworkInterface = true;
                    break;
                }
            }

            if (!isAdjacentToNetworkInterface)
            {
                return true;
            }

            // A negative count means the whole stack; the amount is then capped by the stack and
            // by free carry space. A count of -1 on a 30-stack with room for 25 gives 25, leaving
            // 5 in storage.
            var countToPickup = count;
            if (countToPickup < 0)
            {
                countToPickup = item.stackCount;
            }

            countToPickup = Mathf.Min(countToPickup, item.stackCount);
            countToPickup = Mathf.Min(countToPickup, __instance.AvailableStackSpace(item.def));

            // Returning false with 0 skips vanilla and carries nothing.
            if (countToPickup <= 0)
            {
                __result = 0;
                return false;
            }

            Thing carriedThing;
            // A partial amount is split off into a new thing. Taking the whole stack moves the
            // item itself, which is still on the map and must be despawned before it can go into
            // the container.
            if (countToPickup < item.stackCount)
            {
                carriedThing = item.SplitOff(countToPickup);
            }
            else
            {
                carriedThing = item;
            }

            if (carriedThing.Spawned)
            {
                carriedThing.DeSpawn(DestroyMode.Vanish);
            }

            // The transfer counter rises by one per carry, not by the number of items. The count
            // is read before the add, which may merge the stack into one already carried.
            int carriedCount = carriedThing.stackCount;
            if (__instance.innerContainer.TryAdd(carriedThing))
            {
                __result = carriedCount;
                if (network.metadata != null)
                {
                    network.metadata.totalItemsTransferred += 1;
                }
            }
            else
            {
                // If the container refuses the thing, it is dropped near the pawn and 0 is
                // reported, and vanilla is still skipped.
                GenPlace.TryPlaceThing(carriedThing, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                __result = 0;
            }

            return false;
        }
    }

    internal static class ExtenderUtility
    {
        /// <summary>
        /// An interface in target C marks a job that was routed through the network.
        /// </summary>
        internal static bool IsIOTMarkedJob(Pawn pawn)
        {
            var job = pawn?.jobs?.curJob;
            if (job == null)
            {
                return false;
            }

            if (!job.targetC.HasThing)
            {
                return false;
            }

            return job.targetC.Thing is Building_Interface;
        }

        /// <summary>
        /// True only for a HaulToCell whose target C is a spawned, powered interface the pawn
        /// stands at, with the hauled thing spawned in storage of that same network.
        /// </summary>
        internal static bool IsRetrieveScenario(Pawn pawn, Thing haulThing)
        {
            if (pawn?.jobs?.curJob == null)
            {
                return false;
            }

            if (haulThing == null || haulThing.Destroyed)
            {
                return false;
            }

            var job = pawn.jobs.curJob;

            if (job.def != JobDefOf.HaulToCell)
            {
                return false;
            }

            if (!job.targetC.HasThing)
            {
                return false;
            }

            var iface = job.targetC.Thing as Building_Interface;
            if (iface == null)
            {
                return false;
            }

            if (!iface.Spawned || !iface.IsPowered)
            {
                return false;
            }

            if (!pawn.Position.AdjacentTo8WayOrInside(iface.Position))
            {
                return false;
            }

            if (!haulThing.Spawned)
            {
                return false;
            }

            var mapComp = pawn.Map?.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return false;
            }

            var sourceSlot = StoreUtility.GetSlotGroup(haulThing.Position, pawn.Map);
            if (sourceSlot == null)
            {
                return false;
            }

            var sourceNetwork = mapComp.GetNetworkForContainer(sourceSlot.parent);
            var ifaceNetwork = mapComp.GetNetworkFor(iface);

            return sourceNetwork != null && sourceNetwork == ifaceNetwork;
        }

        /// <summary>
        /// True for any job whose target C is a spawned, powered interface the pawn stands at while
        /// carrying something, when the target B cell is storage of that interface's network.
        /// </summary>
        internal static bool IsDepositScenario(Pawn pawn)
        {
            if (pawn?.jobs?.curJob == null)
            {
                return false;
            }

            var job = pawn.jobs.curJob;

            if (!job.targetC.HasThing)
            {
                return false;
            }

            var iface = job.targetC.Thing as Building_Interface;
            if (iface == null)
            {
                return false;
            }

            if (!iface.Spawned || !iface.IsPowered)
            {
                return false;
            }

            if (!pawn.Position.AdjacentTo8WayOrInside(iface.Position))
            {
                return false;
            }

            if (pawn.carryTracker?.CarriedThing == null)
            {
                return false;
            }

            var mapComp = pawn.Map?.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return false;
            }

            var destSlot = StoreUtility.GetSlotGroup(job.targetB.Cell, pawn.Map);
            if (destSlot == null)
            {
                return false;
            }

            var destNetwork = mapComp.GetNetworkForContainer(destSlot.parent);
            var ifaceNetwork = mapComp.GetNetworkFor(iface);

            return destNetwork != null && destNetwork == ifaceNetwork;
        }

        /// <summary>
        /// A null network gives null; otherwise the network's own lookup runs from the pawn's
        /// position and the distance is discarded.
        /// </summary>
        internal static Building_Interface FindClosestPoweredInterface(Pawn pawn, StorageNetwork net, MapComponent_NetworkManager mapComp)
        {
            if (net == null)
            {
                return null;
            }
            return net.FindClosestPoweredInterface(pawn.Position, pawn, out _);
        }
    }
}
