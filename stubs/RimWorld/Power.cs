// Stand-in for the game's power grid and its overlay (RimWorld, Verse): power comps, power nets
// formed from transmitters that touch (8-way) with each user joined to a transmitter next to it,
// a net tick that switches every consumer on only while the plants cover the draw, and the
// section layers, graphics and printers that record what the overlay would draw.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class CompProperties_Power : CompProperties
    {
        /// <summary>Watts drawn; a negative value is what a plant produces.</summary>
        public float basePowerConsumption;
        public bool transmitsPower;

        public CompProperties_Power()
        {
            compClass = typeof(CompPowerTrader);
        }
    }

    public class CompPower : ThingComp
    {
        public PowerNet PowerNet;

        public CompProperties_Power Props => (CompProperties_Power)props;

        public override void PostSpawnSetup(bool respawningAfterLoad) => parent.Map.powerNetManager.Register(this);
        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish) => map.powerNetManager.Deregister(this);

        public void CompPrintForPowerGrid(SectionLayer layer)
        {
            if (Props.transmitsPower)
            {
                PowerOverlayMats.TransmitterGraphic.Print(layer, parent, 0f);
                return;
            }
            Vector3 pos = parent.Position.ToVector3Shifted();
            pos.y = AltitudeLayer.MetaOverlays.AltitudeFor();
            Printer_Plane.PrintPlane(layer, pos, Vector2.one, PowerOverlayMats.UserMat);
        }
    }

    public class CompPowerTransmitter : CompPower
    {
    }

    public class CompPowerTrader : CompPower
    {
        public float PowerOutput { get; set; }
        public bool PowerOn { get; set; }

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            PowerOutput = -Props.basePowerConsumption;
        }

        public override string CompInspectStringExtra() => PowerOutput >= 0f
            ? $"Power output: {PowerOutput:F0} W"
            : $"Power needed: {-PowerOutput:F0} W" + (PowerOn ? "" : " (no power)");
    }

    public class CompPowerPlant : CompPowerTrader
    {
    }

    public class PowerNet
    {
        public readonly List<CompPower> members = new List<CompPower>();

        public float Supply => members.OfType<CompPowerPlant>().Sum(p => p.PowerOutput);
        public float Demand => members.OfType<CompPowerTrader>().Where(c => !(c is CompPowerPlant) && c.PowerOutput < 0f).Sum(c => -c.PowerOutput);

        /// <summary>
        /// This stub has no batteries: consumers run only while the plants alone cover the whole
        /// demand, and all of them switch on or off together. In the game, a power net also draws
        /// on the energy stored in batteries.
        /// </summary>
        public void PowerNetTick()
        {
            bool on = members.OfType<CompPowerPlant>().Any() && Supply >= Demand;
            foreach (CompPowerTrader trader in members.OfType<CompPowerTrader>())
                trader.PowerOn = trader is CompPowerPlant || on;
        }
    }

    public class PowerNetManager
    {
        private readonly Map map;
        private readonly List<CompPower> comps = new List<CompPower>();
        private readonly List<PowerNet> nets = new List<PowerNet>();
        private bool dirty;

        public PowerNetManager(Map map)
        {
            this.map = map;
        }

        public List<PowerNet> AllNetsListForReading => nets;

        public void Register(CompPower comp)
        {
            comps.Add(comp);
            dirty = true;
        }

        public void Deregister(CompPower comp)
        {
            comps.Remove(comp);
            comp.PowerNet = null;
            dirty = true;
        }

        public void PowerNetsTick()
        {
            if (dirty) RebuildNets();
            foreach (PowerNet net in nets)
                net.PowerNetTick();
        }

        /// <summary>
        /// In this stub, transmitters join when they touch in any of the eight directions, and a
        /// user joins only a transmitter on or right beside its own cell. In the game, a user can
        /// connect to a conduit several cells away.
        /// </summary>
        private void RebuildNets()
        {
            dirty = false;
            nets.Clear();
            foreach (CompPower comp in comps)
                comp.PowerNet = null;
            CompPower TransmitterAt(IntVec3 c, CompPower except) =>
                comps.FirstOrDefault(o => o != except && o.Props.transmitsPower && o.parent.Position == c);
            foreach (CompPower start in comps.Where(c => c.Props.transmitsPower))
            {
                if (start.PowerNet != null) continue;
                var net = new PowerNet();
                var open = new Queue<CompPower>();
                open.Enqueue(start);
                start.PowerNet = net;
                while (open.Count > 0)
                {
                    CompPower cur = open.Dequeue();
                    net.members.Add(cur);
                    foreach (IntVec3 c in cur.parent.CellsAdjacent8Way().Append(cur.parent.Position))
                    {
                        CompPower next = TransmitterAt(c, cur);
                        if (next == null || next.PowerNet != null) continue;
                        next.PowerNet = net;
                        open.Enqueue(next);
                    }
                }
                nets.Add(net);
            }
            foreach (CompPower user in comps.Where(c => !c.Props.transmitsPower))
            {
                CompPower transmitter = user.parent.CellsAdjacent8Way().Append(user.parent.Position)
                    .Select(c => TransmitterAt(c, user)).FirstOrDefault(t => t != null);
                user.PowerNet = transmitter?.PowerNet;
                user.PowerNet?.members.Add(user);
                if (user.PowerNet == null && user is CompPowerTrader trader) trader.PowerOn = false;
            }
        }
    }

    public static class PowerOverlayMats
    {
        public static readonly Graphic_LinkedTransmitter TransmitterGraphic = new Graphic_LinkedTransmitter(
            GraphicDatabase.Get<Graphic_Single>("Things/Special/Power/TransmitterAtlas", ShaderDatabase.MetaOverlay, Vector2.one, Color.white));
        public static readonly Material UserMat = MaterialPool.MatFrom("Things/Special/Power/PowerUser", ShaderDatabase.MetaOverlay, Color.white);
    }

    /// <summary>The power grid overlay: every thing with a power comp prints itself onto it.</summary>
    public class SectionLayer_ThingsPowerGrid : SectionLayer_Things
    {
        public SectionLayer_ThingsPowerGrid(Map map) : base(map)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void TakePrintFrom(Thing t)
        {
            t.TryGetComp<CompPower>()?.CompPrintForPowerGrid(this);
        }
    }
}

namespace Verse
{
    public enum AltitudeLayer { Terrain, Floor, Item, Building, Pawn, MetaOverlays }

    public static class Altitudes
    {
        public const float AltInc = 0.03658537f;

        public static float AltitudeFor(this AltitudeLayer alt) => (int)alt * 0.3658537f;
    }

    /// <summary>Records one line per printed shape instead of building a mesh.</summary>
    public abstract class SectionLayer
    {
        public readonly Map map;
        /// <summary>
        /// SectionLayer here only collects one text line per printed shape, so printedLines is all
        /// that a regenerate produces. The game's section layers build meshes instead.
        /// </summary>
        public readonly List<string> printedLines = new List<string>();

        protected SectionLayer(Map map)
        {
            this.map = map;
        }

        public void Record(string line) => printedLines.Add(line);
    }

    public abstract class SectionLayer_Things : SectionLayer
    {
        protected SectionLayer_Things(Map map) : base(map)
        {
        }

        public void Regenerate()
        {
            printedLines.Clear();
            foreach (Thing t in map.listerThings.AllThings)
                TakePrintFrom(t);
        }

        protected abstract void TakePrintFrom(Thing t);
    }

    public class GraphicData
    {
        public string texPath;
    }

    public class Graphic
    {
        public string path;
        public Shader shader;
        public Vector2 drawSize;
        public Color color;
        public GraphicData data;

        public virtual void Print(SectionLayer layer, Thing thing, float extraRotation)
        {
            layer.Record($"{GetType().Name} {path} {color} at {thing.Position}");
        }
    }

    public class Graphic_Single : Graphic
    {
    }

    /// <summary>Prints its sub graphic as an atlas linked to the power transmitters beside the thing.</summary>
    public class Graphic_LinkedTransmitter : Graphic
    {
        private readonly Graphic subGraphic;

        public Graphic_LinkedTransmitter(Graphic subGraphic)
        {
            this.subGraphic = subGraphic;
        }

        public override void Print(SectionLayer layer, Thing thing, float extraRotation)
        {
            var links = new List<string>();
            string[] names = { "N", "E", "S", "W" };
            IntVec3[] dirs = { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
            for (int i = 0; i < 4; i++)
            {
                bool linked = (thing.Position + dirs[i]).GetThingList(layer.map)
                    .Any(t => t != thing && t.TryGetComp<RimWorld.CompPower>()?.Props.transmitsPower == true);
                if (linked) links.Add(names[i]);
            }
            layer.Record($"linked atlas {subGraphic.path} {subGraphic.color} at {thing.Position} links [{string.Join(",", links)}]");
        }
    }

    public static class GraphicDatabase
    {
        /// <summary>
        /// This cache's key leaves out the shader and draw size, so a later request for the same
        /// type, path and color with another shader or size gets the first graphic back. The game's
        /// graphic cache keeps such requests apart.
        /// </summary>
        private static readonly Dictionary<(System.Type, string, Color), Graphic> cache = new Dictionary<(System.Type, string, Color), Graphic>();

        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new()
        {
            if (!cache.TryGetValue((typeof(T), path, color), out Graphic graphic))
            {
                graphic = new T { path = path, shader = shader, drawSize = drawSize, color = color };
                cache[(typeof(T), path, color)] = graphic;
            }
            return (T)graphic;
        }
    }

    public static class ShaderDatabase
    {
        public static readonly Shader MetaOverlay = new Shader("MetaOverlay");
    }

    public static class MaterialPool
    {
        private static readonly Dictionary<(string, Shader, Color), Material> pool = new Dictionary<(string, Shader, Color), Material>();

        public static Material MatFrom(string texPath, Shader shader, Color color)
        {
            if (!pool.TryGetValue((texPath, shader, color), out Material mat))
            {
                mat = new Material(texPath, shader, color);
                pool[(texPath, shader, color)] = mat;
            }
            return mat;
        }
    }

    public static class Printer_Plane
    {
        public static void PrintPlane(SectionLayer layer, Vector3 center, Vector2 size, Material mat, float rot = 0f, bool flipUv = false,
            Vector2[] uvs = null, Color32[] colors = null, float topVerticesAltitudeBias = 0.01f, float uvzPayload = 0f)
        {
            layer.Record(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "plane {0} at ({1:F2}, {2:F3}, {3:F2}) size {4:F1}x{5:F1}", mat, center.x, center.y, center.z, size.x, size.y));
        }
    }
}
