/*
 * Replaces the pawn's drop of a carried thing when a deposit job names a network interface, so the
 * load goes into the interface's storage network instead of the plain drop. Both overloads of
 * TryDropCarriedThing are patched and feed one helper, and the overload without a count passes -1
 * to mean the whole stack. The helper limits the drop to what the network can still hold. It tries
 * the job's destination cell first, then any other network cell, and last of all drops near the
 * pawn. After a placement inside the network it also moves things a hauling mod tracks in the
 * pawn's inventory into the network.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch]
    public static class Patch_TryDropCarriedThing_Deposit_Count
    {
        /// <summary>
        /// Picks the overload by its exact parameter types, including the by-ref Thing and the
        /// callback, because TryDropCarriedThing has several overloads.
        /// </summary>
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pawn_CarryTracker), nameof(Pawn_CarryTracker.TryDropCarriedThing),
                new System.Type[] { typeof(IntVec3), typeof(int), typeof(ThingPlaceMode), typeof(Thing).MakeByRefType(), typeof(System.Action<Thing, int>) });
        }

        [HarmonyPrefix]
        private static bool Prefix(ref bool __result, Pawn_CarryTracker __instance,
            IntVec3 dropLoc, int count, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = null;
            // The helper's answer is passed on unchanged: true lets the game's drop run, false
            // means the helper has already done the drop.
            return DepositHelper.TryIntercept(ref __result, __instance, dropLoc, count, out resultingThing);
        }
    }

    [HarmonyPatch]
    public static class Patch_TryDropCarriedThing_Deposit_NoCount
    {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pawn_CarryTracker), nameof(Pawn_CarryTracker.TryDropCarriedThing),
                new System.Type[] { typeof(IntVec3), typeof(ThingPlaceMode), typeof(Thing).MakeByRefType(), typeof(System.Action<Thing, int>) });
        }

        [HarmonyPrefix]
        private static bool Prefix(ref bool __result, Pawn_CarryTracker __instance,
            IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = null;
            // -1 makes the helper drop the whole carried stack.
            return DepositHelper.TryIntercept(ref __result, __instance, dropLoc, -1, out resultingThing);
        }
    }

    internal static class DepositHelper
    {
        /// <summary>
        /// The type and method lookup runs once. puhChecked stays set even when neither type name
        /// is found, so later calls return null at once.
        /// </summary>
        private static bool puhChecked;
        private static System.Type puhCompType;
        private static MethodInfo puhGetHashSet;

        private static HashSet<Thing> GetPUHCarriedThings(Pawn pawn)
        {
            if (!puhChecked)
            {
                puhChecked = true;
                puhCompType = GenTypes.GetTypeInAnyAssembly("PickUpAndHaul.CompHauledToInventory")
                    ?? GenTypes.GetTypeInAnyAssembly("FiannsHauling.CompHauledToInventory");
                if (puhCompType != null)
                {
                    puhGetHashSet = puhCompType.GetMethod("GetHashSet");
                }
            }

            if (puhCompType == null || puhGetHashSet == null) return null;

            // Returns null when the mod's type is absent, the pawn has no such component, or
            // GetHashSet does not give a HashSet<Thing>.
            var comp = pawn.AllComps?.FirstOrDefault(c => puhCompType.IsInstanceOfType(c));
            if (comp == null) return null;

            return puhGetHashSet.Invoke(comp, null) as HashSet<Thing>;
        }

        internal static bool TryIntercept(ref bool result,
            Pawn_CarryTracker instance, IntVec3 dropLoc, int count, out Thing resultingThing)
        {
            resultingThing = null;
            Pawn pawn = instance.pawn;

            // Anything that is not a deposit job, or whose third target is not an interface, is
            // left to the game's drop.
            if (!ExtenderUtility.IsDepositScenario(pawn))
                return true;

            Job job = pawn.jobs.curJob;

            Building_Interface iface = job.targetC.Thing as Building_Interface;
            if (iface == null)
                return true;

            Thing carried = instance.CarriedThing;
            // An empty hand reports failure and skips the game's drop.
            if (carried == null)
            {
                result = false;
                return false;
            }

            IntVec3 destCell = job.targetB.Cell;
            Map map = pawn.Map;

            // A positive count is capped at the stack size; zero or -1 means the whole stack.
            // Example: count 10 of a 30 stack gives 10, and count -1 gives 30.
            int dropCount = count > 0 ? Mathf.Min(count, carried.stackCount) : carried.stackCount;

            MapComponent_NetworkManager mapComp = map.GetComponent<MapComponent_NetworkManager>();
            StorageNetwork net = mapComp?.GetNetworkFor(iface);
            int netCapacity = CalculateNetworkCapacity(carried, net, map);
            // When no network container can take any of the item, the third target is cleared and
            // the game's normal drop runs instead.
            if (netCapacity <= 0)
            {
                job.SetTarget(TargetIndex.C, LocalTargetInfo.Invalid);
                return true;
            }
            // The drop is capped by the network's free room. Example: carrying 30 with room for 20
            // splits off 20 and leaves 10 in the pawn's hands. A full drop removes the carried
            // thing from the carry container before it is placed.
            dropCount = Mathf.Min(dropCount, netCapacity);

            Thing toDrop;
            if (dropCount < carried.stackCount)
            {
                toDrop = carried.SplitOff(dropCount);
            }
            else
            {
                toDrop = carried;
                instance.innerContainer.Remove(toDrop);
            }

            // Direct placement in the job's destination cell comes first. On failure the same
            // stack is offered to any other network cell, and only then is it dropped near the
            // pawn, which still counts as a successful drop. The transfer counter and the
            // inventory unload follow only placements inside the network.
            if (GenPlace.TryPlaceThing(toDrop, destCell, map, ThingPlaceMode.Direct))
            {
                resultingThing = toDrop;
                result = true;

                if (net?.metadata != null) net.metadata.totalItemsTransferred++;

                TryUnloadInventoryToNetwork(pawn, iface, net, mapComp, map);
            }
            else
            {
                IntVec3 altCell;
                if (TryPlaceInNetwork(toDrop, net, map, out altCell))
                {
                    resultingThing = toDrop;
                    result = true;

                    if (net?.metadata != null) net.metadata.totalItemsTransferred++;

                    TryUnloadInventoryToNetwork(pawn, iface, net, mapComp, map);
                }
                else
                {
                    GenPlace.TryPlaceThing(toDrop, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                    resultingThing = toDrop;
                    result = true;
                }
            }

            // With the third target cleared, a later drop in the same job no longer finds an
            // interface there and goes to the game's drop.
            job.SetTarget(TargetIndex.C, LocalTargetInfo.Invalid);
            return false;
        }

        private static void TryUnloadInventoryToNetwork(Pawn pawn, Building_Interface iface,
            StorageNetwork net, MapComponent_NetworkManager mapComp, Map map)
        {
            // Runs only with a known network, a non-empty inventory and a non-empty set from the
            // hauling mod's component. Inventory items outside that set stay where they are.
            if (net == null || mapComp == null) return;
            if (pawn.inventory?.innerContainer == null || pawn.inventory.innerContainer.Count == 0) return;

            HashSet<Thing> puhCarried = GetPUHCarriedThings(pawn);
            if (puhCarried == null || puhCarried.Count == 0) return;

            // The set is copied because items are removed from it inside the loop. At most 8
            // stacks are placed per drop, and skipped or failed items do not count toward that
            // limit.
            var items = new List<Thing>(puhCarried);
            int placedCount = 0;
            int maxInventoryPlacements = 8;

            for (int j = 0; j < items.Count && placedCount < maxInventoryPlacements; j++)
            {
                Thing thing = items[j];
                if (thing == null || thing.Destroyed) continue;
                // Things no longer in the inventory, or never storable, are skipped.
                if (!pawn.inventory.innerContainer.Contains(thing)) continue;
                if (!thing.def.EverStorable(false)) continue;

                IntVec3 targetCell;
                int availableCap;
                if (!FindStorageCell(thing, net, map, out targetCell, out availableCap)) continue;

                int dropCount = Mathf.Min(thing.stackCount, availableCap);
                Thing toPlace;
                // A stack larger than the cell's room is split, and the remainder stays in both
                // the inventory and the tracked set. A whole stack is removed from both before it
                // is placed.
                if (dropCount < thing.stackCount)
                {
                    toPlace = thing.SplitOff(dropCount);
                }
                else
                {
                    toPlace = thing;
                    pawn.inventory.innerContainer.Remove(thing);
                    puhCarried.Remove(thing);
                }

                if (GenPlace.TryPlaceThing(toPlace, targetCell, map, ThingPlaceMode.Direct))
                {
                    placedCount++;
                    if (net.metadata != null) net.metadata.totalItemsTransferred++;
                }
                else
                {
                    // A failed placement puts the stack back into the inventory.
                    pawn.inventory.innerContainer.TryAdd(toPlace);
                }
            }
        }

        /// <summary>
        /// Returns the first cell, in the network's container order, that has room for the thing,
        /// together with that room. It skips containers whose summary marks them full, whose filter
        /// refuses the thing, or that refuse it as a haul destination.
        /// </summary>
        private static bool FindStorageCell(Thing thing, StorageNetwork net, Map map,
            out IntVec3 targetCell, out int availableCap)
        {
            targetCell = IntVec3.Invalid;
            availableCap = 0;

            foreach (ISlotGroupParent container in net.connectedContainers)
            {
                StorageNetwork.ContainerSummary sum = net.GetSummary(container);
                if (sum != null && sum.isFull) continue;

                SlotGroup sg = container.GetSlotGroup();
                if (sg == null || !sg.Settings.AllowedToAccept(thing)) continue;

                IHaulDestination haulDest = container;
                if (haulDest != null && !haulDest.Accepts(thing)) continue;

                foreach (IntVec3 cell in sg.CellsList)
                {
                    int cap = CalculateCellCapacity(thing, cell, map);
                    if (cap > 0)
                    {
                        targetCell = cell;
                        availableCap = cap;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the network for a cell that can take the thing and prefers one holding a
        /// partial stack it can merge with. The first such cell ends the search, while the first
        /// cell without one is kept as a fallback. The thing is then placed directly there, and
        /// placedCell is read from its position afterwards.
        /// </summary>
        private static bool TryPlaceInNetwork(Thing thing, StorageNetwork net, Map map, out IntVec3 placedCell)
        {
            placedCell = IntVec3.Invalid;
            if (net == null) return false;

            IntVec3 stackTarget = IntVec3.Invalid;
            IntVec3 emptyTarget = IntVec3.Invalid;
            foreach (ISlotGroupParent other in net.connectedContainers)
            {
                StorageNetwork.ContainerSummary sum = net.GetSummary(other);
                if (sum != null && sum.isFull) continue;

                SlotGroup otherSG = other.GetSlotGroup();
                if (otherSG == null) continue;
                if (!otherSG.Settings.AllowedToAccept(thing)) continue;

                IHaulDestination hd = other as IHaulDestination;
                if (hd != null && !hd.Accepts(thing)) continue;

                foreach (IntVec3 c in otherSG.CellsList)
                {
                    int capacity = CalculateCellCapacity(thing, c, map);
                    if (capacity <= 0) continue;

                    var thingsInCell = map.thingGrid.ThingsListAt(c);
                    bool hasStackable = false;
                    for (int j = 0; j < thingsInCell.Count; j++)
                    {
                        Thing t = thingsInCell[j];
                        if (t.def.EverStorable(false) && t.CanStackWith(thing) && t.stackCount < t.def.stackLimit)
                        {
                            hasStackable = true;
                            break;
                        }
                    }

                    if (hasStackable && !stackTarget.IsValid) stackTarget = c;
                    else if (!hasStackable && !emptyTarget.IsValid) emptyTarget = c;
                    if (stackTarget.IsValid) break;
                }
                if (stackTarget.IsValid) break;
            }

            IntVec3 target = stackTarget.IsValid ? stackTarget : emptyTarget;
            if (!target.IsValid) return false;

            if (GenPlace.TryPlaceThing(thing, target, map, ThingPlaceMode.Direct))
            {
                placedCell = thing.Position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds up the room of every cell in every network container whose slot group filter
        /// accepts the thing. A null network gives 0, which sends the deposit back to the game's
        /// drop.
        /// </summary>
        private static int CalculateNetworkCapacity(Thing thing, StorageNetwork net, Map map)
        {
            if (net == null) return 0;
            int capacity = 0;
            foreach (ISlotGroupParent other in net.connectedContainers)
            {
                SlotGroup otherSG = other.GetSlotGroup();
                if (otherSG == null) continue;
                if (!otherSG.Settings.AllowedToAccept(thing)) continue;
                foreach (IntVec3 c in otherSG.CellsList)
                {
                    capacity += CalculateCellCapacity(thing, c, map);
                }
            }
            return capacity;
        }

        /// <summary>
        /// Room for the thing in one cell. storableCount counts the items there whose def is ever
        /// storable. If any of them can stack with the thing and has room, the free space of those
        /// stacks is returned. Otherwise a whole stack limit is returned while that count is below
        /// the cell's item limit, else 0. Example: steel with limit 75 beside a 40 stack gives 35,
        /// and an empty cell with item limit 1 gives 75.
        /// </summary>
        private static int CalculateCellCapacity(Thing thing, IntVec3 cell, Map map)
        {
            var thingsInCell = map.thingGrid.ThingsListAt(cell);
            int cellMax = GridsUtility.GetMaxItemsAllowedInCell(cell, map);
            int storableCount = 0;
            int stackSpace = 0;
            for (int i = 0; i < thingsInCell.Count; i++)
            {
                Thing t = thingsInCell[i];
                if (!t.def.EverStorable(false)) continue;
                storableCount++;
                if (t.CanStackWith(thing) && t.stackCount < t.def.stackLimit)
                {
                    stackSpace += t.def.stackLimit - t.stackCount;
                }
            }
            if (stackSpace > 0) return stackSpace;
            if (storableCount < cellMax) return thing.def.stackLimit;
            return 0;
        }
    }
}
