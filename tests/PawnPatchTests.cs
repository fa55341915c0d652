/*
 * Checks, with xUnit, that game routines for hauling, carrying, dropping, pathing, bill ingredient
 * search and food search treat a powered storage network as reachable through its interface
 * building, and act as they normally would once power is gone. Each test builds a fresh map with
 * Game.Sample or Game.Build from a layout string and uses the map's main network, its first
 * interface and the shared colonist or animal. CutPower is the usual switch between the two modes,
 * so assertions made before it expect network behaviour and those after it expect plain behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using RimIOT.Example;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimIOT.Tests
{
    public class PawnPatchTests
    {
        // A powered network of stockpile Y behind a cable, and a plain stockpile Z of the same
        // priority next to loose steel and a colonist.
        private const string OpenStore = "############\n#Y......ZZ.#\n#Y=I+G.....#\n#..........#\n############\n\n" +
                                         "............\n.C........s.\n............\n..........@.\n............";

        /// <summary>
        /// Takes the first Generator on the map, destroys it, then advances one tick before the
        /// assertions that expect the unpowered path. First throws if the layout has no generator.
        /// </summary>
        private static void CutPower(Map map)
        {
            map.listerThings.AllThings.First(t => t.def.defName == "Generator").Destroy();
            LayoutMap.Tick(1);
        }

        /// <summary>
        /// Returns the first steel stack the main network holds; throws if the network has none.
        /// </summary>
        private static Thing NetworkSteel(Map map) => map.MainNetwork().GetThingsOfDef(DefDatabase<ThingDef>.GetNamed("Steel")).First();

        /// <summary>
        /// Returns the first interface of the main network that is a Building_Interface.
        /// </summary>
        private static Building_Interface Interface(Map map) => map.MainNetwork().interfaces.OfType<Building_Interface>().First();

        [Fact]
        public void HaulingIntoTheNetworkGoesThroughItsInterface()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            Thing steel = map.At(13, 3, "Steel");
            Job job = HaulAIUtility.HaulToStorageJob(pawn, steel);
            Assert.Equal(Interface(map), job.targetC.Thing);
            Assert.Equal(new IntVec3(4, 0, 4), job.targetB.Cell);
            pawn.jobs.StartJob(job);
            // Moves the pawn onto the steel instead of walking, so the carry check and pickup run
            // at once.
            pawn.Position = steel.Position;
            Assert.False(Toils_Haul.ErrorCheckForCarry(pawn, steel));
            Assert.Equal(40, pawn.carryTracker.TryStartCarry(steel, job.count, true));
            pawn.pather.StartPath(job.targetB.Cell, PathEndMode.OnCell);
            // The path was started for (4,4) but ends at the interface cell, so the pawn never has
            // to reach the storage cell itself.
            Assert.Equal(new IntVec3(6, 0, 3), pawn.pather.Destination.Cell);
            pawn.Position = pawn.pather.Destination.Cell;
            // The toil runs outside a job driver, so its actor is set by hand before initAction is
            // called.
            Toil place = Toils_Haul.PlaceHauledThingInCell(TargetIndex.B, null, true);
            place.actor = pawn;
            place.initAction();
            Assert.Null(pawn.carryTracker.CarriedThing);
            // The sum of 80 is the 40 just carried plus the 40 the test expects to be already in
            // that cell.
            Assert.Equal(80, new IntVec3(4, 0, 4).GetThingList(map).Where(t => t.def.defName == "Steel").Sum(t => t.stackCount));
        }

        [Fact]
        public void HaulingKeepsTheGamesJobWithoutPower()
        {
            Map map = Game.Sample(600);
            CutPower(map);
            Job job = HaulAIUtility.HaulToStorageJob(LayoutMap.Colonist, map.At(13, 3, "Steel"));
            Assert.False(job.targetC.IsValid);
            Assert.Equal(new IntVec3(2, 0, 2), job.targetB.Cell);
        }

        [Fact]
        public void ANetworkHaulSurvivesTheToilCheckWhenItsCellNoLongerTakesTheThing()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            var shelf = map.At<Building_Storage>(4, 4);
            Thing steel = map.At(13, 3, "Steel");
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, steel, shelf.Position) { targetC = Interface(map) });
            shelf.settings.filter.SetAllow(steel.def, false);
            pawn.jobs.curDriver.DriverTick();
            Assert.NotNull(pawn.jobs.curJob);
            pawn.jobs.curJob.targetC = LocalTargetInfo.Invalid;
            pawn.jobs.curDriver.DriverTick();
            Assert.Null(pawn.jobs.curJob);
            Assert.Equal(JobCondition.Incompletable, pawn.jobs.lastJobEndCondition);
        }

        [Fact]
        public void ACarryCheckEndsANetworkHaulWhoseCellIsOffTheNetworkOrWhoseInterfaceIsUnpowered()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            Thing steel = map.At(13, 3, "Steel");
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, steel, new IntVec3(2, 0, 2)) { targetC = Interface(map) });
            Assert.True(Toils_Haul.ErrorCheckForCarry(pawn, steel));
            Assert.Null(pawn.jobs.curJob);
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, steel, new IntVec3(4, 0, 4)) { targetC = Interface(map) });
            Assert.False(Toils_Haul.ErrorCheckForCarry(pawn, steel));
            CutPower(map);
            Assert.True(Toils_Haul.ErrorCheckForCarry(pawn, steel));
            Assert.Equal(JobCondition.Incompletable, pawn.jobs.lastJobEndCondition);
        }

        [Fact]
        public void StoreSearchPrefersNetworkStorageWhilePowered()
        {
            Map map = Game.Build(OpenStore, 2);
            Pawn pawn = LayoutMap.Colonist;
            Thing steel = map.At(10, 3, "Steel");
            Assert.True(StoreUtility.TryFindBestBetterStoreCellFor(steel, pawn, map, StoragePriority.Unstored, pawn.Faction, out IntVec3 cell));
            Assert.Equal(1, cell.x);
            Assert.True(StoreUtility.TryFindBestBetterStorageFor(steel, pawn, map, StoragePriority.Unstored, pawn.Faction, out cell, out IHaulDestination dest));
            Assert.Equal(1, cell.x);
            CutPower(map);
            StoreUtility.TryFindBestBetterStoreCellFor(steel, pawn, map, StoragePriority.Unstored, pawn.Faction, out cell);
            Assert.Equal(9, cell.x);
            StoreUtility.TryFindBestBetterStorageFor(steel, pawn, map, StoragePriority.Unstored, pawn.Faction, out cell, out dest);
            Assert.Equal(9, cell.x);
        }

        [Fact]
        public void APawnAtAPoweredInterfaceTakesANetworkItem()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            pawn.Position = new IntVec3(7, 0, 4);
            Thing steel = NetworkSteel(map);
            Assert.Equal(10, pawn.carryTracker.TryStartCarry(steel, 10, true));
            Assert.Equal(30, steel.stackCount);
            Assert.Equal(1, map.MainNetwork().metadata.totalItemsTransferred);
            Assert.Equal(5, pawn.carryTracker.TryStartCarry(steel, 5, true));
            pawn.carryTracker.innerContainer.Remove(pawn.carryTracker.CarriedThing);
            CutPower(map);
            Assert.Equal(0, pawn.carryTracker.TryStartCarry(steel, 10, true));
        }

        [Fact]
        public void ARetrieveHaulTakesTheItemThroughTheInterface()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            Thing steel = NetworkSteel(map);
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, steel, new IntVec3(12, 0, 1)) { targetC = Interface(map) });
            pawn.pather.StartPath(steel, PathEndMode.ClosestTouch);
            Assert.Equal(new IntVec3(6, 0, 3), pawn.pather.Destination.Cell);
            pawn.Position = new IntVec3(7, 0, 3);
            Assert.False(Toils_Haul.ErrorCheckForCarry(pawn, steel));
            Thing held = ThingMaker.MakeThing(steel.def);
            held.stackCount = 5;
            pawn.carryTracker.innerContainer.TryAdd(held);
            // A count of -1 asks for the whole stack, so all 40 are taken and merge with the 5
            // already held, giving 45.
            Assert.Equal(40, pawn.carryTracker.TryStartCarry(steel, -1, true));
            Assert.Equal(45, pawn.carryTracker.CarriedThing.stackCount);
            Assert.False(steel.Spawned);
            Assert.False(pawn.jobs.curJob.targetC.IsValid);
        }

        [Fact]
        public void DroppingAtAnInterfacePutsTheLoadIntoTheNetwork()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            pawn.Position = new IntVec3(7, 0, 3);
            pawn.carryTracker.innerContainer.TryAdd(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("WoodLog")));
            pawn.carryTracker.CarriedThing.stackCount = 30;
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, pawn.carryTracker.CarriedThing, new IntVec3(4, 0, 4)) { targetC = Interface(map) });
            Assert.True(pawn.carryTracker.TryDropCarriedThing(pawn.Position, 10, ThingPlaceMode.Near, out Thing part));
            Assert.Equal(new IntVec3(4, 0, 4), part.Position);
            // targetC is set again before the second drop so the other 20 also go to the network
            // and merge with the first part, giving 30.
            pawn.jobs.curJob.targetC = Interface(map);
            Assert.True(pawn.carryTracker.TryDropCarriedThing(pawn.Position, ThingPlaceMode.Near, out _));
            Assert.Null(pawn.carryTracker.CarriedThing);
            Assert.Equal(30, part.stackCount);
        }

        [Fact]
        public void DroppingWithoutPowerFallsToTheGround()
        {
            Map map = Game.Sample(600);
            CutPower(map);
            Pawn pawn = LayoutMap.Colonist;
            pawn.Position = new IntVec3(7, 0, 3);
            pawn.carryTracker.innerContainer.TryAdd(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("WoodLog")));
            pawn.jobs.StartJob(new Job(JobDefOf.HaulToCell, pawn.carryTracker.CarriedThing, new IntVec3(4, 0, 4)) { targetC = Interface(map) });
            Assert.True(pawn.carryTracker.TryDropCarriedThing(pawn.Position, ThingPlaceMode.Near, out Thing dropped));
            Assert.Equal(pawn.Position, dropped.Position);
        }

        [Fact]
        public void APawnHeadingForANetworkItemWalksToTheInterface()
        {
            Map map = Game.Sample(600);
            Pawn pawn = LayoutMap.Colonist;
            Thing meal = map.At(4, 6, "MealSimple");
            pawn.jobs.StartJob(new Job(JobDefOf.Ingest, meal, LocalTargetInfo.Invalid));
            pawn.pather.StartPath(meal, PathEndMode.ClosestTouch);
            Assert.Equal(new IntVec3(6, 0, 3), pawn.pather.Destination.Cell);

            // A loose meal at (15,1) is spawned; starting from (3,1), the path still ends at the
            // interface and the job's targetA becomes the network meal.
            Thing far = LayoutMap.Spawn("MealSimple", new IntVec3(15, 0, 1), map, 1);
            pawn.Position = new IntVec3(3, 0, 1);
            pawn.jobs.StartJob(new Job(JobDefOf.Ingest, far, LocalTargetInfo.Invalid));
            pawn.pather.StartPath(far, PathEndMode.ClosestTouch);
            Assert.Equal(new IntVec3(6, 0, 3), pawn.pather.Destination.Cell);
            Assert.Equal(meal, pawn.jobs.curJob.targetA.Thing);

            // Without power the path goes to the far meal itself.
            CutPower(map);
            pawn.jobs.StartJob(new Job(JobDefOf.Ingest, far, LocalTargetInfo.Invalid));
            pawn.pather.StartPath(far, PathEndMode.ClosestTouch);
            Assert.Equal(far, pawn.pather.Destination.Thing);
        }

        [Fact]
        public void BillIngredientsAreFoundOnTheNetwork()
        {
            Map map = Game.Sample(600);
            map.At(13, 3, "Steel").Destroy();
            var bill = new Bill(DefDatabase<RecipeDef>.GetNamed("MakeSteelComponent"));
            var chosen = new List<ThingCount>();
            var missing = new List<IngredientCount>();
            Assert.True(WorkGiver_DoBill.FindIngredients(bill, LayoutMap.Colonist, map.At(13, 2, "Workbench"), chosen, missing));
            Assert.Equal(NetworkSteel(map), chosen.Single().Thing);
            Assert.Equal(20, chosen.Single().Count);
            // With 15 on the network and 10 loose at (1,5), the 20 needed are split 15 + 5,
            // network first.
            NetworkSteel(map).stackCount = 15;
            LayoutMap.Spawn("Steel", new IntVec3(1, 0, 5), map, 10);
            Assert.True(WorkGiver_DoBill.FindIngredients(bill, LayoutMap.Colonist, map.At(13, 2, "Workbench"), chosen, missing));
            Assert.Equal(new[] { 15, 5 }, chosen.Select(c => c.Count));
            // After CutPower only the 10 loose steel can be reached, which is less than 20, so the
            // search fails and leaves chosen empty.
            CutPower(map);
            Assert.False(WorkGiver_DoBill.FindIngredients(bill, LayoutMap.Colonist, map.At(13, 2, "Workbench"), chosen, missing));
            Assert.Empty(chosen);
        }

        [Fact]
        public void AnimalsFindFoodHeldOnTheNetwork()
        {
            Map map = Game.Sample(600);
            Pawn dog = LayoutMap.Animal;
            Assert.Equal(map.At(4, 6, "MealSimple"), FoodUtility.BestFoodSourceOnMap(dog, dog, false, out ThingDef def));
            Assert.Equal("MealSimple", def.defName);
            Assert.Null(FoodUtility.BestFoodSourceOnMap(LayoutMap.Colonist, LayoutMap.Colonist, false, out _));
            CutPower(map);
            Assert.Null(FoodUtility.BestFoodSourceOnMap(dog, dog, false, out _));
        }
    }
}
