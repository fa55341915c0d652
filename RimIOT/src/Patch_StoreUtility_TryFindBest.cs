/*
 * Harmony prefix and postfix around StoreUtility.TryFindBestBetterStorageFor that steer hauling
 * toward containers in storage networks. When there is no carrier, the prefix only records, in a
 * thread-static field, the network of the container the item already lies in. The postfix reads
 * that field and cancels a vanilla result that would move the item within the same network without
 * raising its priority. For a player-faction carrier, the prefix looks for a network cell above
 * the current priority and skips vanilla when no better non-network group has a good cell and the
 * carrier can reach the network's powered interface. Otherwise vanilla runs, and the postfix tries
 * to beat its result on priority or on interface distance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld;

namespace RimIOT
{
    [HarmonyPatch(typeof(StoreUtility), nameof(StoreUtility.TryFindBestBetterStorageFor))]
    public static class Patch_StoreUtility_TryFindBest
    {
        /// <summary>
        /// Passes the item's network id from Prefix to Postfix of the same call; being per thread,
        /// the value set by one thread's call is not seen by another thread's postfix.
        /// </summary>
        [ThreadStatic]
        private static string _itemNetworkId = null;

        [HarmonyPrefix]
        static bool Prefix(Thing t, Pawn carrier, Map map,
            StoragePriority currentPriority, Faction faction,
            ref IntVec3 foundCell, ref IHaulDestination haulDestination,
            ref bool __result, bool needAccurateResult)
        {
            // Cleared at the start of every call so an id left from an earlier call can never
            // reach this call's postfix.
            _itemNetworkId = null;

            if (map == null) return true;

            var mapComp = map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null) return true;

            var allNetworks = mapComp.AllNetworks;
            if (allNetworks.Count == 0) return true;

            // 检测物品所属的网络
            if (carrier == null)
            {
                // Only a spawned item lying in a slot group that belongs to a network gets an id
                // recorded; every branch here returns true, so vanilla always runs for
                // carrier-less searches.
                if (t.Spawned)
                {
                    var container = StoreUtility.GetSlotGroup(t.Position, map);
                    if (container != null)
                    {
                        var itemNet = mapComp.GetNetworkForContainer(container.parent);
                        if (itemNet != null)
                        {
                            _itemNetworkId = itemNet.networkId;
                            return true;
                        }
                    }
                }
                return true;
            }

            // Non-player carriers get vanilla behaviour only.
            if (carrier.Faction != Faction.OfPlayer) return true;

            // Unstored is the lowest priority, so the first usable network container sets the bar
            // for the ones after it.
            StoragePriority bestPriority = StoragePriority.Unstored;
            ISlotGroupParent bestContainer = null;
            IntVec3 bestCell = IntVec3.Invalid;
            Building_Interface bestInterface = null;
            IntVec3 pos = carrier.PositionHeld;

            // 存储网络
            for (int i = 0; i < allNetworks.Count; i++)
            {
                StorageNetwork network = allNetworks[i];
                // A network is skipped unless its best container beats the item's current priority
                // and is not below the best found so far.
                if (network.MaxPriority <= currentPriority) continue;
                if (network.MaxPriority < bestPriority) continue;

                List<ISlotGroupParent> accepting = network.GetAcceptingContainers(t.def);
                if (accepting == null || accepting.Count == 0) continue;

                // A network with no powered interface is unusable here; the distance is not used
                // in the prefix.
                Building_Interface iface = network.FindClosestPoweredInterface(pos, carrier, out float ifaceDist);
                if (iface == null) continue;

                for (int j = 0; j < accepting.Count; j++)
                {
                    ISlotGroupParent parent = accepting[j];
                    StoragePriority pri = parent.GetStoreSettings().Priority;
                    // Break rather than continue: once one container is too low, every later
                    // container in this network's list is skipped.
                    if (pri <= currentPriority || pri < bestPriority) break;

                    var summary = network.GetSummary(parent);
                    // A missing summary does not exclude the container; only an explicit full flag
                    // does.
                    if (summary != null && summary.isFull) continue;

                    SlotGroup slotGroup = parent.GetSlotGroup();
                    if (slotGroup == null) continue;
                    if (!slotGroup.Settings.AllowedToAccept(t)) continue;
                    if (parent is IHaulDestination hd && !hd.Accepts(t)) continue;

                    IntVec3 bestCellInThis = IntVec3.Invalid;
                    // Cells the carrier may not use, cannot newly reserve, or that contain fire
                    // are skipped before the contents are examined.
                    foreach (IntVec3 c in slotGroup.CellsList)
                    {
                        if (c.IsForbidden(carrier)) continue;
                        if (!carrier.CanReserveNew(c)) continue;
                        if (c.ContainsStaticFire(map)) continue;

                        List<Thing> thingsInCell = map.thingGrid.ThingsListAt(c);
                        bool isBlocked = false;
                        bool foundStackable = false;
                        int storableCount = 0;
                        for (int k = 0; k < thingsInCell.Count; k++)
                        {
                            Thing thingIn = thingsInCell[k];
                            // A blueprint or frame of an impassable building blocks the cell.
                            if (thingIn.def.entityDefToBuild != null && thingIn.def.entityDefToBuild.passability != Traversability.Standable)
                            { isBlocked = true; break; }
                            // An impassable thing with no surface blocks the cell, except when the
                            // cell holds more than one item and that thing is itself an item.
                            if (thingIn.def.surfaceType == SurfaceType.None && thingIn.def.passability != Traversability.Standable)
                            { if (!(c.GetMaxItemsAllowedInCell(map) > 1 && thingIn.def.category == ThingCategory.Item)) { isBlocked = true; break; } }
                            // Counts storable things in the cell and notes whether one is a stack
                            // that t can still join.
                            if (thingIn.def.EverStorable(false))
                            { storableCount++; if (thingIn.CanStackWith(t) && thingIn.stackCount < thingIn.def.stackLimit) foundStackable = true; }
                        }
                        if (isBlocked) continue;
                        // A cell is usable when it has a joinable stack or a free slot. For
                        // example, with a limit of 1 and one storable thing that cannot stack with
                        // t, storableCount 1 is not below 1, so the cell is rejected.
                        if (foundStackable || storableCount < c.GetMaxItemsAllowedInCell(map))
                        {
                            bestCellInThis = c;
                            // A joinable stack ends the scan at once. Otherwise the scan goes on,
                            // so the cell kept is the last free one in CellsList order.
                            if (foundStackable) break;
                        }
                    }

                    // The first container with a usable cell is taken for this network. Because
                    // bestPriority is raised only when pri is strictly higher, a later network
                    // with a container of equal priority replaces this choice.
                    if (bestCellInThis.IsValid)
                    {
                        if (pri > bestPriority) bestPriority = pri;
                        bestContainer = parent;
                        bestCell = bestCellInThis;
                        bestInterface = iface;
                        break;
                    }
                }
            }

            if (bestContainer == null) return true;

            // 前置检查
            bool betterGroupHasGoodCell = false;
            // The loop below defers to vanilla when a non-network group of strictly higher
            // priority, belonging to the given faction, enabled and accepting t, has at least one
            // good store cell.
            List<SlotGroup> otherSlotGroups = map.haulDestinationManager.AllGroupsListInPriorityOrder;
            for (int i = 0; i < otherSlotGroups.Count; i++)
            {
                SlotGroup slotGroup = otherSlotGroups[i];
                // The list is ordered from highest priority down, so the first group not above
                // bestPriority ends the search.
                if (slotGroup.Settings.Priority <= bestPriority) break;
                if (mapComp.GetNetworkForContainer(slotGroup.parent) != null) continue;
                // Only Thing parents are faction-checked; parents that are not Things pass this
                // test.
                if (slotGroup.parent is Thing parentThing && parentThing.Faction != faction) continue;
                if (!slotGroup.parent.HaulDestinationEnabled) continue;
                if (!slotGroup.Settings.AllowedToAccept(t)) continue;
                foreach (IntVec3 c in slotGroup.CellsList)
                {
                    if (StoreUtility.IsGoodStoreCell(c, map, t, carrier, faction))
                    {
                        betterGroupHasGoodCell = true;
                        break;
                    }
                }
                if (betterGroupHasGoodCell) break;
            }
            if (betterGroupHasGoodCell) return true;

            // Reachability of the interface is checked last, after the cheaper tests have already
            // chosen a cell.
            if (!carrier.CanReach(bestInterface.Position, PathEndMode.OnCell, Danger.Some, false, false, TraverseMode.ByPawn)) return true;

            foundCell = bestCell;
            // Falls back to the slot group's parent when the container itself is not an
            // IHaulDestination.
            haulDestination = bestContainer as IHaulDestination ?? bestContainer.GetSlotGroup()?.parent;
            __result = true;
            // Returning false skips vanilla. The postfix still runs and may replace this result
            // with a closer network cell.
            return false;
        }

        /// <summary>
        /// Runs after either vanilla or the prefix's own result.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Thing t, Pawn carrier, Map map,
            StoragePriority currentPriority, Faction faction,
            ref IntVec3 foundCell, ref IHaulDestination haulDestination,
            ref bool __result, bool needAccurateResult)
        {
            // Taken and cleared at once so the id is used by this call only.
            string itemNetId = _itemNetworkId;
            _itemNetworkId = null;

            // 网络内物品检测
            if (itemNetId != null && __result && map != null)
            {
                var mapComp = map.GetComponent<MapComponent_NetworkManager>();
                if (mapComp != null)
                {
                    ISlotGroupParent destContainer = null;
                    // Prefers the destination object itself and falls back to the slot group at
                    // the found cell.
                    if (haulDestination is ISlotGroupParent ct) destContainer = ct;
                    if (destContainer == null && foundCell.IsValid)
                    {
                        var sg = StoreUtility.GetSlotGroup(foundCell, map);
                        destContainer = sg?.parent;
                    }
                    if (destContainer != null)
                    {
                        var destNet = mapComp.GetNetworkForContainer(destContainer);
                        if (destNet != null && destNet.networkId == itemNetId)
                        {
                            var destPri = destContainer.GetStoreSettings()?.Priority ?? StoragePriority.Unstored;
                            if (destPri <= currentPriority) { __result = false; foundCell = IntVec3.Invalid; haulDestination = null; }
                            return;
                        }
                    }
                }
                return;
            }

            // 正常优化流程
            if (carrier == null || map == null) return;
            if (carrier.Faction != Faction.OfPlayer) return;

            var component = map.GetComponent<MapComponent_NetworkManager>();
            if (component == null) return;
            var myNetworks = component.AllNetworks;
            if (myNetworks.Count == 0) return;

            IntVec3 pos = carrier.PositionHeld;
            // Without a vanilla result, the baseline is the current priority and an unbounded
            // distance, so any usable network cell wins.
            StoragePriority bestPri = currentPriority;
            float bestDistSq = float.MaxValue;

            if (__result)
            {
                if (haulDestination != null)
                    bestPri = haulDestination.GetStoreSettings().Priority;
                else if (foundCell.IsValid)
                {
                    SlotGroup sg = StoreUtility.GetSlotGroup(foundCell, map);
                    if (sg != null) bestPri = sg.Settings.Priority;
                }
                // The baseline distance is the estimated walk from the carrier to vanilla's cell,
                // a squared value from RegionDistanceUtility.
                if (foundCell.IsValid)
                    bestDistSq = RegionDistanceUtility.EstimateWalkDistanceSq(pos, foundCell, map);
            }

            for (int i = 0; i < myNetworks.Count; i++)
            {
                StorageNetwork network = myNetworks[i];
                if (network.MaxPriority <= currentPriority) continue;
                if (network.MaxPriority < bestPri) continue;

                List<ISlotGroupParent> accepting = network.GetAcceptingContainers(t.def);
                if (accepting == null || accepting.Count == 0) continue;

                Building_Interface closestIface = network.FindClosestPoweredInterface(pos, carrier, out float ifaceDist);
                if (closestIface == null) continue;
                // Unless the network holds a higher priority than the best so far, the interface
                // distance must beat the best so far before the more costly reachability test is
                // done.
                if (network.MaxPriority <= bestPri && ifaceDist >= bestDistSq) continue;
                if (!carrier.CanReach(closestIface.Position, PathEndMode.OnCell, Danger.Some, false, false, TraverseMode.ByPawn)) continue;

                bool foundInThisNetwork = false;

                for (int j = 0; j < accepting.Count; j++)
                {
                    ISlotGroupParent parent = accepting[j];
                    StoragePriority pri = parent.GetStoreSettings().Priority;
                    // Same break rule as the prefix: later containers in the list are skipped once
                    // one falls below the bar.
                    if (pri <= currentPriority || pri < bestPri) break;

                    var summary = network.GetSummary(parent);
                    if (summary != null && summary.isFull) continue;

                    SlotGroup slotGroup = parent.GetSlotGroup();
                    if (slotGroup == null) continue;
                    if (!slotGroup.Settings.AllowedToAccept(t)) continue;
                    if (parent is IHaulDestination hd && !hd.Accepts(t)) continue;

                    // A strictly higher priority makes distance irrelevant, so the distance bar is
                    // reset and any usable cell in this container wins.
                    if (pri > bestPri) { bestPri = pri; bestDistSq = float.MaxValue; }

                    foreach (IntVec3 c in slotGroup.CellsList)
                    {
                        if (c.IsForbidden(carrier)) continue;
                        if (!carrier.CanReserveNew(c)) continue;
                        if (c.ContainsStaticFire(map)) continue;

                        List<Thing> thingsInCell = map.thingGrid.ThingsListAt(c);
                        bool isBlocked = false;
                        bool foundStackable = false;
                        int storableCount = 0;
                        for (int k = 0; k < thingsInCell.Count; k++)
                        {
                            Thing thingIn = thingsInCell[k];
                            if (thingIn.def.entityDefToBuild != null && thingIn.def.entityDefToBuild.passability != Traversability.Standable)
                            { isBlocked = true; break; }
                            if (thingIn.def.surfaceType == SurfaceType.None && thingIn.def.passability != Traversability.Standable)
                            { if (!(c.GetMaxItemsAllowedInCell(map) > 1 && thingIn.def.category == ThingCategory.Item)) { isBlocked = true; break; } }
                            if (thingIn.def.EverStorable(false))
                            { storableCount++; if (thingIn.CanStackWith(t) && thingIn.stackCount < thingIn.def.stackLimit) foundStackable = true; }
                        }
                        if (isBlocked) continue;
                        if (!foundStackable && storableCount >= c.GetMaxItemsAllowedInCell(map)) continue;

                        // All cells of one network share ifaceDist, so halving only affects later
                        // networks. For example, a joinable stack at ifaceDist 100 records 50, and
                        // a later network of no higher priority whose interface is 80 away is
                        // then skipped at the interface-distance check.
                        float cellDist = foundStackable ? ifaceDist * 0.5f : ifaceDist;
                        if (cellDist >= bestDistSq) continue;

                        bestDistSq = cellDist;
                        foundCell = c;
                        haulDestination = parent as IHaulDestination ?? slotGroup.parent;
                        __result = true;
                        foundInThisNetwork = true;
                        // The first passing cell in CellsList order is taken, even if a joinable
                        // stack lies further along.
                        break;
                    }

                    // At most one cell is recorded per network; later networks can still replace
                    // it with a smaller distance.
                    if (foundInThisNetwork) break;
                }
            }
        }
    }
}
