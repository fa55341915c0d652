/*
 * Harmony prefix and postfix around StoreUtility.TryFindBestBetterStoreCellFor that offer cells in
 * storage-network containers to player-faction carriers. The prefix takes the first usable network
 * cell above the current priority in a network with a powered interface. It returns that cell and
 * skips vanilla unless an enabled, accepting non-network group of higher priority exists or the
 * cell cannot be reached. When vanilla runs, or even after the prefix has answered, the postfix
 * may replace the result. It does so with a network cell of at least equal priority whose
 * interface is closer than the current cell.
 */
using System.Collections.Generic;
using HarmonyLib;
using Verse;
using Verse.AI;
using RimWorld;

namespace RimIOT
{
    [HarmonyPatch(typeof(StoreUtility), nameof(StoreUtility.TryFindBestBetterStoreCellFor))]
    public static class Patch_StoreUtility_TryFindBestCellFor
    {
        [HarmonyPrefix]
        static bool Prefix(Thing t, Pawn carrier, Map map,
            StoragePriority currentPriority, Faction faction,
            ref IntVec3 foundCell, bool needAccurateResult, ref bool __result)
        {
            if (carrier == null || map == null) return true;
            if (carrier.Faction != Faction.OfPlayer) return true;

            var component = map.GetComponent<MapComponent_NetworkManager>();
            if (component == null) return true;
            var allNetworks = component.AllNetworks;
            if (allNetworks.Count == 0) return true;

            StoragePriority bestPri = StoragePriority.Unstored;
            IntVec3 bestCell = IntVec3.Invalid;
            IntVec3 pos = carrier.PositionHeld;

            for (int i = 0; i < allNetworks.Count; i++)
            {
                StorageNetwork network = allNetworks[i];
                if (network.MaxPriority <= currentPriority) continue;
                if (network.MaxPriority < bestPri) continue;

                List<ISlotGroupParent> accepting = network.GetAcceptingContainers(t.def);
                if (accepting == null || accepting.Count == 0) continue;

                // Only the existence of a powered interface matters here; its distance is
                // discarded.
                Building_Interface iface = network.FindClosestPoweredInterface(pos, carrier, out float _);
                if (iface == null) continue;

                for (int j = 0; j < accepting.Count; j++)
                {
                    ISlotGroupParent parent = accepting[j];
                    StoragePriority pri = parent.GetStoreSettings().Priority;
                    // Break rather than continue, so the containers after the first too-low one in
                    // this network's list are not examined.
                    if (pri <= currentPriority || pri < bestPri) break;

                    var summary = network.GetSummary(parent);
                    if (summary != null && summary.isFull) continue;

                    SlotGroup slotGroup = parent.GetSlotGroup();
                    if (slotGroup == null) continue;
                    if (!slotGroup.Settings.AllowedToAccept(t)) continue;
                    if (parent is IHaulDestination hd && !hd.Accepts(t)) continue;

                    foreach (IntVec3 c in slotGroup.CellsList)
                    {
                        if (carrier != null && c.IsForbidden(carrier)) continue;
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
                        // A cell is kept when it has a joinable stack or fewer storable things
                        // than its item limit; blocking rules match the other storage patch.
                        if (!foundStackable && storableCount >= c.GetMaxItemsAllowedInCell(map)) continue;

                        if (pri > bestPri) bestPri = pri;
                        bestCell = c;
                        break;
                    }

                    if (bestCell.IsValid) break;
                }

                // The first network that yields a cell ends the search, even if a later network
                // has a higher-priority container.
                if (bestCell.IsValid) break;
            }

            if (!bestCell.IsValid) return true;

            // Unlike the other storage patch, this test does not look for a good cell. Any
            // enabled, accepting, higher-priority non-network group of the faction sends the
            // search back to vanilla.
            List<SlotGroup> otherGroups = map.haulDestinationManager.AllGroupsListInPriorityOrder;
            for (int i = 0; i < otherGroups.Count; i++)
            {
                SlotGroup sg = otherGroups[i];
                if (sg.Settings.Priority <= bestPri) break;
                if (component.GetNetworkForContainer(sg.parent) != null) continue;
                if (sg.parent is Thing parentThing && parentThing.Faction != faction) continue;
                if (!sg.Settings.AllowedToAccept(t)) continue;
                if (sg.parent.HaulDestinationEnabled)
                    return true;
            }

            // Reachability is tested from where the item is when it or a holder is spawned,
            // otherwise from the carrier, with Danger.Deadly allowed.
            IntVec3 checkPos = (t.SpawnedOrAnyParentSpawned) ? t.PositionHeld : carrier.PositionHeld;
            if (!carrier.Map.reachability.CanReach(checkPos, bestCell, PathEndMode.ClosestTouch, TraverseParms.For(carrier, Danger.Deadly)))
                return true;

            foundCell = bestCell;
            __result = true;
            // Skips vanilla; the postfix below still runs on this result.
            return false;
        }

[HarmonyPostfix]
		static void Postfix(Thing t, Pawn carrier, Map map,
			StoragePriority currentPriority, Faction faction,
			ref IntVec3 foundCell, bool needAccurateResult, ref bool __result)
		{
			// 早退场景：官方系统已经找到了可用格子，但我们的 IStorage 网络
			// 可能有更高优先级或更近的存储点。如果有更好的，替换结果。
			if (carrier == null || map == null) return;
			if (carrier.Faction != Faction.OfPlayer) return;

			var component = map.GetComponent<MapComponent_NetworkManager>();
			if (component == null) return;
			var allNetworks = component.AllNetworks;
			if (allNetworks.Count == 0) return;

			IntVec3 carrierPos = carrier.PositionHeld;
			// The reference priority starts at the current priority so any network above it can
			// compete when there is no result.
			StoragePriority refPri = currentPriority;
			float bestDistSq = float.MaxValue;

			// 已有结果：计算当前结果的优先级和距离作为基准
			if (__result && foundCell.IsValid)
			{
				SlotGroup currentSg = StoreUtility.GetSlotGroup(foundCell, map);
				if (currentSg != null)
					refPri = currentSg.Settings.Priority;
				// The reference distance is the squared straight line from the item, or from the
				// carrier, to the current cell.
				bestDistSq = (t.SpawnedOrAnyParentSpawned ? t.PositionHeld : carrierPos).DistanceToSquared(foundCell);
			}

			// 扫描存储接口网络，查找更好的存储点
			for (int i = 0; i < allNetworks.Count; i++)
			{
				StorageNetwork network = allNetworks[i];
				if (network.MaxPriority <= currentPriority) continue;
				if (network.MaxPriority < refPri) continue;

				List<ISlotGroupParent> accepting = network.GetAcceptingContainers(t.def);
				if (accepting == null || accepting.Count == 0) continue;

				// The interface nearest the carrier is compared with the reference distance;
				// networks whose interface is not closer are skipped.
				Building_Interface iface = network.FindClosestPoweredInterface(carrierPos, carrier, out float ifaceDistSq);
				if (iface == null) continue;
				if (ifaceDistSq >= bestDistSq) continue;

				for (int j = 0; j < accepting.Count; j++)
				{
					ISlotGroupParent parent = accepting[j];
					StoragePriority pri = parent.GetStoreSettings().Priority;
					if (pri <= currentPriority || pri < refPri) break;

					var summary = network.GetSummary(parent);
					if (summary != null && summary.isFull) continue;

					SlotGroup slotGroup = parent.GetSlotGroup();
					if (slotGroup == null) continue;
					if (!slotGroup.Settings.AllowedToAccept(t)) continue;
					if (parent is IHaulDestination hd && !hd.Accepts(t)) continue;

					// Since the loop returns at the first good cell, this reset matters only when
					// this container yields none. Later networks then pass the distance check
					// regardless of how far their interface is.
					if (pri > refPri) { refPri = pri; bestDistSq = float.MaxValue; }

					foreach (IntVec3 c in slotGroup.CellsList)
					{
						// Uses vanilla's IsGoodStoreCell here instead of the manual cell checks
						// used in the prefix.
						if (StoreUtility.IsGoodStoreCell(c, map, t, carrier, faction))
						{
							foundCell = c;
							__result = true;
							// The first good cell wins outright; no further networks are compared.
							return;
						}
					}
				}
			}
		}
    }
}
