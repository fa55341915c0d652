// Stand-in for the game's basic value types and enums (Verse): cells, rotations, targets,
// acceptance reports, ticks, the current game and the Find shortcuts.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public float LengthHorizontal => Mathf.Sqrt(LengthHorizontalSquared);
        public int LengthManhattan => Math.Abs(x) + Math.Abs(z);

        public int DistanceToSquared(IntVec3 b) => (this - b).LengthHorizontalSquared;

        public bool AdjacentTo8WayOrInside(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1;

        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells8Way =
        {
            new IntVec3(0, 0, 1), new IntVec3(1, 0, 1), new IntVec3(1, 0, 0), new IntVec3(1, 0, -1),
            new IntVec3(0, 0, -1), new IntVec3(-1, 0, -1), new IntVec3(-1, 0, 0), new IntVec3(-1, 0, 1)
        };

        /// <summary>
        /// Treats the thing as a single cell at its position, whereas the game's version walks
        /// around the whole footprint of larger things, using their size and rotation.
        /// </summary>
        public static IEnumerable<IntVec3> CellsAdjacent8Way(this Thing t)
        {
            foreach (IntVec3 offset in AdjacentCells8Way)
                yield return t.Position + offset;
        }
    }

    public struct Rot4
    {
        public byte rotInt;
        public static Rot4 North => new Rot4();
    }

    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct }
    public enum WipeMode { Vanish, FullRefund }
    public enum ThingPlaceMode { Direct, Near }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum SurfaceType { None, Item, Eat }
    public enum ThingCategory { None, Pawn, Item, Building, Plant }
    public enum ProgramState { Entry, MapInitializing, Playing }

    public struct AcceptanceReport
    {
        private readonly string reasonTextInt;
        private readonly bool acceptedInt;

        public AcceptanceReport(string reasonText)
        {
            acceptedInt = false;
            reasonTextInt = reasonText;
        }

        private AcceptanceReport(bool accepted)
        {
            acceptedInt = accepted;
            reasonTextInt = null;
        }

        public bool Accepted => acceptedInt;
        public string Reason => reasonTextInt;
        public static AcceptanceReport WasAccepted => new AcceptanceReport(true);
        public static AcceptanceReport WasRejected => new AcceptanceReport(false);
        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport(value);
        public static implicit operator AcceptanceReport(string value) => new AcceptanceReport(value);
        public override string ToString() => Accepted ? "accepted" : $"rejected: {Reason}";
    }

    public enum TargetIndex { None, A, B, C }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public static bool operator ==(LocalTargetInfo a, LocalTargetInfo b) => a.thingInt == b.thingInt && (a.thingInt != null || a.cellInt == b.cellInt);
        public static bool operator !=(LocalTargetInfo a, LocalTargetInfo b) => !(a == b);
        public override bool Equals(object obj) => obj is LocalTargetInfo other && this == other;
        public override int GetHashCode() => thingInt != null ? thingInt.GetHashCode() : cellInt.GetHashCode();
        public override string ToString() => thingInt != null ? thingInt.ToString() : cellInt.IsValid ? cellInt.ToString() : "null";
    }

    public class TickManager
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        /// <summary>One game tick: power nets first, then things, then map and game components.</summary>
        public void DoSingleTick()
        {
            // The game's tick also runs its own thing tick lists, the world and the storyteller;
            // this stub only advances the counter, then runs each map's MapTick and each game
            // component.
            ticksGameInt++;
            foreach (Map map in Find.Maps)
                map.MapTick();
            foreach (GameComponent comp in Current.Game.components)
                comp.GameComponentTick();
        }
    }

    public static class GenTicks
    {
        public static int TicksGame => Current.Game?.tickManager.TicksGame ?? 0;
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public static class Find
    {
        public static List<Map> Maps => Current.Game.Maps;
        public static TickManager TickManager => Current.Game.tickManager;
    }
}
