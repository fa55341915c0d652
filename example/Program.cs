// The example start: loads the mod on the stand-in game, builds the map of the layout file given as
// argument, runs ticks, then calls the game methods that the mod patches and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 unless it is given exactly one argument, and 0 once every section has run.
        /// Each section only prints: the pawn, animal and interface steps are skipped when the
        /// layout supplied no such thing, so one layout file can exercise any subset of them.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <layout file>");
                return 2;
            }
            // Build loads the play data only on its first call, replaces Current.Game with a new
            // game and sets LayoutMap.Colonist, Animal and ColonistCell, which the later sections
            // read.
            Map map = LayoutMap.Build(File.ReadAllText(args[0]));
            var manager = map.GetComponent<MapComponent_NetworkManager>();
            Pawn colonist = LayoutMap.Colonist;

            LayoutMap.Tick(1);
            Section("Networks after the first tick");
            PrintNetworks(map, manager);

            // Tick calls Find.TickManager.DoSingleTick once per count, so this runs 600 single
            // ticks in a row on top of the first one.
            LayoutMap.Tick(600);
            Section("Storage after 600 ticks of rebalancing");
            PrintNetworks(map, manager);

            Section("Inspector strings");
            // Only things with a Comp_NetworkNode are listed, and their inspect strings have
            // newlines turned into " | " so that each thing prints on one output line.
            foreach (Thing t in map.listerThings.AllThings.Where(t => t.TryGetComp<Comp_NetworkNode>() != null))
                Console.WriteLine($"{t} at {t.Position}: {t.GetInspectString().Trim().Replace("\n", " | ")}");

            Section("Placement of an input connector");
            ThingDef connectorDef = DefDatabase<ThingDef>.GetNamed("RimIOT_InputConnector");
            // Each slot group gives its first cell without an input connector, and the colonist's
            // start cell is tried as well. If the layout has no '@', ColonistCell stays
            // IntVec3.Invalid and that value is the one tested.
            foreach (IntVec3 cell in FreeStorageCells(map).Concat(new[] { LayoutMap.ColonistCell }))
                Console.WriteLine($"at {cell}: {GenConstruct.CanPlaceBlueprintAt(connectorDef, cell, Rot4.North, map)}");

            Section("Power grid overlay");
            // The overlay is made and regenerated by hand, outside any drawing, so that its
            // printedLines can be written out straight after.
            var overlay = new SectionLayer_ThingsPowerGrid(map);
            overlay.Regenerate();
            foreach (string line in overlay.printedLines) Console.WriteLine(line);

            if (colonist != null) PawnJobs(map, manager, colonist);
            if (LayoutMap.Animal != null)
            {
                Section("Food search");
                // The animal is passed as both getter and eater, so the search is for food it
                // finds and eats itself.
                Thing food = FoodUtility.BestFoodSourceOnMap(LayoutMap.Animal, LayoutMap.Animal, false, out ThingDef foodDef);
                Console.WriteLine($"{LayoutMap.Animal} at {LayoutMap.Animal.Position} eats {Describe(food)} ({foodDef})");
            }

            Section("Without power");
            // ToList copies the generators out of the live list first, so destroying them does not
            // alter the collection being enumerated.
            foreach (Thing gen in map.listerThings.AllThings.Where(t => t.def.defName == "Generator").ToList()) gen.Destroy();
            LayoutMap.Tick(2);
            foreach (StorageNetwork net in manager.AllNetworks) Console.WriteLine($"{net.networkId} powered {manager.IsNetworkPowered(net)}");
            if (colonist != null)
            {
                // With the generators gone, 20 steel is spawned at the colonist's feet. When no
                // storage is found, c2 is IntVec3.Invalid and d2 is null, and the haul job prints
                // as null.
                Thing steel = LayoutMap.Spawn("Steel", colonist.Position, map, 20);
                Console.WriteLine($"best storage for {steel}: {StoreUtility.TryFindBestBetterStorageFor(steel, colonist, map, StoragePriority.Unstored, colonist.Faction, out IntVec3 c2, out IHaulDestination d2)} {c2} {d2}; haul job {HaulAIUtility.HaulToStorageJob(colonist, steel)}");
            }
            if (LayoutMap.Animal != null)
                Console.WriteLine($"{LayoutMap.Animal} eats {Describe(FoodUtility.BestFoodSourceOnMap(LayoutMap.Animal, LayoutMap.Animal, false, out _))}");

            Section("Save and load");
            var registry = Current.Game.GetComponent<GameComponent_NetworkRegistry>();
            // Only the first network that has metadata is named, so the loaded list shows whether
            // a player-given name survives the round trip.
            StorageNetwork named = manager.AllNetworks.FirstOrDefault(n => n.metadata != null);
            if (named != null) named.metadata.playerGivenName = "Main store";
            // The file has a fixed name in the temp folder, so each run overwrites the last save.
            string file = Path.Combine(Path.GetTempPath(), "rimiot-example.xml");
            GameDataSaveLoader.SaveGame(file);
            Game loaded = GameDataSaveLoader.LoadGame(file);
            foreach (NetworkMetadata m in loaded.GetComponent<GameComponent_NetworkRegistry>().AllNetworks)
                Console.WriteLine($"loaded {m.networkId}: name '{m.playerGivenName}', created {m.createdTick}, transferred {m.totalItemsTransferred}, rebalanced {m.totalItemsRebalanced}");
            // registry was read from the running game before the save, so this compares the
            // network count before saving with the count in the separately loaded game.
            Console.WriteLine($"saved {registry.AllNetworks.Count}, loaded {loaded.GetComponent<GameComponent_NetworkRegistry>().AllNetworks.Count} networks");
            return 0;
        }

        /// <summary>
        /// Drives one pawn through hauling, taking, dropping, pathing and a bill. Steps are run by
        /// setting Position and calling job parts directly instead of ticking the pawn, and each
        /// step ends its job so the next one starts with no job.
        /// </summary>
        private static void PawnJobs(Map map, MapComponent_NetworkManager manager, Pawn pawn)
        {
            Section("Store search");
            // Loose steel is steel on a cell that belongs to no slot group. If all the steel is
            // already stored, the search and haul steps are skipped.
            Thing loose = map.listerThings.AllThings.FirstOrDefault(t => t.def.defName == "Steel" && t.Position.GetSlotGroup(map) == null);
            if (loose != null)
            {
                bool found = StoreUtility.TryFindBestBetterStorageFor(loose, pawn, map, StoragePriority.Unstored, pawn.Faction, out IntVec3 cell, out IHaulDestination dest);
                Console.WriteLine($"best storage for {loose}: {found} {cell} {dest}");
                // Both searches run on the same stack so that their cells can be compared. Without
                // the mod's patches, both go through the same stub search and give the same cell.
                found = StoreUtility.TryFindBestBetterStoreCellFor(loose, pawn, map, StoragePriority.Unstored, pawn.Faction, out cell);
                Console.WriteLine($"best store cell for {loose}: {found} {cell}");

                Section("Hauling to storage");
                Job haul = HaulAIUtility.HaulToStorageJob(pawn, loose);
                Console.WriteLine($"job: {haul}");
                if (haul != null)
                {
                    pawn.jobs.StartJob(haul);
                    // Paths are started only so that their destination can be printed. The pawn is
                    // then moved by setting Position rather than being walked there.
                    pawn.pather.StartPath(haul.targetA, PathEndMode.ClosestTouch);
                    Console.WriteLine($"walks to {pawn.pather.Destination}");
                    pawn.Position = loose.Position;
                    Console.WriteLine($"carry check ended the job: {Toils_Haul.ErrorCheckForCarry(pawn, loose)}");
                    // haul.count is passed straight through, so the amount picked up is whatever
                    // the job carries in its count.
                    Console.WriteLine($"picked up {pawn.carryTracker.TryStartCarry(loose, haul.count, true)}");
                    pawn.pather.StartPath(haul.targetB.Cell, PathEndMode.OnCell);
                    Console.WriteLine($"carries {pawn.carryTracker.CarriedThing} to {pawn.pather.Destination}");
                    pawn.Position = pawn.pather.Destination.Cell;
                    // One driver tick lets the job's own checks run at the destination before the
                    // place toil runs.
                    pawn.jobs.curDriver.DriverTick();
                    Console.WriteLine($"job still on after the toil check: {pawn.jobs.curJob != null}");
                    // The place toil is built on its own, outside the running driver, so its actor
                    // has to be set by hand before initAction is called.
                    Toil place = Toils_Haul.PlaceHauledThingInCell(TargetIndex.B, null, true);
                    place.actor = pawn;
                    place.initAction();
                    Console.WriteLine($"placed; carrying {Describe(pawn.carryTracker.CarriedThing)}; {Describe(loose)}");
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                }
            }

            Building_Interface iface = manager.AllNetworks.SelectMany(n => n.interfaces).OfType<Building_Interface>().FirstOrDefault();
            if (iface == null) return;
            Section("Taking an item from the network at an interface");
            // The pawn is placed one cell east and one cell north of the interface, diagonally
            // next to it.
            pawn.Position = iface.Position + new IntVec3(1, 0, 1);
            // Takes the first thing in the first indexed list of the interface's network. If
            // nothing is indexed, stored is null.
            Thing stored = manager.GetNetworkFor(iface).AllIndexedItems.SelectMany(kv => kv.Value).FirstOrDefault();
            int taken = pawn.carryTracker.TryStartCarry(stored, 10, true);
            Console.WriteLine($"{pawn} at {pawn.Position} took {taken} of {stored}: carries {Describe(pawn.carryTracker.CarriedThing)}");

            Section("Dropping into the network");
            if (pawn.carryTracker.CarriedThing != null)
            {
                Thing carried = pawn.carryTracker.CarriedThing;
                // The target is the first slot cell of the network's first connected container.
                // targetC holds the interface, so the drop happens under a job that names both the
                // storage cell and the interface.
                IntVec3 cell = manager.GetNetworkFor(iface).connectedContainers.First().AllSlotCellsList().First();
                var job = new Job(JobDefOf.HaulToCell, carried, cell) { targetC = iface };
                pawn.jobs.StartJob(job);
                // The thing is dropped near the pawn's own cell, not at the target. The line then
                // lists the storable things found on the target cell.
                bool dropped = pawn.carryTracker.TryDropCarriedThing(pawn.Position, ThingPlaceMode.Near, out _);
                Console.WriteLine($"bound for {cell}; dropped {dropped}; {cell} holds {string.Join(", ", cell.GetThingList(map).Where(t => t.def.EverStorable(false)))}");
                pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
            }

            Section("Paths to network items");
            // The earlier steps moved the pawn, so it is put back on its start cell before the
            // path is measured.
            pawn.Position = LayoutMap.ColonistCell;
            Thing meal = map.listerThings.AllThings.FirstOrDefault(t => t.def.defName == "MealSimple" && t.Spawned);
            if (meal != null)
            {
                pawn.jobs.StartJob(new Job(JobDefOf.Ingest, meal, LocalTargetInfo.Invalid));
                pawn.pather.StartPath(meal, PathEndMode.ClosestTouch);
                Console.WriteLine($"{pawn} at {pawn.Position} heading for {meal} at {meal.Position} walks to {pawn.pather.Destination}");
                pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
            }

            Section("Bill ingredients");
            Thing bench = map.listerThings.AllThings.FirstOrDefault(t => t.def.defName == "Workbench");
            if (bench != null)
            {
                // The bill uses whichever recipe def the database lists first.
                var bill = new Bill(DefDatabase<RecipeDef>.AllDefs.First());
                var chosen = new List<ThingCount>();
                var missing = new List<IngredientCount>();
                bool ok = WorkGiver_DoBill.FindIngredients(bill, pawn, bench, chosen, missing);
                Console.WriteLine($"{bill.recipe}: {ok}, chosen [{string.Join(", ", chosen)}], missing {missing.Count}");
            }
        }

        private static IEnumerable<IntVec3> FreeStorageCells(Map map)
        {
            // FirstOrDefault gives the default IntVec3 when every cell holds a connector, and the
            // Contains check then yields nothing for that group unless that value is itself one of
            // its cells.
            foreach (SlotGroup group in map.haulDestinationManager.AllGroupsListInPriorityOrder)
            {
                IntVec3 free = group.CellsList.FirstOrDefault(c => !c.GetThingList(map).Any(t => t.def.defName == "RimIOT_InputConnector"));
                if (group.CellsList.Contains(free)) yield return free;
            }
        }

        private static void PrintNetworks(Map map, MapComponent_NetworkManager manager)
        {
            foreach (StorageNetwork net in manager.AllNetworks)
            {
                Console.WriteLine($"{net.networkId}: {net.cables.Count} cables, {net.inputConnectors.Count} connectors, {net.interfaces.Count} interfaces, powered {manager.IsNetworkPowered(net)}");
                foreach (ISlotGroupParent c in net.connectedContainers)
                    Console.WriteLine($"  {c} ({c.GetStoreSettings().Priority}): {string.Join(", ", c.GetSlotGroup().HeldThings)}");
            }
        }

        /// <summary>
        /// Prints "nothing" for null, and otherwise marks whether the thing is on the map or held
        /// somewhere unspawned.
        /// </summary>
        private static string Describe(Thing t) => t == null ? "nothing" : $"{t} {(t.Spawned ? "at " + t.Position : "unspawned")}";

        private static void Section(string title) => Console.WriteLine($"\n== {title}");
    }
}
