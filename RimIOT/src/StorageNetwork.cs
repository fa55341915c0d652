/*
 * Holds one storage network's building sets and the caches derived from them: a compact array of
 * spawned interfaces, per-container fill summaries, a rebalance queue without duplicates, a
 * priority-sorted list of accepting containers per def, and an index of stored things per def.
 * Each cache is filled by its own Rebuild method from connectedContainers or interfaces, so it
 * must be rebuilt after those sets change. Only the item index rebuilds itself lazily: MarkDirty
 * flags it, every reader calls RebuildIndexIfDirty first, and AddToIndex and RemoveFromIndex patch
 * it between rebuilds. Summaries can likewise be patched through OnContainerItemDelta.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
namespace RimIOT
{
    public class StorageNetwork
    {
        public string networkId;
        public NetworkMetadata metadata;

        public HashSet<Building> cables = new HashSet<Building>();
        public HashSet<Building> inputConnectors = new HashSet<Building>();
        public HashSet<Building> interfaces = new HashSet<Building>();
        public HashSet<ISlotGroupParent> connectedContainers = new HashSet<ISlotGroupParent>();

        public int CableCount => this.cables.Count;

        public struct InterfaceEntry
        {
            public Building_Interface building;
            public CompPowerTrader power;
            public IntVec3 position;
        }

        /// <summary>
        /// Grows but never shrinks; only the first IfaceCacheCount slots hold current entries, and
        /// later slots may keep entries from an earlier rebuild.
        /// </summary>
        private InterfaceEntry[] ifaceCache = System.Array.Empty<InterfaceEntry>();

        public int IfaceCacheCount { get; private set; }

        /// <summary>
        /// Counts spawned interfaces first so the array is reallocated at most once, then fills it
        /// in the set's iteration order, caching each power comp and position. The searches read
        /// only this array, so it must be rebuilt when interfaces change or an interface spawns,
        /// despawns or moves.
        /// </summary>
        public void RebuildInterfaceCache()
        {
            int spawnedCount = 0;
            foreach (Building b in this.interfaces)
            {
                if (b is Building_Interface && b.Spawned)
                    spawnedCount++;
            }

            if (this.ifaceCache.Length < spawnedCount)
                this.ifaceCache = new InterfaceEntry[spawnedCount];

            this.IfaceCacheCount = 0;
            foreach (Building b in this.interfaces)
            {
                if (b is not Building_Interface iface || !iface.Spawned) continue;
                this.ifaceCache[this.IfaceCacheCount++] = new InterfaceEntry
                {
                    building = iface,
                    power = iface.GetComp<CompPowerTrader>(),
                    position = iface.Position
                };
            }
        }

        /// <summary>
        /// A linear scan that keeps the smallest distance; it returns null and leaves distSq at
        /// float.MaxValue when no entry qualifies. An interface without a CompPowerTrader counts as
        /// powered. With a pawn on a map the distance is RimWorld's region-based walk estimate;
        /// otherwise it is the squared straight-line distance, e.g. 25 from (0,0,0) to (3,0,4). A
        /// null pawn also skips the forbidden check.
        /// </summary>
        public Building_Interface FindClosestPoweredInterface(IntVec3 from, Pawn pawn, out float distSq)
        {
            distSq = float.MaxValue;
            Building_Interface result = null;
            Map pawnMap = pawn?.Map;

            for (int i = 0; i < this.IfaceCacheCount; i++)
            {
                ref InterfaceEntry entry = ref this.ifaceCache[i];
                if (entry.power != null && !entry.power.PowerOn) continue;
                if (pawn != null && entry.building.IsForbidden(pawn)) continue;

                float dsq = pawnMap != null
                    ? RegionDistanceUtility.EstimateWalkDistanceSq(from, entry.position, pawnMap)
                    : (from - entry.position).LengthHorizontalSquared;

                if (dsq < distSq)
                {
                    distSq = dsq;
                    result = entry.building;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses only squared straight-line distance, skips the forbidden check and returns at the
        /// first hit. The threshold is squared, so a 10-cell radius is passed as 100, and the
        /// comparison is strict.
        /// </summary>
        public bool AnyPoweredInterfaceCloserThan(IntVec3 from, float thresholdDistSq)
        {
            for (int i = 0; i < this.IfaceCacheCount; i++)
            {
                ref InterfaceEntry entry = ref this.ifaceCache[i];
                if (entry.power != null && !entry.power.PowerOn) continue;
                if ((from - entry.position).LengthHorizontalSquared < thresholdDistSq)
                    return true;
            }
            return false;
        }

        public class ContainerSummary
        {
            public ISlotGroupParent parent;
            public StoragePriority priority;
            public int totalCells;
            public int totalCapacity;
            public int storedItemCount;
            public bool isFull;

            /// <summary>
            /// Adds each cell's item limit and counts the storable things on it. For example, two
            /// cells with a limit of 1 each and one stack on the first give totalCapacity 2,
            /// storedItemCount 1 and isFull false. A parent that is neither a Thing nor a Zone has
            /// no map, so each cell counts as capacity 1 and nothing counts as stored.
            /// </summary>
            public void Recalculate()
            {
                SlotGroup group = this.parent.GetSlotGroup();
                if (group == null)
                {
                    // Without a slot group the container reads as full, and the other fields keep
                    // their previous values.
                    this.isFull = true;
                    return;
                }

                this.priority = group.Settings.Priority;
                List<IntVec3> cells = group.CellsList;
                this.totalCells = cells.Count;
                this.storedItemCount = 0;
                this.totalCapacity = 0;

                Map map = null;
                if (this.parent is Thing thing)
                    map = thing.Map;
                else if (this.parent is Zone zone)
                    map = zone.Map;

                for (int i = 0; i < cells.Count; i++)
                {
                    IntVec3 cell = cells[i];
                    int maxCap = map != null ? cell.GetMaxItemsAllowedInCell(map) : 1;
                    this.totalCapacity += maxCap;

                    if (map != null)
                    {
                        List<Thing> things = map.thingGrid.ThingsListAt(cell);
                        for (int j = 0; j < things.Count; j++)
                        {
                            if (things[j].def.EverStorable(false))
                                this.storedItemCount++;
                        }
                    }
                }

                // Zero cells give 0 >= 0, so an empty slot group also reads as full.
                this.isFull = this.storedItemCount >= this.totalCapacity;
            }
        }

        private Dictionary<ISlotGroupParent, ContainerSummary> containerSummaries =
            new Dictionary<ISlotGroupParent, ContainerSummary>();

        /// <summary>
        /// The set mirrors the queue, so a thing is queued at most once until it is dequeued or the
        /// queue is cleared.
        /// </summary>
        private Queue<Thing> rebalanceQueue = new Queue<Thing>();
        private HashSet<Thing> rebalanceSet = new HashSet<Thing>();

        /// <summary>
        /// Discards all summaries and creates one per connected container, so containers no longer
        /// connected drop out.
        /// </summary>
        public void RebuildContainerSummaries()
        {
            this.containerSummaries.Clear();
            foreach (ISlotGroupParent container in this.connectedContainers)
            {
                ContainerSummary summary = new ContainerSummary { parent = container };
                summary.Recalculate();
                this.containerSummaries[container] = summary;
            }
        }

        /// <summary>
        /// Adjusts the cached count without recounting cells; containers without a summary are
        /// ignored. A delta of +1 on a summary at 4 of 5 makes it 5 of 5 and sets isFull.
        /// </summary>
        public void OnContainerItemDelta(ISlotGroupParent container, int delta)
        {
            if (this.containerSummaries.TryGetValue(container, out ContainerSummary summary))
            {
                summary.storedItemCount += delta;
                summary.isFull = summary.storedItemCount >= summary.totalCapacity;
            }
        }

        /// <summary>
        /// Returns null for a container without a summary, such as one connected after the last
        /// RebuildContainerSummaries.
        /// </summary>
        public ContainerSummary GetSummary(ISlotGroupParent container)
        {
            this.containerSummaries.TryGetValue(container, out ContainerSummary summary);
            return summary;
        }

        public void EnqueueForRebalance(Thing thing)
        {
            // Null or destroyed things are dropped here; unspawned ones are accepted and filtered
            // out when dequeued.
            if (thing == null || thing.Destroyed) return;

            if (this.rebalanceSet.Add(thing))
                this.rebalanceQueue.Enqueue(thing);
        }

        public void EnqueueContainerForRebalance(ISlotGroupParent container)
        {
            SlotGroup group = container?.GetSlotGroup();
            if (group == null) return;

            foreach (Thing thing in group.HeldThings)
            {
                if (thing.def.EverStorable(false))
                {
                    this.EnqueueForRebalance(thing);
                }
            }
        }

        /// <summary>
        /// Removes each thing from the set as it is dequeued, so it can be queued again. Destroyed
        /// or unspawned entries are discarded and the loop continues, returning null once the queue
        /// is empty.
        /// </summary>
        public Thing DequeueForRebalance()
        {
            while (this.rebalanceQueue.Count > 0)
            {
                Thing thing = this.rebalanceQueue.Dequeue();
                this.rebalanceSet.Remove(thing);
                if (thing != null && !thing.Destroyed && thing.Spawned)
                    return thing;
            }
            return null;
        }

        public void ClearRebalanceQueue()
        {
            this.rebalanceQueue.Clear();
            this.rebalanceSet.Clear();
        }

        /// <summary>
        /// Can be true while DequeueForRebalance still returns null, because stale entries are
        /// dropped only at dequeue.
        /// </summary>
        public bool HasPendingRebalance => this.rebalanceQueue.Count > 0;

        /// <summary>
        /// Maximum storage priority among all containers in this network.
        /// Cached — updated in <see cref="RebuildAcceptedContainersIndex"/>.
        /// </summary>
        public StoragePriority MaxPriority { get; private set; }

        private Dictionary<ThingDef, List<ISlotGroupParent>> acceptedContainersIndex =
            new Dictionary<ThingDef, List<ISlotGroupParent>>();

        /// <summary>
        /// Containers without settings or a filter are skipped and do not affect MaxPriority, which
        /// stays Unstored when none qualify.
        /// </summary>
        public void RebuildAcceptedContainersIndex()
        {
            this.acceptedContainersIndex.Clear();
            this.MaxPriority = StoragePriority.Unstored;

            if (this.connectedContainers.Count == 0)
                return;

            foreach (ISlotGroupParent container in this.connectedContainers)
            {
                StorageSettings settings = container.GetStoreSettings();
                if (settings?.filter == null)
                    continue;

                StoragePriority priority = settings.Priority;
                if (priority > this.MaxPriority)
                    this.MaxPriority = priority;

                foreach (ThingDef def in settings.filter.AllowedThingDefs)
                {
                    if (!def.EverStorable(false))
                        continue;

                    if (!this.acceptedContainersIndex.TryGetValue(def, out List<ISlotGroupParent> list))
                    {
                        list = new List<ISlotGroupParent>(4);
                        this.acceptedContainersIndex[def] = list;
                    }

                    // A linear check that keeps each container at most once per def.
                    if (!list.Contains(container))
                        list.Add(container);
                }
            }

            foreach (List<ISlotGroupParent> list in this.acceptedContainersIndex.Values)
            {
                // Comparing b to a sorts in descending order, so an Important container comes
                // before a Normal one; priorities are read again from the live settings here.
                list.Sort((a, b) =>
                    b.GetStoreSettings().Priority.CompareTo(
                        a.GetStoreSettings().Priority));
            }
        }

        /// <summary>
        /// Returns the index's own list as of the last rebuild, or null for a def no container
        /// accepts.
        /// </summary>
        public List<ISlotGroupParent> GetAcceptingContainers(ThingDef def)
        {
            this.acceptedContainersIndex.TryGetValue(def, out List<ISlotGroupParent> list);
            return list;
        }

        private Dictionary<ThingDef, List<Thing>> itemIndex = new Dictionary<ThingDef, List<Thing>>();
        /// <summary>
        /// Holds exactly the defs that have a non-empty list in itemIndex, so HasDef can test
        /// presence without touching the lists.
        /// </summary>
        private HashSet<ThingDef> defPresence = new HashSet<ThingDef>();
        private bool dirty = true;

        public void MarkDirty() => this.dirty = true;

        /// <summary>
        /// Clears the flag before rebuilding, then refills the index from each connected
        /// container's held things, keeping only storable defs.
        /// </summary>
        public void RebuildIndexIfDirty()
        {
            if (!this.dirty) return;
            this.dirty = false;

            this.itemIndex.Clear();
            this.defPresence.Clear();

            foreach (ISlotGroupParent container in this.connectedContainers)
            {
                SlotGroup group = container.GetSlotGroup();
                if (group == null)
                    continue;

                foreach (Thing thing in group.HeldThings)
                {
                    if (!thing.def.EverStorable(false))
                        continue;

                    this.AddToIndex(thing);
                }
            }
        }

        /// <summary>
        /// Keeps the index current between rebuilds and ignores duplicates. Unlike the rebuild, it
        /// does not filter by EverStorable.
        /// </summary>
        public void AddToIndex(Thing thing)
        {
            if (!this.itemIndex.TryGetValue(thing.def, out List<Thing> list))
            {
                list = new List<Thing>();
                this.itemIndex[thing.def] = list;
            }
            if (!list.Contains(thing))
                list.Add(thing);

            this.defPresence.Add(thing.def);
        }

        /// <summary>
        /// Drops the def entirely once its last thing is removed, keeping defPresence in step; a
        /// thing that is not indexed changes nothing.
        /// </summary>
        public void RemoveFromIndex(Thing thing)
        {
            if (this.itemIndex.TryGetValue(thing.def, out List<Thing> list))
            {
                list.Remove(thing);
                if (list.Count == 0)
                {
                    this.itemIndex.Remove(thing.def);
                    this.defPresence.Remove(thing.def);
                }
            }
        }

        public bool HasDef(ThingDef def)
        {
            if (this.dirty) this.RebuildIndexIfDirty();
            return this.defPresence.Contains(def);
        }

        /// <summary>
        /// Scans the present defs rather than the things, so the cost depends on the number of
        /// distinct defs.
        /// </summary>
        public bool HasAnyMatchingDef(ThingFilter filter)
        {
            if (this.dirty) this.RebuildIndexIfDirty();
            foreach (ThingDef def in this.defPresence)
            {
                if (filter.Allows(def))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the live list or null; a later rebuild replaces it with a new list.
        /// </summary>
        public List<Thing> GetThingsOfDef(ThingDef def)
        {
            this.RebuildIndexIfDirty();
            this.itemIndex.TryGetValue(def, out var list);
            return list;
        }

        public IEnumerable<KeyValuePair<ThingDef, List<Thing>>> AllIndexedItems
        {
            get
            {
                this.RebuildIndexIfDirty();
                return this.itemIndex;
            }
        }

        /// <summary>
        /// Picks the thing nearest by squared straight-line distance among those whose def passes
        /// the filter and that are spawned, not forbidden to the pawn and reservable by it. It
        /// returns null when none qualify, and on a tie the first thing found wins.
        /// </summary>
        public Thing FindBestThingFor(ThingFilter filter, Pawn pawn, IntVec3 relativeTo)
        {
            this.RebuildIndexIfDirty();
            Thing best = null;
            float bestDist = float.MaxValue;
            foreach (KeyValuePair<ThingDef, List<Thing>> item in this.itemIndex)
            {
                if (!filter.Allows(item.Key))
                    continue;
                foreach (Thing t in item.Value)
                {
                    if (t != null && !t.Destroyed && t.Spawned && !t.IsForbidden(pawn) &&
                        pawn.CanReserve(t))
                    {
                        float d = (relativeTo - t.Position).LengthHorizontalSquared;
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = t;
                        }
                    }
                }
            }
            return best;
        }
    }
}
