/*
 * Groups registered network buildings on each map into networks by a breadth-first fill over 8-way
 * adjacency. Each network claims the storage container under each of its input connectors.
 * Registering or removing a building only marks the topology dirty, and the next tick rebuilds
 * every network. A rebuild reuses an id already stored on a member node, flags connectors that
 * share a container, and sets power draw from the cable count. Every fifth tick one network is
 * visited in turn and, if it is powered, one queued item moves to the nearest usable cell in
 * higher-priority storage.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimIOT
{
    public class MapComponent_NetworkManager : MapComponent
    {
        /// <summary>
        /// Emptied and refilled on every rebuild; its order sets the round-robin order used by
        /// TickRebalance.
        /// </summary>
        private List<StorageNetwork> networks = new List<StorageNetwork>();
        /// <summary>
        /// Holds only spawned buildings that have a Comp_NetworkNode and were reached by the last
        /// rebuild.
        /// </summary>
        private Dictionary<Building, StorageNetwork> buildingToNetwork = new Dictionary<Building, StorageNetwork>();
        /// <summary>
        /// Each container maps to at most one network: the first network in build order to claim it
        /// keeps it, and later networks skip it.
        /// </summary>
        private Dictionary<ISlotGroupParent, StorageNetwork> containerToNetwork = new Dictionary<ISlotGroupParent, StorageNetwork>();
        /// <summary>
        /// The lasting set of candidate nodes. Rebuilds read it but never clear it; only MapRemoved
        /// empties it.
        /// </summary>
        private HashSet<Building> allNetworkBuildings = new HashSet<Building>();
        /// <summary>
        /// Starts true, and FinalizeInit does not clear it, so the first tick rebuilds once more
        /// after the initial build.
        /// </summary>
        private bool topologyDirty = true;

        /// <summary>
        /// Round-robin cursor into networks. It wraps to 0 once it reaches the end, which also
        /// covers the list shrinking after a rebuild.
        /// </summary>
        private int rebalanceNetIndex;
        /// <summary>
        /// With 3 networks, each network gets at most one move attempt every 15 ticks.
        /// </summary>
        private const int RebalanceTickInterval = 5;
        private int rebalanceTimer;

        /// <summary>
        /// Cleared once per rebuild, not once per network, so a building reached from an earlier
        /// seed is never used as a new seed.
        /// </summary>
        private readonly HashSet<Building> bfsVisited = new HashSet<Building>();
        private readonly Queue<Building> bfsQueue = new Queue<Building>();
        /// <summary>
        /// One entry per adapter subscribed by the last rebuild; each drops that subscription.
        /// </summary>
        private readonly List<Action> adapterUnsubscribers = new List<Action>();

        public MapComponent_NetworkManager(Map map) : base(map) { }

        /// <summary>
        /// Membership does not change until the next tick's rebuild.
        /// </summary>
        public void RegisterNetworkBuilding(Building b)
        {
            allNetworkBuildings.Add(b);
            topologyDirty = true;
        }

        /// <summary>
        /// Drops the building from the building lookup at once, so GetNetworkFor returns null
        /// before the rebuild; container claims stay until then.
        /// </summary>
        public void DeregisterNetworkBuilding(Building b)
        {
            allNetworkBuildings.Remove(b);
            buildingToNetwork.Remove(b);
            topologyDirty = true;
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            RebuildAllNetworks();
        }

        public override void MapComponentTick()
        {
            // The flag is cleared before the rebuild, and the rebuild runs before rebalancing, so
            // rebalancing never works on networks from before the change.
            if (topologyDirty)
            {
                topologyDirty = false;
                RebuildAllNetworks();
            }

            TickRebalance();
        }

        /// <summary>
        /// Throws away all networks and lookups, then rebuilds them from allNetworkBuildings.
        /// Unspawned or comp-less buildings are marked visited but are neither added nor expanded,
        /// so they break the links between their neighbours.
        /// </summary>
        private void RebuildAllNetworks()
        {
            networks.Clear();
            buildingToNetwork.Clear();
            containerToNetwork.Clear();
            bfsVisited.Clear();
            UnsubscribeAdapters();

            var registry = Current.Game.GetComponent<GameComponent_NetworkRegistry>();

            foreach (var building in allNetworkBuildings)
            {
                if (bfsVisited.Contains(building)) continue;

                var net = new StorageNetwork();
                bfsQueue.Clear();
                bfsQueue.Enqueue(building);

                while (bfsQueue.Count > 0)
                {
                    var current = bfsQueue.Dequeue();
                    // The same building can be queued twice from two neighbours; this drops the
                    // second copy.
                    if (!bfsVisited.Add(current)) continue;
                    if (!current.Spawned) continue;

                    var comp = current.TryGetComp<Comp_NetworkNode>();
                    if (comp == null) continue;

                    // A role outside these three is still mapped to the network and expanded, but
                    // it is not kept in any role list.
                    switch (comp.Props.role)
                    {
                        case NetworkNodeRole.Cable:
                            net.cables.Add(current);
                            break;
                        case NetworkNodeRole.InputConnector:
                            net.inputConnectors.Add(current);
                            break;
                        case NetworkNodeRole.Interface:
                            net.interfaces.Add(current);
                            break;
                    }

                    buildingToNetwork[current] = net;

                    foreach (var cell in current.CellsAdjacent8Way())
                    {
                        if (!cell.InBounds(map)) continue;
                        var adjThings = cell.GetThingList(map);
                        for (int i = 0; i < adjThings.Count; i++)
                        {
                            // Only registered buildings spread the fill, so an unregistered
                            // building between two cables does not join them.
                            if (adjThings[i] is Building adjBuilding &&
                                allNetworkBuildings.Contains(adjBuilding) &&
                                !bfsVisited.Contains(adjBuilding))
                            {
                                bfsQueue.Enqueue(adjBuilding);
                            }
                        }
                    }
                }

                // When two earlier networks are joined by a new cable, the id found first (cables,
                // then connectors, then interfaces) wins, and WriteNetworkIdToAll overwrites the
                // others. When a network is split, the first piece keeps its id and the others get
                // new ones.
                string netId = FindExistingNetworkId(net);

                if (string.IsNullOrEmpty(netId) || networks.Exists(n => n.networkId == netId))
                {
                    // "N" formats the GUID as 32 hex digits with no hyphens; the first 12 become
                    // the id.
                    netId = System.Guid.NewGuid().ToString("N").Substring(0, 12);
                }

                net.networkId = netId;
                WriteNetworkIdToAll(net, netId);

                // Metadata is looked up by id, so a network that keeps its id also keeps its name
                // and counters.
                if (registry != null)
                    net.metadata = registry.GetOrCreateMetadata(netId);

                // Claims the slot group whose cell holds the connector, and also any other
                // Building_Storage with a slot group on that same cell. A container already
                // claimed, by this network or an earlier one, is skipped.
                foreach (var connector in net.inputConnectors)
                {
                    var slotGroup = map.haulDestinationManager.SlotGroupAt(connector.Position);
                    if (slotGroup?.parent != null && !containerToNetwork.ContainsKey(slotGroup.parent))
                    {
                        net.connectedContainers.Add(slotGroup.parent);
                        containerToNetwork[slotGroup.parent] = net;
                    }

                    var thingsAtPos = connector.Position.GetThingList(map);
                    for (int i = 0; i < thingsAtPos.Count; i++)
                    {
                        if (thingsAtPos[i] is Building_Storage storage &&
                            storage != connector &&
                            storage.GetSlotGroup() != null &&
                            !containerToNetwork.ContainsKey(storage))
                        {
                            net.connectedContainers.Add(storage);
                            containerToNetwork[storage] = net;
                        }
                    }
                }

                foreach (var c in net.connectedContainers)
                    SubscribeAdapter(c);

                DetectConnectorConflicts(net);
                net.RebuildInterfaceCache();
                net.RebuildContainerSummaries();
                net.RebuildAcceptedContainersIndex();
                // Every connected container is queued again below, so items stored before the
                // change are checked for a better spot.
                net.MarkDirty();

                foreach (var c in net.connectedContainers)
                    net.EnqueueContainerForRebalance(c);

                networks.Add(net);
            }

            // Clears the flags set per network above. The pass below then sets the flag again for
            // every container reached by more than one connector, whether from one network or
            // several.
            foreach (var net in networks)
            {
                foreach (var ci in net.inputConnectors)
                {
                    var cip = ci.TryGetComp<Comp_InterfacePower>();
                    if (cip != null) cip.isConflicted = false;
                }
            }
            DetectCrossNetworkConflicts();

            // Every interface and connector, flagged or not, gets its draw recomputed from the
            // cable count; the conflict reaches RecalculatePowerDraw only through the component's
            // isConflicted field.
            foreach (var net in networks)
            {
                foreach (var iface in net.interfaces)
                {
                    var ip = iface.TryGetComp<Comp_InterfacePower>();
                    ip?.RecalculatePowerDraw(net.CableCount);
                }
                foreach (var ci in net.inputConnectors)
                {
                    var cip = ci.TryGetComp<Comp_InterfacePower>();
                    cip?.RecalculatePowerDraw(net.CableCount);
                }
            }

            // Metadata of networks found on no map is dropped.
            if (registry != null)
            {
                var activeIds = new HashSet<string>();
                foreach (var m in Find.Maps)
                {
                    var manager = m.GetComponent<MapComponent_NetworkManager>();
                    if (manager == null) continue;
                    foreach (var n in manager.networks) activeIds.Add(n.networkId);
                }
                registry.PruneOrphanedNetworks(activeIds);
            }
        }

        /// <summary>
        /// Routes the container's add and remove events, through its adapter, to OnItemAdded and
        /// OnItemRemoved.
        /// </summary>
        private void SubscribeAdapter(ISlotGroupParent container)
        {
            var adapter = StorageAdapterFactory.Create(container);
            Action<Thing> added = t => OnItemAdded(t, container);
            Action<Thing> removed = t => OnItemRemoved(t, container);
            adapter.Subscribe(added, removed);
            adapterUnsubscribers.Add(() => adapter.Unsubscribe(added, removed));
        }

        private void UnsubscribeAdapters()
        {
            foreach (var unsubscribe in adapterUnsubscribers) unsubscribe();
            adapterUnsubscribers.Clear();
        }

        /// <summary>
        /// Returns at once when the RimIOT_InputConnector def is not loaded. Otherwise it groups
        /// this network's connectors by the container they resolve to. For example, two connectors
        /// on one shelf are both set true, and a lone connector is set false; a connector with no
        /// container is left untouched.
        /// </summary>
        private void DetectConnectorConflicts(StorageNetwork net)
        {
            if (DefDatabase<ThingDef>.GetNamedSilentFail("RimIOT_InputConnector") == null)
                return;

            var containerConnectors = new Dictionary<ISlotGroupParent, List<Building>>();

            foreach (var connector in net.inputConnectors)
            {
                var slotGroup = map.haulDestinationManager.SlotGroupAt(connector.Position);
                ISlotGroupParent parent = slotGroup?.parent;

                // Falls back to a storage building on the same cell when no slot group parent is
                // found there.
                if (parent == null)
                {
                    var thingsAtPos = connector.Position.GetThingList(map);
                    for (int i = 0; i < thingsAtPos.Count; i++)
                    {
                        if (thingsAtPos[i] is Building_Storage storage &&
                            storage != connector &&
                            storage.GetSlotGroup() != null)
                        {
                            parent = storage;
                            break;
                        }
                    }
                }

                if (parent == null) continue;

                if (!containerConnectors.TryGetValue(parent, out var list))
                {
                    list = new List<Building>();
                    containerConnectors[parent] = list;
                }
                list.Add(connector);
            }

            foreach (var kvp in containerConnectors)
            {
                bool conflicted = kvp.Value.Count > 1;
                foreach (var connector in kvp.Value)
                {
                    var comp = connector.TryGetComp<Comp_InterfacePower>();
                    if (comp != null)
                        comp.isConflicted = conflicted;
                }
            }
        }

        /// <summary>
        /// Groups connectors from all networks by container. It only ever sets the flag to true,
        /// and only on connectors not yet flagged, and it drops their draw to 0 at once. It does
        /// not check for the connector def.
        /// </summary>
        private void DetectCrossNetworkConflicts()
        {
            var containerConnectors = new Dictionary<ISlotGroupParent, List<Building>>();

            foreach (var net in networks)
            {
                foreach (var connector in net.inputConnectors)
                {
                    var slotGroup = map.haulDestinationManager.SlotGroupAt(connector.Position);
                    ISlotGroupParent parent = slotGroup?.parent;

                    if (parent == null)
                    {
                        var thingsAtPos = connector.Position.GetThingList(map);
                        for (int i = 0; i < thingsAtPos.Count; i++)
                        {
                            if (thingsAtPos[i] is Building_Storage storage &&
                                storage != connector &&
                                storage.GetSlotGroup() != null)
                            {
                                parent = storage;
                                break;
                            }
                        }
                    }

                    if (parent == null) continue;

                    if (!containerConnectors.TryGetValue(parent, out var list))
                    {
                        list = new List<Building>();
                        containerConnectors[parent] = list;
                    }
                    // Counts each connector only once per container.
                    if (!list.Contains(connector))
                        list.Add(connector);
                }
            }

            foreach (var kvp in containerConnectors)
            {
                if (kvp.Value.Count <= 1) continue;
                foreach (var connector in kvp.Value)
                {
                    var comp = connector.TryGetComp<Comp_InterfacePower>();
                    if (comp != null && !comp.isConflicted)
                    {
                        comp.isConflicted = true;
                        comp.RecalculatePowerDraw(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no member carries an id yet, which makes the caller create a new one.
        /// </summary>
        private static string FindExistingNetworkId(StorageNetwork net)
        {
            foreach (var b in net.cables)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null && !string.IsNullOrEmpty(comp.networkId))
                    return comp.networkId;
            }
            foreach (var b in net.inputConnectors)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null && !string.IsNullOrEmpty(comp.networkId))
                    return comp.networkId;
            }
            foreach (var b in net.interfaces)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null && !string.IsNullOrEmpty(comp.networkId))
                    return comp.networkId;
            }
            return null;
        }

        /// <summary>
        /// Overwrites every member's id, so nodes coming from merged networks all agree afterwards.
        /// </summary>
        private static void WriteNetworkIdToAll(StorageNetwork net, string netId)
        {
            foreach (var b in net.cables)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null) comp.networkId = netId;
            }
            foreach (var b in net.inputConnectors)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null) comp.networkId = netId;
            }
            foreach (var b in net.interfaces)
            {
                var comp = b.TryGetComp<Comp_NetworkNode>();
                if (comp != null) comp.networkId = netId;
            }
        }

        private void TickRebalance()
        {
            if (networks.Count == 0) return;

            // The timer only runs while at least one network exists.
            rebalanceTimer++;
            if (rebalanceTimer < RebalanceTickInterval) return;
            rebalanceTimer = 0;

            if (rebalanceNetIndex >= networks.Count) rebalanceNetIndex = 0;
            var net = networks[rebalanceNetIndex];
            // The cursor moves on before the checks below, so a network with nothing to do still
            // uses up its turn.
            rebalanceNetIndex++;

            if (!net.HasPendingRebalance) return;

            if (!IsNetworkPowered(net))
            {
                // An unpowered network keeps its queue, unless its interface cache is empty, in
                // which case the queue is dropped.
                if (net.IfaceCacheCount == 0) net.ClearRebalanceQueue();
                return;
            }

            var thing = net.DequeueForRebalance();
            if (thing == null) return;

            // The item is already off the queue, so if it has left storage, or left this network's
            // containers, it is simply dropped.
            var currentSlot = thing.Position.GetSlotGroup(map);
            if (currentSlot == null) return;

            if (!net.connectedContainers.Contains(currentSlot.parent)) return;

            // When its own container would not accept it, the item is treated as Unstored, so any
            // container that allows it with a priority above Unstored qualifies.
            var currentAllowedToAccept = currentSlot.Settings.AllowedToAccept(thing);

            var currentPri = currentAllowedToAccept
                ? currentSlot.Settings.Priority
                : StoragePriority.Unstored;

            if (TryFindBetterCell(net, thing, currentPri, out var dest))
            {
                // Checks the chosen cell again with the same rules just before the move.
                if (!CanCellActuallyAccept(dest, thing)) return;

                var oldPos = thing.Position;
                // The item is despawned and then placed directly at the target cell. If placement
                // fails, it is spawned back where it was, and the counter below is not raised.
                thing.DeSpawn(DestroyMode.Vanish);
                if (!GenPlace.TryPlaceThing(thing, dest, map, ThingPlaceMode.Direct))
                {
                    GenSpawn.Spawn(thing, oldPos, map);
                    return;
                }

                if (net.metadata != null)
                    net.metadata.totalItemsRebalanced++;
            }
        }

        /// <summary>
        /// Considers only containers whose priority is strictly above currentPri, or, for Unstored,
        /// any priority other than Unstored. Only the highest such tier is kept, and finding a
        /// higher tier resets both candidate cells. Within that tier, the nearest cell holding a
        /// partial stack that can take the item beats every empty cell. For example, in the best
        /// tier a partial stack at squared distance 25 wins over an empty cell at 4.
        /// </summary>
        private bool TryFindBetterCell(StorageNetwork net, Thing t, StoragePriority currentPri, out IntVec3 dest)
        {
            dest = IntVec3.Invalid;
            float best = float.MaxValue;

            IntVec3 bestPartialCell = IntVec3.Invalid;
            float bestPartialDist = float.MaxValue;

            StoragePriority bestPri = currentPri;

            foreach (var container in net.connectedContainers)
            {
                var summary = net.GetSummary(container);
                // A container with no summary is not skipped here.
                if (summary != null && summary.isFull) continue;

                var slotGroup = container.GetSlotGroup();
                if (slotGroup == null || !slotGroup.Settings.AllowedToAccept(t)) continue;

                var priority = slotGroup.Settings.Priority;

                if (currentPri == StoragePriority.Unstored)
                {
                    if (priority == StoragePriority.Unstored) continue;
                }
                else
                {
                    if (priority <= currentPri) continue;
                }

                // bestPri starts at currentPri, so the first container that qualifies always sets
                // the tier.
                if (priority < bestPri) continue;

                if (container is IHaulDestination hauler && !hauler.Accepts(t)) continue;

                if (priority > bestPri)
                {
                    bestPri = priority;
                    dest = IntVec3.Invalid;
                    bestPartialCell = IntVec3.Invalid;
                    bestPartialDist = float.MaxValue;
                    best = float.MaxValue;
                }

                foreach (var cell in slotGroup.CellsList)
                {
                    var things = map.thingGrid.ThingsListAt(cell);
                    bool hasPassabilityBlocker = false;
                    bool hasPartialStack = false;
                    int cellItemCount = 0;

                    for (int i = 0; i < things.Count; i++)
                    {
                        var th = things[i];
                        if (th.def.EverStorable(false))
                        {
                            cellItemCount++;
                            if (th.CanStackWith(t) && th.stackCount < th.def.stackLimit)
                                hasPartialStack = true;
                        }
                        // A thing whose entityDefToBuild is not standable blocks the whole cell.
                        if (th.def.entityDefToBuild != null && th.def.entityDefToBuild.passability != Traversability.Standable)
                            hasPassabilityBlocker = true;
                    }

                    if (hasPassabilityBlocker) continue;
                    // A cell at its item limit is still usable when it holds a stack that can take
                    // the item.
                    if (!hasPartialStack && cellItemCount >= cell.GetMaxItemsAllowedInCell(map)) continue;

                    // Squared distance is enough for ranking; an offset of (3,4) gives 25.
                    float dist = (t.Position - cell).LengthHorizontalSquared;

                    if (hasPartialStack)
                    {
                        if (dist < bestPartialDist)
                        {
                            bestPartialDist = dist;
                            bestPartialCell = cell;
                        }
                    }
                    else
                    {
                        if (dist < best)
                        {
                            best = dist;
                            dest = cell;
                        }
                    }
                }
            }

            // Any partial-stack cell beats the nearest empty cell.
            if (bestPartialCell.IsValid)
            {
                dest = bestPartialCell;
                return true;
            }

            return dest.IsValid;
        }

        /// <summary>
        /// Applies the same cell rules as the scan in TryFindBetterCell. A blocker refuses the
        /// cell, a stack that can take the thing accepts it, and otherwise the cell must be below
        /// its item limit.
        /// </summary>
        private bool CanCellActuallyAccept(IntVec3 cell, Thing thing)
        {
            var things = map.thingGrid.ThingsListAt(cell);
            int itemCount = 0;
            bool hasPartialStack = false;
            for (int i = 0; i < things.Count; i++)
            {
                var th = things[i];
                if (th.def.EverStorable(false))
                {
                    itemCount++;
                    if (th.CanStackWith(thing) && th.stackCount < th.def.stackLimit)
                        hasPartialStack = true;
                }
                if (th.def.entityDefToBuild != null && th.def.entityDefToBuild.passability != Traversability.Standable)
                    return false;
            }
            if (hasPartialStack) return true;
            return itemCount < cell.GetMaxItemsAllowedInCell(map);
        }

        /// <summary>
        /// Returns null for buildings not placed in a network by the last rebuild.
        /// </summary>
        public StorageNetwork GetNetworkFor(Building building)
        {
            buildingToNetwork.TryGetValue(building, out var net);
            return net;
        }

        public StorageNetwork GetNetworkForContainer(ISlotGroupParent container)
        {
            containerToNetwork.TryGetValue(container, out var net);
            return net;
        }

        /// <summary>
        /// The live list, whose contents are replaced on each rebuild.
        /// </summary>
        public List<StorageNetwork> AllNetworks => networks;

        public void NotifyTopologyChanged() => topologyDirty = true;

        /// <summary>
        /// Ignores containers that no network has claimed. It updates the index and item count
        /// first, then queues the item only when a move could help.
        /// </summary>
        public void OnItemAdded(Thing thing, ISlotGroupParent container)
        {
            if (containerToNetwork.TryGetValue(container, out var net))
            {
                net.AddToIndex(thing);
                net.OnContainerItemDelta(container, delta: +1);

                if (!ShouldEnqueueForRebalance(net, thing, container)) return;
                net.EnqueueForRebalance(thing);
            }
        }

        /// <summary>
        /// Queues the item when the container's summary or slot group is missing, when the
        /// container would not allow the item, or when another non-full container on the network
        /// has a higher summary priority. For example, an item added to a Low shelf while an
        /// Important shelf is not full gets queued. Whether that shelf accepts the item is checked
        /// later by TryFindBetterCell.
        /// </summary>
        private bool ShouldEnqueueForRebalance(StorageNetwork net, Thing thing, ISlotGroupParent container)
        {
            var summary = net.GetSummary(container);
            if (summary == null) return true;

            var slotGroup = container.GetSlotGroup();
            if (slotGroup == null) return true;

            if (!slotGroup.Settings.AllowedToAccept(thing)) return true;

            var currentPri = summary.priority;
            foreach (var other in net.connectedContainers)
            {
                if (other == container) continue;
                var otherSummary = net.GetSummary(other);
                if (otherSummary == null || otherSummary.isFull) continue;
                if (otherSummary.priority > currentPri) return true;
            }
            return false;
        }

        public void OnItemRemoved(Thing thing, ISlotGroupParent container)
        {
            if (containerToNetwork.TryGetValue(container, out var net))
            {
                net.RemoveFromIndex(thing);
                net.OnContainerItemDelta(container, delta: -1);
            }
        }

        /// <summary>
        /// A change to priority or filter can make items movable, so summaries and the accepted
        /// index are rebuilt and every container is queued again.
        /// </summary>
        public void OnStorageSettingsChanged(ISlotGroupParent container)
        {
            if (!containerToNetwork.TryGetValue(container, out var net)) return;
            net.RebuildContainerSummaries();
            net.RebuildAcceptedContainersIndex();
            foreach (var c in net.connectedContainers)
                net.EnqueueContainerForRebalance(c);
        }

        /// <summary>
        /// Powered when the network reports a powered interface, or when any input connector's
        /// CompPowerTrader is on. A null network counts as unpowered.
        /// </summary>
        public bool IsNetworkPowered(StorageNetwork net)
        {
            if (net == null) return false;
            if (net.FindClosestPoweredInterface(IntVec3.Zero, null, out _) != null)
                return true;
            foreach (var connector in net.inputConnectors)
            {
                var comp = connector.TryGetComp<CompPowerTrader>();
                if (comp != null && comp.PowerOn) return true;
            }
            return false;
        }

        /// <summary>
        /// Empties allNetworkBuildings as well, so nothing from this map stays registered.
        /// </summary>
        public override void MapRemoved()
        {
            base.MapRemoved();
            UnsubscribeAdapters();
            networks.Clear();
            buildingToNetwork.Clear();
            containerToNetwork.Clear();
            allNetworkBuildings.Clear();
        }
    }
}
