// Does the host's part of starting a game: loads the defs and translations of the stand-in game and
// both mod parts, runs the startup classes, and builds a map from a text layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace RimIOT.Example
{
    /// <summary>
    /// A layout is two blocks of equal size split by a blank line, the first line being the top row.
    /// First block, a character a cell: '#' wall, '.' floor, 'S' shelf, 'A' the other mod's storage,
    /// 'Z' and 'Y' stockpile zones, '=' cable, 'I' interface, '+' power conduit, 'G' generator.
    /// Second block, placed on top: 'C' input connector, '=' cable, 's' steel, 'w' wood, 'm' meal,
    /// 'r' rice, 'B' workbench, '@' colonist, 'a' animal; '.' nothing.
    /// </summary>
    public static class LayoutMap
    {
        private static bool loaded;
        public static Pawn Colonist;
        public static IntVec3 ColonistCell;
        public static Pawn Animal;

        public static string FindRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "RimIOT.sln"))) return dir.FullName;
            }
            throw new DirectoryNotFoundException("RimIOT.sln not found above " + AppContext.BaseDirectory);
        }

        public static void LoadPlayData()
        {
            if (loaded) return;
            loaded = true;
            // Touch both mod assemblies so that the type lookup and the startup classes see them.
            _ = typeof(HarmonyPatches).Assembly;
            _ = typeof(Compat.ASF.ASFCompatInit).Assembly;
            string root = FindRoot();
            PlayDataLoader.LoadAllPlayData(Path.Combine(root, "stubs"), Path.Combine(root, "RimIOT"), Path.Combine(root, "RimIOTCompatASF"));
        }

        public static Map Build(string layoutText)
        {
            LoadPlayData();
            string[] lines = layoutText.Replace("\r", "").Split('\n');
            int split = Array.FindIndex(lines, l => l.Trim().Length == 0);
            string[] ground = lines.Take(split < 0 ? lines.Length : split).ToArray();
            string[] top = split < 0 ? new string[0] : lines.Skip(split + 1).Where(l => l.Trim().Length > 0).ToArray();
            int height = ground.Length, width = ground.Max(l => l.Length);

            Current.Game = new Game();
            var map = new Map(new IntVec3(width, 1, height));
            Current.Game.AddMap(map);
            Colonist = Animal = null;
            ColonistCell = IntVec3.Invalid;
            var zones = new Dictionary<char, Zone_Stockpile>();
            foreach (string[] block in new[] { ground, top })
            {
                for (int row = 0; row < block.Length; row++)
                {
                    for (int x = 0; x < block[row].Length; x++)
                        Place(map, block[row][x], new IntVec3(x, 0, height - 1 - row), zones);
                }
                // Zones are registered once their cells are all known, before anything is placed on them.
                foreach (Zone_Stockpile zone in zones.Values) map.zoneManager.RegisterZone(zone);
                zones.Clear();
            }
            map.FinalizeInit();
            Current.ProgramState = ProgramState.Playing;
            return map;
        }

        private static void Place(Map map, char ch, IntVec3 cell, Dictionary<char, Zone_Stockpile> zones)
        {
            switch (ch)
            {
                case '#': Spawn("Wall", cell, map); break;
                case 'S': Spawn("Shelf", cell, map); break;
                case 'A': Spawn("AdaptiveShelf", cell, map); break;
                case '=': Spawn("RimIOT_Cable", cell, map); break;
                case 'C': Spawn("RimIOT_InputConnector", cell, map); break;
                case 'I': Spawn("RimIOT_Interface", cell, map); break;
                case '+': Spawn("PowerConduit", cell, map); break;
                case 'G': Spawn("Generator", cell, map); break;
                case 'B': Spawn("Workbench", cell, map); break;
                case 's': Spawn("Steel", cell, map, 40); break;
                case 'w': Spawn("WoodLog", cell, map, 30); break;
                case 'm': Spawn("MealSimple", cell, map, 5); break;
                case 'r': Spawn("RawRice", cell, map, 20); break;
                case '@': ColonistCell = cell; Colonist = (Pawn)Spawn("Human", cell, map); break;
                case 'a': Animal = (Pawn)Spawn("Dog", cell, map); break;
                case 'Z':
                case 'Y':
                    if (!zones.TryGetValue(ch, out Zone_Stockpile zone))
                        zones[ch] = zone = new Zone_Stockpile { label = "stockpile " + ch };
                    zone.AddCell(cell);
                    break;
            }
        }

        public static Thing Spawn(string defName, IntVec3 cell, Map map, int count = 1)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            if (thing.def.category != ThingCategory.Item) thing.SetFaction(Faction.OfPlayer);
            return GenSpawn.Spawn(thing, cell, map);
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }
    }
}
