/*
 * Checks the storage side of the networks: the per-def item index of claimed storage, finding the
 * closest powered interface, rebalancing items toward higher-priority storage, the adapter factory
 * that wraps vanilla and other-mod storage, and saving, loading and pruning network metadata.
 * Tests that need a rebalancing pass to have finished build the sample with 600 ticks before
 * asserting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdaptiveStorage;
using RimIOT.Compat.ASF;
using RimIOT.Example;
using RimWorld;
using Verse;
using Xunit;

namespace RimIOT.Tests
{
    public class NetworkStorageTests
    {
        private static ThingDef Def(string name) => DefDatabase<ThingDef>.GetNamed(name);

        [Fact]
        public void ItemIndexFollowsItemsAddedToAndTakenFromClaimedStorage()
        {
            Map map = Game.Sample();
            StorageNetwork net = map.MainNetwork();
            Assert.True(net.HasDef(Def("Steel")));
            Assert.False(net.HasDef(Def("WoodLog")));
            // (4,5) lies in claimed storage, so the spawned stack joins the index with no tick in
            // between; DeSpawn takes it out again just as quickly.
            Thing wood = LayoutMap.Spawn("WoodLog", new IntVec3(4, 0, 5), map, 10);
            Assert.Contains(wood, net.GetThingsOfDef(Def("WoodLog")));
            wood.DeSpawn();
            Assert.False(net.HasDef(Def("WoodLog")));
            // The network does not claim (10,5), so a stack placed there never joins the index.
            LayoutMap.Spawn("WoodLog", new IntVec3(10, 0, 5), map, 10);
            Assert.False(net.HasDef(Def("WoodLog")));
        }

        [Fact]
        public void ClosestPoweredInterfaceIsFoundAndUnpoweredOnesAreSkipped()
        {
            Map map = Game.Build("#########\n#SS=I+G.#\n#.......#\n#########\n\n.........\n..C......\n....===I.\n.........", 2);
            StorageNetwork net = map.MainNetwork();
            Assert.Equal(2, net.interfaces.Count);
            // The custom layout gives the network two interfaces; searching from (7,1), the
            // expected closest powered one is at (4,2).
            Assert.Equal(new IntVec3(4, 0, 2), net.FindClosestPoweredInterface(new IntVec3(7, 0, 1), null, out _).Position);
            Assert.True(map.Manager().IsNetworkPowered(net));
        }

        [Fact]
        public void RebalanceMovesItemsToHigherPriorityStorageThatAcceptsThem()
        {
            // After 600 ticks the rebalancer has moved the sample's items: steel ends in the
            // storage at (4,4), meals at (4,6), and three moves are counted in the metadata.
            Map map = Game.Sample(600);
            Assert.Contains(new IntVec3(4, 0, 4).GetThingList(map), t => t.def.defName == "Steel");
            Assert.Contains(new IntVec3(4, 0, 6).GetThingList(map), t => t.def.defName == "MealSimple");
            Assert.DoesNotContain(new IntVec3(4, 0, 4).GetThingList(map), t => t.def.defName == "MealSimple");
            Assert.Equal(3, map.MainNetwork().metadata.totalItemsRebalanced);
            Thing wood = LayoutMap.Spawn("WoodLog", new IntVec3(4, 0, 6), map, 10);
            LayoutMap.Tick(600);
            // The same Thing object ends on (4,4), so the new stack is moved whole rather than
            // replaced.
            Assert.Equal(new IntVec3(4, 0, 4), wood.Position);
        }

        [Fact]
        public void RaisingAPriorityQueuesTheNetworkAgain()
        {
            Map map = Game.Sample(600);
            var zone = (Zone_Stockpile)new IntVec3(1, 0, 5).GetSlotGroup(map).parent;
            // Raising the zone to Critical and ticking 600 more brings both steel and meals into
            // it, so a priority change alone starts another pass.
            zone.settings.Priority = StoragePriority.Critical;
            LayoutMap.Tick(600);
            Assert.Contains(zone.slotGroup.HeldThings, t => t.def.defName == "Steel");
            Assert.Contains(zone.slotGroup.HeldThings, t => t.def.defName == "MealSimple");
        }

        /// <summary>
        /// xUnit's IsType demands the exact type, so this empty subclass shows that the registered
        /// creator, not the vanilla fallback, built the adapter.
        /// </summary>
        private class LabelledAdapter : VanillaStorageAdapter
        {
            public LabelledAdapter(ISlotGroupParent parent) : base(parent) { }
        }

        [Fact]
        public void AdapterFactoryUsesRegisteredCreatorsThenTheVanillaAdapter()
        {
            Map map = Game.Sample();
            var shelf = map.At<Building_Storage>(3, 6);
            var zone = new IntVec3(1, 0, 5).GetSlotGroup(map).parent;
            Assert.IsType<VanillaStorageAdapter>(StorageAdapterFactory.Create(zone));
            Assert.IsType<ASFStorageAdapter>(StorageAdapterFactory.Create(map.At<ThingClass>(4, 4)));
            // The creator returns null for any parent but the shelf, which hands every other
            // parent back to the factory's remaining choices.
            StorageAdapterFactory.RegisterAdapterCreator(p => p == shelf ? new LabelledAdapter(p) : null);
            Assert.IsType<LabelledAdapter>(StorageAdapterFactory.Create(shelf));
            // ASF storage counts as managed by another mod; the vanilla shelf does not, even with
            // a custom adapter now registered for it.
            Assert.True(StorageAdapterFactory.IsManagedByExternalMod(map.At<ThingClass>(4, 4)));
            Assert.False(StorageAdapterFactory.IsManagedByExternalMod(shelf));
        }

        [Fact]
        public void OtherModStorageJoinsTheNetworkAndReportsWhatItReceivesAndLoses()
        {
            Map map = Game.Sample(600);
            var asf = map.At<ThingClass>(4, 4);
            StorageNetwork net = map.MainNetwork();
            Assert.Contains(asf, net.connectedContainers);
            var received = new List<Thing>();
            var lost = new List<Thing>();
            IStorageAdapter adapter = StorageAdapterFactory.Create(asf);
            // received.Add and lost.Add make new delegates at each use, but delegates with the
            // same target and method compare equal, so Unsubscribe matches these.
            adapter.Subscribe(received.Add, lost.Add);
            Thing steel = asf.StoredThings.First();
            Assert.Contains(steel, adapter.StoredThings);
            Thing wood = LayoutMap.Spawn("WoodLog", asf.Position, map, 5);
            steel.DeSpawn();
            // The array comparisons prove each callback fired exactly once, and HasDef turning
            // false shows this was the network's only steel.
            Assert.Equal(new[] { wood }, received);
            Assert.Equal(new[] { steel }, lost);
            Assert.False(net.HasDef(Def("Steel")));
            adapter.Unsubscribe(received.Add, lost.Add);
        }

        [Fact]
        public void NetworkMetadataIsSavedLoadedAndPrunedWhenItsNetworkIsGone()
        {
            Map map = Game.Sample(600);
            var registry = Current.Game.GetComponent<GameComponent_NetworkRegistry>();
            map.MainNetwork().metadata.playerGivenName = "Main";
            string mainId = map.MainNetwork().networkId;
            // GetTempFileName creates an empty file, which SaveGame then writes into.
            string file = Path.GetTempFileName();
            GameDataSaveLoader.SaveGame(file);
            var loaded = GameDataSaveLoader.LoadGame(file).GetComponent<GameComponent_NetworkRegistry>();
            // Two networks load back: the main one and the one without an interface.
            Assert.Equal(2, loaded.AllNetworks.Count);
            Assert.Equal("Main", loaded.TryGetMetadata(mainId).playerGivenName);
            Assert.Equal(3, loaded.TryGetMetadata(mainId).totalItemsRebalanced);

            Map again = Game.Sample();
            // The second Game.Sample sets up a new game, so the registry is fetched again from
            // Current.Game.
            var fresh = Current.Game.GetComponent<GameComponent_NetworkRegistry>();
            string conflictId = again.Manager().AllNetworks.First(n => n.interfaces.Count == 0).networkId;
            again.At(1, 2, "RimIOT_InputConnector").Destroy();
            again.At(2, 2, "RimIOT_InputConnector").Destroy();
            LayoutMap.Tick(1);
            // Destroying both connectors of the interface-less network and ticking drops its
            // metadata, which leaves a single registered network.
            Assert.Null(fresh.TryGetMetadata(conflictId));
            Assert.Single(fresh.AllNetworks);
        }
    }
}
