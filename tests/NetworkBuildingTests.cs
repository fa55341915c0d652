/*
 * Checks how touching network buildings group into storage networks on the sample layout: which
 * storage a network claims, how a removed cable splits a network on the following tick, connector
 * conflicts, interface power draw, inspector text, blueprint placement refusals, the power overlay
 * and the shipped translation keys. Each test builds a fresh sample map through Game.Sample and
 * reads results through the Game helpers. When a change has to be picked up, the test ticks
 * LayoutMap again before asserting.
 */
using System.Linq;
using RimIOT.Example;
using RimWorld;
using Verse;
using Xunit;

namespace RimIOT.Tests
{
    public class NetworkBuildingTests
    {
        [Fact]
        public void TouchingBuildingsFormOneNetworkThatClaimsTheStorageUnderItsConnectors()
        {
            Map map = Game.Sample();
            StorageNetwork net = map.MainNetwork();
            // The tuple compares all three counts in one assertion: three cables, three input
            // connectors and one interface in the network MainNetwork picks.
            Assert.Equal((3, 3, 1), (net.cables.Count, net.inputConnectors.Count, net.interfaces.Count));
            Assert.Contains(map.At<Building_Storage>(4, 6), net.connectedContainers);
            Assert.Contains(map.At<Building_Storage>(4, 4), net.connectedContainers);
            // Storage that sits beside the network but not under one of its connectors stays out
            // of connectedContainers.
            Assert.DoesNotContain(map.At<Building_Storage>(3, 6), net.connectedContainers);
            // The second network is the one without an interface; NetworkStorageTests removes it
            // by destroying the connectors at (1,2) and (2,2).
            Assert.Equal(2, map.Manager().AllNetworks.Count);
        }

        [Fact]
        public void RemovingACableSplitsTheNetworkOnTheNextTick()
        {
            Map map = Game.Sample();
            map.At(5, 4, "RimIOT_Cable").Destroy();
            // The count does not change right after Destroy and only reaches 3 after one more
            // tick, so the networks are rebuilt during the tick.
            Assert.Equal(2, map.Manager().AllNetworks.Count);
            LayoutMap.Tick(1);
            Assert.Equal(3, map.Manager().AllNetworks.Count);
            // No two of the three networks after the split share an id.
            Assert.Equal(3, map.Manager().AllNetworks.Select(n => n.networkId).Distinct().Count());
            // The interface's side no longer reaches any storage, while the part holding the
            // connector at (4,6) keeps all three containers.
            Assert.Empty(map.MainNetwork().connectedContainers);
            Assert.Equal(3, map.Manager().GetNetworkFor((Building)map.At(4, 6, "RimIOT_InputConnector")).connectedContainers.Count);
            // Putting the cable back and ticking once rejoins the parts, so the interface network
            // has all three containers again.
            LayoutMap.Spawn("RimIOT_Cable", new IntVec3(5, 0, 4), map);
            LayoutMap.Tick(1);
            Assert.Equal(3, map.MainNetwork().connectedContainers.Count);
        }

        [Fact]
        public void TwoConnectorsOverOneStorageAreAConflictWithNoDraw()
        {
            Map map = Game.Sample();
            Thing connector = map.At(1, 2, "RimIOT_InputConnector");
            // The other connector over the same storage is at (2,2); a conflicted connector draws
            // exactly 0 and names the conflict in its inspector text.
            Assert.True(connector.TryGetComp<Comp_InterfacePower>().isConflicted);
            Assert.Equal(0f, connector.TryGetComp<CompPowerTrader>().PowerOutput);
            Assert.Contains("Conflict: another input connector", connector.GetInspectString());
        }

        [Fact]
        public void InterfaceDrawsBasePlusItsShareOfTheCables()
        {
            Map map = Game.Sample();
            var iface = map.At<Building_Interface>(6, 3);
            // 100 W base + 3 cables x 20 W shared by 4 terminals.
            Assert.Equal(-115f, iface.GetComp<CompPowerTrader>().PowerOutput);
            map.At(5, 6, "RimIOT_Cable").Destroy();
            LayoutMap.Tick(1);
            // 2 cables shared by the same 4 terminals: the top connector still touches a cable.
            Assert.Equal(-110f, iface.GetComp<CompPowerTrader>().PowerOutput);
        }

        [Fact]
        public void NetworkIsUnpoweredWithoutAGenerator()
        {
            Map map = Game.Sample();
            StorageNetwork net = map.MainNetwork();
            // The same net object is checked again after the generator at (8,3) is gone;
            // unpowered, it finds no interface even from IntVec3.Zero, and a null network also
            // counts as unpowered.
            Assert.True(map.Manager().IsNetworkPowered(net));
            map.At(8, 3, "Generator").Destroy();
            LayoutMap.Tick(1);
            Assert.False(map.Manager().IsNetworkPowered(net));
            Assert.Null(net.FindClosestPoweredInterface(IntVec3.Zero, null, out _));
            Assert.False(map.Manager().IsNetworkPowered(null));
        }

        [Fact]
        public void InspectorShowsNetworkCountsPowerAndNotConnected()
        {
            Map map = Game.Sample();
            var iface = map.At<Building_Interface>(6, 3);
            string text = iface.GetInspectString();
            // These counts match the first test. 460 W is four times the interface's 115 W draw.
            Assert.Contains("Network: 3 containers, 3 cables", text);
            Assert.Contains("Power draw: 115 W", text);
            Assert.Contains("Network total power: 460 W", text);
            map.MainNetwork().metadata.playerGivenName = "Main";
            // The test lets 61 ticks pass before reading the renamed text, and again after
            // DeSpawn, so it does not rely on the inspector text changing at once.
            LayoutMap.Tick(61);
            Assert.Contains("Main - Network: 3 containers", iface.GetInspectString());
            iface.DeSpawn();
            LayoutMap.Tick(61);
            Assert.EndsWith("Not connected to a storage network", iface.GetInspectString());
        }

        [Fact]
        public void ConnectorPlacementIsRefusedNearAnotherConnectorOrOnClaimedStorage()
        {
            Map map = Game.Sample();
            ThingDef def = DefDatabase<ThingDef>.GetNamed("RimIOT_InputConnector");
            // The refusal reaches (3,6), one cell from the connector at (4,6), but not (2,6), two
            // cells away; the stockpile zone at (1,5) is refused as already claimed.
            Assert.Equal("Too close to another input connector", GenConstruct.CanPlaceBlueprintAt(def, new IntVec3(3, 0, 6), Rot4.North, map).Reason);
            Assert.Equal("This storage is already connected to a network", GenConstruct.CanPlaceBlueprintAt(def, new IntVec3(1, 0, 5), Rot4.North, map).Reason);
            Assert.True(GenConstruct.CanPlaceBlueprintAt(def, new IntVec3(2, 0, 6), Rot4.North, map).Accepted);
            Assert.True(GenConstruct.CanPlaceBlueprintAt(def, new IntVec3(10, 0, 5), Rot4.North, map).Accepted);
        }

        [Fact]
        public void PowerOverlayPrintsCablesTintedAndConnectorsAsIcons()
        {
            Map map = Game.Sample();
            var overlay = new SectionLayer_ThingsPowerGrid(map);
            overlay.Regenerate();
            // The colour check matches only the start of the RGBA text, so alpha is not compared;
            // the transmitter at (7,3) sits between the interface at (6,3) and the generator at
            // (8,3).
            Assert.Contains(overlay.printedLines, l => l.Contains("PowerConduit_Atlas RGBA(0.600, 0.200, 0.900") && l.Contains("(5, 0, 6)"));
            Assert.Contains(overlay.printedLines, l => l.Contains("RimIOT_InputConnector") && l.Contains("(4.50, 1.866, 5.50)"));
            Assert.Contains(overlay.printedLines, l => l.Contains("TransmitterAtlas") && l.Contains("(7, 0, 3)"));
        }

        [Fact]
        public void EveryTranslatedKeyIsShipped()
        {
            Game.Sample();
            foreach (string key in new[] { "RimIOT_NotConnected", "RimIOT_NetworkInfo", "RimIOT_ConnectorConflict", "RimIOT_PowerDraw",
                "RimIOT_NetworkTotalPower", "RimIOT_TooCloseToConnector", "RimIOT_ContainerAlreadyConnected" })
                Assert.True(key.CanTranslate(), key);
            // Translate fills the stored text through string.Format, so this key's value holds two
            // slots, containers first and cables second.
            Assert.Equal("Network: 2 containers, 5 cables", "RimIOT_NetworkInfo".Translate(2, 5));
        }
    }
}
