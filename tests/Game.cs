// Builds maps for the tests through the example's host code; the game state is static, so tests run one at a time.
using System.IO;
using System.Linq;
using RimIOT.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RimIOT.Tests
{
    internal static class Game
    {
        /// <summary>
        /// Reads example/sample.layout under the folder LayoutMap.FindRoot returns, builds it and
        /// ticks once by default, because some network changes only show after a tick.
        /// </summary>
        public static Map Sample(int ticks = 1)
        {
            Map map = LayoutMap.Build(File.ReadAllText(Path.Combine(LayoutMap.FindRoot(), "example", "sample.layout")));
            LayoutMap.Tick(ticks);
            return map;
        }

        public static Map Build(string layout, int ticks = 1)
        {
            Map map = LayoutMap.Build(layout);
            LayoutMap.Tick(ticks);
            return map;
        }

        public static MapComponent_NetworkManager Manager(this Map map) => map.GetComponent<MapComponent_NetworkManager>();

        /// <summary>
        /// First throws when nothing of that type is on the cell, so a wrong coordinate fails the
        /// test at the lookup itself.
        /// </summary>
        public static T At<T>(this Map map, int x, int z) where T : Thing => new IntVec3(x, 0, z).GetThingList(map).OfType<T>().First();

        public static Thing At(this Map map, int x, int z, string defName) => new IntVec3(x, 0, z).GetThingList(map).First(t => t.def.defName == defName);

        /// <summary>
        /// Picks the first network with at least one interface, so networks made only of connectors
        /// or cables are never returned.
        /// </summary>
        public static StorageNetwork MainNetwork(this Map map) => map.Manager().AllNetworks.First(n => n.interfaces.Count > 0);
    }
}
