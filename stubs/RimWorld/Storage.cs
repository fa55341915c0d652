// Stand-in for the game's storage (RimWorld): storage priorities and settings, the haul
// destination and slot group interfaces, storage buildings, stockpile zones, factions,
// forbidding, and StoreUtility with the store-cell searches that the mod patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public enum StoragePriority { Unstored, Low, Normal, Preferred, Important, Critical }

    public interface IStoreSettingsParent
    {
        StorageSettings GetStoreSettings();
        void Notify_SettingsChanged();
    }

    public interface IHaulDestination : IStoreSettingsParent
    {
        Map Map { get; }
        bool HaulDestinationEnabled { get; }
        bool Accepts(Thing t);
    }

    public interface ISlotGroupParent : IHaulDestination
    {
        List<IntVec3> AllSlotCellsList();
        SlotGroup GetSlotGroup();
        void Notify_ReceivedThing(Thing newItem);
        void Notify_LostThing(Thing newItem);
    }

    public class StorageSettings
    {
        public IStoreSettingsParent owner;
        public ThingFilter filter;
        private StoragePriority priority = StoragePriority.Normal;

        public StorageSettings()
        {
            filter = new ThingFilter();
        }

        public StorageSettings(IStoreSettingsParent owner) : this()
        {
            this.owner = owner;
            filter.settingsChangedCallback = () => owner.Notify_SettingsChanged();
        }

        public StoragePriority Priority
        {
            get => priority;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                priority = value;
                owner?.Notify_SettingsChanged();
            }
        }

        public bool AllowedToAccept(Thing t) => filter.Allows(t);

        public void CopyFrom(StorageSettings other)
        {
            priority = other.priority;
            filter.CopyAllowancesFrom(other.filter);
        }
    }

    public class Building_Storage : Building, ISlotGroupParent
    {
        public StorageSettings settings;
        public SlotGroup slotGroup;

        public Building_Storage()
        {
            slotGroup = new SlotGroup(this);
        }

        public bool HaulDestinationEnabled => true;

        public override void PostMake()
        {
            base.PostMake();
            settings = new StorageSettings(this);
            if (def.building?.defaultStorageSettings != null)
                settings.CopyFrom(def.building.defaultStorageSettings);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            map.haulDestinationManager.AddHaulDestination(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map.haulDestinationManager.RemoveHaulDestination(this);
            base.DeSpawn(mode);
        }

        public virtual bool Accepts(Thing t) => settings.AllowedToAccept(t);
        public StorageSettings GetStoreSettings() => settings;
        public SlotGroup GetSlotGroup() => slotGroup;
        /// <summary>
        /// In this stub only the building's own position is a storage cell, so a storage building
        /// larger than one cell stores on just that cell. The game's Building_Storage uses every
        /// cell the building covers.
        /// </summary>
        public virtual List<IntVec3> AllSlotCellsList() => new List<IntVec3> { Position };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Notify_ReceivedThing(Thing newItem)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Notify_LostThing(Thing newItem)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Notify_SettingsChanged()
        {
        }
    }

    public class Zone_Stockpile : Zone, ISlotGroupParent
    {
        public StorageSettings settings;
        public SlotGroup slotGroup;

        /// <summary>A new stockpile allows every storable def at Normal priority.</summary>
        public Zone_Stockpile()
        {
            settings = new StorageSettings(this);
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                if (def.EverStorable(false)) settings.filter.thingDefs.Add(def);
            }
            slotGroup = new SlotGroup(this);
        }

        public bool HaulDestinationEnabled => true;

        public override void PostRegister() => Map.haulDestinationManager.AddHaulDestination(this);

        public bool Accepts(Thing t) => settings.AllowedToAccept(t);
        public StorageSettings GetStoreSettings() => settings;
        public SlotGroup GetSlotGroup() => slotGroup;
        public List<IntVec3> AllSlotCellsList() => cells;
        public void Notify_ReceivedThing(Thing newItem) { }
        public void Notify_LostThing(Thing newItem) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_SettingsChanged()
        {
        }
    }

    public class Faction
    {
        private static readonly Faction ofPlayer = new Faction { name = "Player" };
        public string name;

        public static Faction OfPlayer => ofPlayer;
        public override string ToString() => name;
    }

    public static class ForbidUtility
    {
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden && pawn != null && pawn.Faction == Faction.OfPlayer;

        /// <summary>The stand-in has no allowed areas, so only cells off the pawn's map are forbidden.</summary>
        public static bool IsForbidden(this IntVec3 c, Pawn pawn) => pawn.Map == null || !c.InBounds(pawn.Map);
    }

    public static class StoreUtility
    {
        public static SlotGroup GetSlotGroup(this IntVec3 c, Map map) => map.haulDestinationManager.SlotGroupAt(c);

        public static StoragePriority CurrentStoragePriorityOf(Thing t)
        {
            SlotGroup group = t.Spawned ? t.Position.GetSlotGroup(t.Map) : null;
            return group != null && group.parent.Accepts(t) ? group.Settings.Priority : StoragePriority.Unstored;
        }

        /// <summary>
        /// A cell is free for the thing when nothing impassable stands there and it holds a stack the
        /// thing can join or fewer items than its limit. The thing itself does not count.
        /// </summary>
        public static bool NoStorageBlockersIn(IntVec3 c, Map map, Thing thing)
        {
            int items = 0;
            foreach (Thing t in c.GetThingList(map))
            {
                if (t == thing) return true;
                if (t.def.EverStorable(false))
                {
                    if (t.CanStackWith(thing) && t.stackCount < t.def.stackLimit) return true;
                    items++;
                }
                else if (t.def.passability == Traversability.Impassable)
                {
                    return false;
                }
            }
            return items < c.GetMaxItemsAllowedInCell(map);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidStorageFor(this IntVec3 c, Map map, Thing storable)
        {
            if (!NoStorageBlockersIn(c, map, storable)) return false;
            SlotGroup group = c.GetSlotGroup(map);
            return group != null && group.parent.Accepts(storable);
        }

        public static bool IsGoodStoreCell(IntVec3 c, Map map, Thing t, Pawn carrier, Faction faction)
        {
            if (carrier != null && c.IsForbidden(carrier)) return false;
            if (!c.IsValidStorageFor(map, t)) return false;
            if (carrier != null && !carrier.CanReserveNew(c)) return false;
            if (c.ContainsStaticFire(map)) return false;
            if (carrier != null)
            {
                IntVec3 from = t.SpawnedOrAnyParentSpawned ? t.PositionHeld : carrier.PositionHeld;
                if (!map.reachability.CanReach(from, c, PathEndMode.ClosestTouch, TraverseParms.For(carrier))) return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindBestBetterStorageFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction,
            out IntVec3 foundCell, out IHaulDestination haulDestination, bool needAccurateResult = true)
        {
            SlotGroup group = FindBestBetterGroupCell(t, carrier, map, currentPriority, faction, out foundCell);
            haulDestination = group?.parent;
            return group != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindBestBetterStoreCellFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction,
            out IntVec3 foundCell, bool needAccurateResult = true)
        {
            return FindBestBetterGroupCell(t, carrier, map, currentPriority, faction, out foundCell) != null;
        }

        /// <summary>
        /// Walks the slot groups from the highest priority down to just above currentPriority and,
        /// in the first priority tier that has one, takes the good store cell nearest to the thing.
        /// </summary>
        private static SlotGroup FindBestBetterGroupCell(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction, out IntVec3 foundCell)
        {
            foundCell = IntVec3.Invalid;
            SlotGroup best = null;
            float bestDist = float.MaxValue;
            StoragePriority bestPriority = StoragePriority.Unstored;
            IntVec3 from = t.SpawnedOrAnyParentSpawned ? t.PositionHeld : carrier?.PositionHeld ?? IntVec3.Zero;
            foreach (SlotGroup group in map.haulDestinationManager.AllGroupsListInPriorityOrder)
            {
                StoragePriority priority = group.Settings.Priority;
                if (priority <= currentPriority || priority < bestPriority) break;
                if (group.parent is Thing parentThing && parentThing.Faction != faction) continue;
                if (!group.parent.HaulDestinationEnabled || !group.parent.Accepts(t)) continue;
                foreach (IntVec3 c in group.CellsList)
                {
                    float dist = (from - c).LengthHorizontalSquared;
                    if (dist >= bestDist || !IsGoodStoreCell(c, map, t, carrier, faction)) continue;
                    bestDist = dist;
                    foundCell = c;
                    best = group;
                    bestPriority = priority;
                }
            }
            return best;
        }
    }

    public static class HaulAIUtility
    {
        /// <summary>A haul-to-cell job to the best better storage for the thing, or null where there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Job HaulToStorageJob(Pawn p, Thing t, bool forced = false)
        {
            StoragePriority currentPriority = StoreUtility.CurrentStoragePriorityOf(t);
            if (!StoreUtility.TryFindBestBetterStorageFor(t, p, p.Map, currentPriority, p.Faction, out IntVec3 cell, out IHaulDestination _))
                return null;
            return JobMaker.MakeJob(JobDefOf.HaulToCell, t, cell);
        }
    }
}
