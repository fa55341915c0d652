// Stand-in for the game's things (Verse): Thing, ThingWithComps, Building, comps, the thing
// maker, spawning and placing, and the ThingOwner containers that pawns carry things in.
using System;
using System.Collections;
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public class Thing : IExposable
    {
        public ThingDef def;
        public int stackCount = 1;
        public int thingIDNumber = -1;
        /// <summary>Forbidden things are off limits to the player's pawns.</summary>
        public bool forbidden;
        public ThingOwner holdingOwner;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;
        private Faction factionInt;

        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (mapInt == null)
                {
                    positionInt = value;
                    return;
                }
                mapInt.thingGrid.Deregister(this);
                positionInt = value;
                mapInt.thingGrid.Register(this);
            }
        }

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public virtual string LabelShort => def.label ?? def.defName;
        public virtual string Label => stackCount > 1 ? $"{LabelShort} x{stackCount}" : LabelShort;
        public string ThingID => def.defName + thingIDNumber;

        /// <summary>The thing that holds this one in a container, such as the carrying pawn.</summary>
        public Thing ParentThing => holdingOwner?.ownerThing;
        public IntVec3 PositionHeld => Spawned ? Position : ParentThing?.PositionHeld ?? IntVec3.Invalid;
        public Map MapHeld => Spawned ? Map : ParentThing?.MapHeld;
        public bool SpawnedOrAnyParentSpawned => Spawned || (ParentThing?.SpawnedOrAnyParentSpawned ?? false);

        public void SetFaction(Faction newFaction) => factionInt = newFaction;

        public virtual void PostMake()
        {
        }

        /// <summary>Enters the thing grid, then tells the storage under it that it has received the thing.</summary>
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
            map.listerThings.Add(this);
            if (def.passability == Traversability.Impassable) map.regionGrid.SetDirty();
            if (def.EverStorable(false))
                Position.GetSlotGroup(map)?.parent.Notify_ReceivedThing(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = mapInt;
            map.thingGrid.Deregister(this);
            map.listerThings.Remove(this);
            map.reservationManager.ReleaseAllForTarget(this);
            mapInt = null;
            if (def.passability == Traversability.Impassable) map.regionGrid.SetDirty();
            if (def.EverStorable(false))
                Position.GetSlotGroup(map)?.parent.Notify_LostThing(this);
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public virtual void Tick()
        {
        }

        public virtual bool CanStackWith(Thing other) => !destroyed && !other.destroyed && def == other.def && def.stackLimit > 1;

        /// <summary>Takes the whole thing out of the world or its container, or splits a new stack off.</summary>
        public virtual Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                holdingOwner?.Remove(this);
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            piece.forbidden = forbidden;
            stackCount -= count;
            return piece;
        }

        /// <summary>Moves as much of other into this stack as fits; other is destroyed once empty.</summary>
        public bool TryAbsorbStack(Thing other)
        {
            if (!CanStackWith(other)) return false;
            int moved = Math.Min(other.stackCount, def.stackLimit - stackCount);
            stackCount += moved;
            other.stackCount -= moved;
            if (other.stackCount > 0) return false;
            other.Destroy();
            return true;
        }

        public virtual string GetInspectString() => "";

        /// <summary>
        /// Only stackCount is saved, while the game's Thing.ExposeData also saves the def, the ID
        /// number and the position.
        /// </summary>
        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
        }

        public override string ToString() => $"{ThingID}({stackCount})";
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp
        {
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is T comp) return comp;
            }
            return null;
        }

        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps)
                comp.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = Map;
            base.DeSpawn(mode);
            foreach (ThingComp comp in comps)
                comp.PostDeSpawn(map, mode);
        }

        public override void Tick()
        {
            foreach (ThingComp comp in comps)
                comp.CompTick();
        }

        /// <summary>Joins the non-empty inspector lines of every comp.</summary>
        public override string GetInspectString()
        {
            var lines = new List<string>();
            foreach (ThingComp comp in comps)
            {
                string extra = comp.CompInspectStringExtra();
                if (!string.IsNullOrEmpty(extra)) lines.Add(extra);
            }
            return string.Join("\n", lines);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp comp in comps)
                comp.PostExposeData();
        }
    }

    public class Building : ThingWithComps
    {
    }

    public class Corpse : ThingWithComps
    {
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish) { }
        public virtual void PostExposeData() { }
        public virtual void CompTick() { }
        public virtual string CompInspectStringExtra() => null;
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class ThingMaker
    {
        private static int nextId;

        /// <summary>
        /// The stuff argument is ignored, so no thing made here gets a material, unlike the game's
        /// ThingMaker, which sets the stuff it is given.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = nextId++;
            (thing as ThingWithComps)?.InitializeComps();
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// wipeMode is ignored, so whatever already stands on the cell stays, while the game's
        /// GenSpawn can wipe such things first.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }

        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);
    }

    public static class GenPlace
    {
        private const int NearSearchRadius = 6;

        /// <summary>
        /// Direct places on the given cell only, merging into stacks there first. Near tries the cell
        /// and then the cells around it, nearest first.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode,
            Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4? rot = null)
        {
            thing.holdingOwner?.Remove(thing);
            if (mode == ThingPlaceMode.Direct)
                return TryPlaceDirect(thing, center, map, placedAction);

            var cells = new List<IntVec3>();
            for (int dx = -NearSearchRadius; dx <= NearSearchRadius; dx++)
                for (int dz = -NearSearchRadius; dz <= NearSearchRadius; dz++)
                    cells.Add(new IntVec3(center.x + dx, 0, center.z + dz));
            cells.Sort((a, b) => (a - center).LengthHorizontalSquared.CompareTo((b - center).LengthHorizontalSquared));
            foreach (IntVec3 c in cells)
            {
                if (!c.InBounds(map) || !map.reachability.Walkable(c)) continue;
                if (nearPlaceValidator != null && !nearPlaceValidator(c)) continue;
                if (TryPlaceDirect(thing, c, map, placedAction)) return true;
            }
            return false;
        }

        private static bool TryPlaceDirect(Thing thing, IntVec3 c, Map map, Action<Thing, int> placedAction)
        {
            if (!c.InBounds(map)) return false;
            List<Thing> things = map.thingGrid.ThingsListAt(c);
            int storable = 0;
            for (int i = things.Count - 1; i >= 0; i--)
            {
                Thing other = things[i];
                if (other.def.passability == Traversability.Impassable) return false;
                if (!other.def.EverStorable(false)) continue;
                storable++;
                int before = thing.stackCount;
                if (other.TryAbsorbStack(thing))
                {
                    placedAction?.Invoke(other, before);
                    return true;
                }
            }
            if (thing.def.EverStorable(false) && storable >= c.GetMaxItemsAllowedInCell(map)) return false;
            GenSpawn.Spawn(thing, c, map);
            placedAction?.Invoke(thing, thing.stackCount);
            return true;
        }
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        public readonly Thing ownerThing;
        private readonly List<Thing> innerList = new List<Thing>();

        public ThingOwner(Thing ownerThing)
        {
            this.ownerThing = ownerThing;
        }

        public int Count => innerList.Count;
        public Thing this[int index] => innerList[index];
        public bool Contains(Thing item) => innerList.Contains(item);

        /// <summary>Refuses spawned or already held things; merges into a held stack when allowed.</summary>
        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item == null || item.Spawned || item.holdingOwner != null || item.Destroyed) return false;
            if (canMergeWithExistingStacks)
            {
                foreach (Thing held in innerList)
                {
                    if (held.TryAbsorbStack(item)) return true;
                }
            }
            innerList.Add(item);
            item.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing item)
        {
            if (!innerList.Remove(item)) return false;
            item.holdingOwner = null;
            return true;
        }

        public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => innerList.GetEnumerator();
    }

    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        public ThingOwner(Thing ownerThing) : base(ownerThing)
        {
        }
    }
}
