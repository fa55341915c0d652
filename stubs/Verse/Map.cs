// Stand-in for the game's map and game objects (Verse): the map with its thing grid, haul
// destinations, zones, regions, reachability and reservations; map and game components created
// by reflection for every subclass, as the game does; the game with its ticks and saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Map
    {
        private readonly IntVec3 size;
        public ThingGrid thingGrid;
        public HaulDestinationManager haulDestinationManager;
        public ZoneManager zoneManager;
        public RegionGrid regionGrid;
        public Reachability reachability;
        public ReservationManager reservationManager;
        public PowerNetManager powerNetManager;
        public ListerThings listerThings = new ListerThings();
        public List<MapComponent> components = new List<MapComponent>();

        public Map(IntVec3 size)
        {
            this.size = size;
            thingGrid = new ThingGrid(this);
            haulDestinationManager = new HaulDestinationManager(this);
            zoneManager = new ZoneManager(this);
            regionGrid = new RegionGrid(this);
            reachability = new Reachability(this);
            reservationManager = new ReservationManager();
            powerNetManager = new PowerNetManager(this);
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract))
                components.Add((MapComponent)Activator.CreateInstance(type, this));
        }

        public IntVec3 Size => size;
        public int CellIndex(IntVec3 c) => c.z * size.x + c.x;

        public T GetComponent<T>() where T : MapComponent
        {
            foreach (MapComponent comp in components)
            {
                if (comp is T found) return found;
            }
            return null;
        }

        public void FinalizeInit()
        {
            foreach (MapComponent comp in components)
                comp.FinalizeInit();
        }

        /// <summary>
        /// This stub ticks every spawned thing on each call whatever its tickerType, unlike the
        /// game, which ticks Normal things every tick and Rare and Long things only at their longer
        /// intervals.
        /// </summary>
        public void MapTick()
        {
            powerNetManager.PowerNetsTick();
            foreach (Thing thing in listerThings.AllThings.ToList())
            {
                if (thing.Spawned) thing.Tick();
            }
            foreach (MapComponent comp in components)
                comp.MapComponentTick();
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public void Add(Thing t) => AllThings.Add(t);
        public void Remove(Thing t) => AllThings.Remove(t);
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        public MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void MapRemoved() { }
        public virtual void ExposeData() { }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public List<GameComponent> components = new List<GameComponent>();
        private List<Map> maps = new List<Map>();
        private int savedTicks;

        public Game()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public List<Map> Maps => maps;

        public T GetComponent<T>() where T : GameComponent
        {
            foreach (GameComponent comp in components)
            {
                if (comp is T found) return found;
            }
            return null;
        }

        public void AddMap(Map map) => maps.Add(map);

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving) savedTicks = tickManager.TicksGame;
            Scribe_Values.Look(ref savedTicks, "ticksGame");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }

        public int SavedTicks => savedTicks;
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string filePath)
        {
            Game game = Current.Game;
            Scribe.saver.InitSaving(filePath, "savegame");
            Scribe_Deep.Look(ref game, "game");
            Scribe.saver.FinalizeSaving();
        }

        /// <summary>Loads the saved game components into a new game, which becomes the current one.</summary>
        public static Game LoadGame(string filePath)
        {
            Game game = null;
            Scribe.loader.InitLoading(filePath);
            Scribe_Deep.Look(ref game, "game");
            Scribe.loader.FinalizeLoading();
            Current.Game = game;
            return game;
        }
    }

    public class ThingGrid
    {
        private readonly Map map;
        private readonly List<Thing>[] thingGrid;

        public ThingGrid(Map map)
        {
            this.map = map;
            thingGrid = new List<Thing>[map.Size.x * map.Size.z];
            for (int i = 0; i < thingGrid.Length; i++)
                thingGrid[i] = new List<Thing>();
        }

        public void Register(Thing t) => RegisterInCell(t, t.Position);
        public void Deregister(Thing t) => DeregisterInCell(t, t.Position);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterInCell(Thing t, IntVec3 c)
        {
            if (c.InBounds(map)) thingGrid[map.CellIndex(c)].Add(t);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeregisterInCell(Thing t, IntVec3 c)
        {
            if (c.InBounds(map)) thingGrid[map.CellIndex(c)].Remove(t);
        }

        /// <summary>
        /// An out-of-bounds cell gives a new empty list with no message in this stub, unlike the
        /// game, which also logs an error.
        /// </summary>
        public List<Thing> ThingsListAt(IntVec3 c) => c.InBounds(map) ? thingGrid[map.CellIndex(c)] : new List<Thing>();

        public Thing ThingAt(IntVec3 c, ThingDef def) => ThingsListAt(c).FirstOrDefault(t => t.def == def);
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);

        /// <summary>The largest item limit among the buildings on the cell; 1 where there is none.</summary>
        public static int GetMaxItemsAllowedInCell(this IntVec3 c, Map map)
        {
            int max = 1;
            foreach (Thing t in c.GetThingList(map))
            {
                if (t.def.building != null && t.def.building.maxItemsInCell > max)
                    max = t.def.building.maxItemsInCell;
            }
            return max;
        }

        /// <summary>Room left in the cell's stacks of the def plus a full stack for each free item slot.</summary>
        public static int GetItemStackSpaceLeftFor(this IntVec3 c, Map map, ThingDef itemDef)
        {
            int space = 0;
            int items = 0;
            foreach (Thing t in c.GetThingList(map))
            {
                if (!t.def.EverStorable(false)) continue;
                items++;
                if (t.def == itemDef) space += itemDef.stackLimit - t.stackCount;
            }
            return space + Math.Max(0, c.GetMaxItemsAllowedInCell(map) - items) * itemDef.stackLimit;
        }

        /// <summary>
        /// A cell counts as on fire here only by a thing whose defName is "Fire", unlike the game,
        /// which looks for Fire instances that are not attached to another thing.
        /// </summary>
        public static bool ContainsStaticFire(this IntVec3 c, Map map) => c.GetThingList(map).Any(t => t.def.defName == "Fire");
    }

    public class ZoneManager
    {
        public readonly Map map;
        public readonly List<Zone> allZones = new List<Zone>();

        public ZoneManager(Map map)
        {
            this.map = map;
        }

        public void RegisterZone(Zone zone)
        {
            allZones.Add(zone);
            zone.zoneManager = this;
            zone.PostRegister();
        }
    }

    public abstract class Zone
    {
        public string label;
        public List<IntVec3> cells = new List<IntVec3>();
        public ZoneManager zoneManager;

        public Map Map => zoneManager?.map;

        public void AddCell(IntVec3 c) => cells.Add(c);
        public virtual void PostRegister() { }
    }

    public class SlotGroup
    {
        public ISlotGroupParent parent;

        public SlotGroup(ISlotGroupParent parent)
        {
            this.parent = parent;
        }

        public StorageSettings Settings => parent.GetStoreSettings();
        public List<IntVec3> CellsList => parent.AllSlotCellsList();

        public IEnumerable<Thing> HeldThings
        {
            get
            {
                Map map = parent.Map;
                if (map == null) yield break;
                foreach (IntVec3 c in CellsList)
                {
                    List<Thing> things = map.thingGrid.ThingsListAt(c);
                    for (int i = 0; i < things.Count; i++)
                    {
                        if (things[i].def.EverStorable(false)) yield return things[i];
                    }
                }
            }
        }
    }

    public class HaulDestinationManager
    {
        private readonly Map map;
        private readonly List<IHaulDestination> allHaulDestinations = new List<IHaulDestination>();
        private readonly List<SlotGroup> allGroups = new List<SlotGroup>();
        private readonly SlotGroup[] groupGrid;

        public HaulDestinationManager(Map map)
        {
            this.map = map;
            groupGrid = new SlotGroup[map.Size.x * map.Size.z];
        }

        /// <summary>Every slot group, the highest storage priority first.</summary>
        public List<SlotGroup> AllGroupsListInPriorityOrder => allGroups.OrderByDescending(g => g.Settings.Priority).ToList();

        public SlotGroup SlotGroupAt(IntVec3 loc) => loc.InBounds(map) ? groupGrid[map.CellIndex(loc)] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddHaulDestination(IHaulDestination haulDestination)
        {
            allHaulDestinations.Add(haulDestination);
            if (!(haulDestination is ISlotGroupParent parent)) return;
            SlotGroup group = parent.GetSlotGroup();
            allGroups.Add(group);
            foreach (IntVec3 c in group.CellsList)
                groupGrid[map.CellIndex(c)] = group;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveHaulDestination(IHaulDestination haulDestination)
        {
            allHaulDestinations.Remove(haulDestination);
            if (!(haulDestination is ISlotGroupParent parent)) return;
            SlotGroup group = parent.GetSlotGroup();
            allGroups.Remove(group);
            foreach (IntVec3 c in group.CellsList)
            {
                if (groupGrid[map.CellIndex(c)] == group) groupGrid[map.CellIndex(c)] = null;
            }
        }
    }

    [Flags]
    public enum RegionType
    {
        None = 0,
        ImpassableFreeAirExit = 1,
        Normal = 2,
        Portal = 4,
        Fence = 8,
        Set_Passable = Normal | Portal | Fence
    }

    public class Region
    {
        public int id;
        public bool valid = true;
        public RegionType type = RegionType.Normal;
        public List<RegionLink> links = new List<RegionLink>();
    }

    public class RegionLink
    {
        public Region[] regions = new Region[2];
    }

    /// <summary>
    /// Splits the walkable cells into regions: the connected walkable cells inside each square
    /// block of the map, linked where two regions touch.
    /// </summary>
    public class RegionGrid
    {
        /// <summary>
        /// Blocks of 8 cells cap each region here, unlike the game, whose regions span at most 12
        /// by 12 cells.
        /// </summary>
        private const int BlockSize = 8;
        private readonly Map map;
        private Region[] grid;
        private bool dirty = true;

        public RegionGrid(Map map)
        {
            this.map = map;
        }

        public void SetDirty() => dirty = true;

        public Region GetValidRegionAt(IntVec3 c)
        {
            if (!c.InBounds(map)) return null;
            if (dirty) Rebuild();
            return grid[map.CellIndex(c)];
        }

        private void Rebuild()
        {
            dirty = false;
            foreach (Region old in grid ?? Array.Empty<Region>())
                if (old != null) old.valid = false;
            grid = new Region[map.Size.x * map.Size.z];
            int nextId = 0;
            for (int x = 0; x < map.Size.x; x++)
            {
                for (int z = 0; z < map.Size.z; z++)
                {
                    var start = new IntVec3(x, 0, z);
                    if (grid[map.CellIndex(start)] != null || !map.reachability.Walkable(start)) continue;
                    // Every region built here keeps the type Normal, unlike the game, which gives
                    // each door its own one-cell Portal region.
                    var region = new Region { id = nextId++ };
                    var open = new Queue<IntVec3>();
                    open.Enqueue(start);
                    grid[map.CellIndex(start)] = region;
                    while (open.Count > 0)
                    {
                        IntVec3 cur = open.Dequeue();
                        foreach (IntVec3 n in Neighbours4(cur))
                        {
                            if (!n.InBounds(map) || grid[map.CellIndex(n)] != null) continue;
                            if (n.x / BlockSize != x / BlockSize || n.z / BlockSize != z / BlockSize) continue;
                            if (!map.reachability.Walkable(n)) continue;
                            grid[map.CellIndex(n)] = region;
                            open.Enqueue(n);
                        }
                    }
                }
            }
            var linked = new HashSet<(int, int)>();
            for (int i = 0; i < grid.Length; i++)
            {
                Region a = grid[i];
                if (a == null) continue;
                var cell = new IntVec3(i % map.Size.x, 0, i / map.Size.x);
                foreach (IntVec3 n in Neighbours4(cell))
                {
                    if (!n.InBounds(map)) continue;
                    Region b = grid[map.CellIndex(n)];
                    if (b == null || b == a || !linked.Add((Math.Min(a.id, b.id), Math.Max(a.id, b.id)))) continue;
                    var link = new RegionLink();
                    link.regions[0] = a;
                    link.regions[1] = b;
                    a.links.Add(link);
                    b.links.Add(link);
                }
            }
        }

        private static IEnumerable<IntVec3> Neighbours4(IntVec3 c)
        {
            yield return new IntVec3(c.x + 1, 0, c.z);
            yield return new IntVec3(c.x - 1, 0, c.z);
            yield return new IntVec3(c.x, 0, c.z + 1);
            yield return new IntVec3(c.x, 0, c.z - 1);
        }
    }
}
