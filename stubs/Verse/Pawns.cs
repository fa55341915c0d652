// Stand-in for the game's pawns and their AI (Verse, Verse.AI): pawns with job, carry, path and
// inventory trackers, jobs, job drivers and toils, reachability by a flood fill over walkable
// cells, reservations, and the haul toils and haul job that the mod patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public Pawn_JobTracker jobs;
        public Pawn_CarryTracker carryTracker;
        public Pawn_PathFollower pather;
        public Pawn_InventoryTracker inventory;
        public Pawn_MutantTracker mutant;

        public Pawn()
        {
            jobs = new Pawn_JobTracker(this);
            carryTracker = new Pawn_CarryTracker(this);
            pather = new Pawn_PathFollower(this);
            inventory = new Pawn_InventoryTracker(this);
        }

        public RaceProperties RaceProps => def.race;
        public bool IsMutant => mutant != null;

        public override void Tick()
        {
            base.Tick();
            pather.PatherTick();
            jobs.curDriver?.DriverTick();
        }
    }

    public class Pawn_MutantTracker
    {
        public MutantDef Def;
    }

    public class Pawn_InventoryTracker
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(pawn);
        }
    }

    public class Pawn_CarryTracker
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_CarryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(pawn);
        }

        public Thing CarriedThing => innerContainer.Count == 0 ? null : innerContainer[0];

        /// <summary>What the pawn's carrying capacity and the def's stack limit leave, less what is already carried.</summary>
        public int AvailableStackSpace(ThingDef td)
        {
            int space = Mathf.Min(td.stackLimit, Mathf.FloorToInt(pawn.GetStatValue(StatDefOf.CarryingCapacity)));
            Thing carried = CarriedThing;
            if (carried != null)
            {
                if (carried.def != td) return 0;
                space -= carried.stackCount;
            }
            return Mathf.Max(0, space);
        }

        /// <summary>
        /// Picks up to count of the item (all of it when count is negative). The pawn must stand on
        /// or next to a spawned item, and with reserve set nobody else may hold it reserved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TryStartCarry(Thing item, int count, bool reserve = true)
        {
            if (item == null || item.Destroyed) return 0;
            if (item.Spawned && !pawn.Position.AdjacentTo8WayOrInside(item.Position)) return 0;
            if (reserve && item.Spawned && !pawn.CanReserve(item)) return 0;
            int num = Mathf.Min(count < 0 ? item.stackCount : count, item.stackCount);
            num = Mathf.Min(num, AvailableStackSpace(item.def));
            if (num <= 0) return 0;
            Thing picked = item.SplitOff(num);
            if (innerContainer.TryAdd(picked)) return num;
            GenPlace.TryPlaceThing(picked, pawn.Position, pawn.Map, ThingPlaceMode.Near);
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropCarriedThing(IntVec3 dropLoc, int count, ThingPlaceMode mode, out Thing resultingThing, Action<Thing, int> placedAction = null)
        {
            resultingThing = null;
            Thing carried = CarriedThing;
            if (carried == null || count == 0) return false;
            Thing toDrop = carried.SplitOff(count < 0 ? carried.stackCount : Math.Min(count, carried.stackCount));
            if (GenPlace.TryPlaceThing(toDrop, dropLoc, pawn.Map, mode, placedAction))
            {
                resultingThing = toDrop;
                return true;
            }
            if (!toDrop.Destroyed) innerContainer.TryAdd(toDrop);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing, Action<Thing, int> placedAction = null)
        {
            return TryDropCarriedThing(dropLoc, -1, mode, out resultingThing, placedAction);
        }
    }

    public enum Danger { None, Some, Deadly }
    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors, PassAllDestroyableThings }

    public struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;
        public TraverseMode mode;

        /// <summary>
        /// The three bash and avoid-grid flags are dropped in this stub, so callers get the same
        /// parms whatever they pass; the game's TraverseParms keeps them and pathing honours them.
        /// </summary>
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn, bool canBashDoors = false, bool alwaysUseAvoidGrid = false, bool canBashFences = false)
        {
            return new TraverseParms { pawn = pawn, maxDanger = maxDanger, mode = mode };
        }
    }

    public class Reachability
    {
        private readonly Map map;

        public Reachability(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// Only impassable things block a cell in this stub and terrain is never looked at, while
        /// the game's path grid also counts impassable terrain as unwalkable.
        /// </summary>
        public bool Walkable(IntVec3 c)
        {
            if (!c.InBounds(map)) return false;
            foreach (Thing t in map.thingGrid.ThingsListAt(c))
            {
                if (t.def.passability == Traversability.Impassable) return false;
            }
            return true;
        }

        /// <summary>
        /// The traverse parms are ignored, so danger and door rules never stop a path here as they
        /// can in the game.
        /// </summary>
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams)
        {
            return FindPath(start, dest, peMode) != null;
        }

        /// <summary>
        /// Breadth-first search over walkable cells, 8-way. OnCell must end on the target cell;
        /// the touch modes end on it or next to it. Returns the cells after start, or null.
        /// </summary>
        public List<IntVec3> FindPath(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            if (!dest.IsValid || !start.InBounds(map)) return null;
            IntVec3 target = dest.Cell;
            bool IsEnd(IntVec3 c) => peMode == PathEndMode.OnCell ? c == target : c.AdjacentTo8WayOrInside(target);
            var cameFrom = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 cur = open.Dequeue();
                if (IsEnd(cur))
                {
                    var path = new List<IntVec3>();
                    for (IntVec3 c = cur; c != start; c = cameFrom[c])
                        path.Insert(0, c);
                    return path;
                }
                foreach (IntVec3 offset in GenAdj.AdjacentCells8Way)
                {
                    IntVec3 next = cur + offset;
                    if (cameFrom.ContainsKey(next) || !Walkable(next)) continue;
                    cameFrom[next] = cur;
                    open.Enqueue(next);
                }
            }
            return null;
        }
    }

    public class ReservationManager
    {
        private readonly List<(Pawn claimant, LocalTargetInfo target, Job job)> reservations = new List<(Pawn, LocalTargetInfo, Job)>();

        /// <summary>
        /// stackCount and layer are ignored in this stub, so partial-stack reservations and
        /// separate reservation layers never apply as they do in the game.
        /// </summary>
        public bool CanReserve(Pawn claimant, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
        {
            if (!target.IsValid) return false;
            if (ignoreOtherReservations) return true;
            int others = 0;
            foreach (var r in reservations)
            {
                if (r.target == target && r.claimant != claimant) others++;
            }
            return others < maxPawns;
        }

        public bool ReservedBy(LocalTargetInfo target, Pawn claimant) => reservations.Exists(r => r.target == target && r.claimant == claimant);

        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns = 1)
        {
            if (!CanReserve(claimant, target, maxPawns)) return false;
            if (!ReservedBy(target, claimant)) reservations.Add((claimant, target, job));
            return true;
        }

        public void Release(LocalTargetInfo target, Pawn claimant, Job job)
        {
            reservations.RemoveAll(r => r.target == target && r.claimant == claimant && r.job == job);
        }

        public void ReleaseAllForTarget(Thing t)
        {
            reservations.RemoveAll(r => r.target.Thing == t);
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, Errored, InterruptForced }

    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger, bool canBashDoors = false, bool canBashFences = false, TraverseMode mode = TraverseMode.ByPawn)
        {
            return pawn.Spawned && pawn.Map.reachability.CanReach(pawn.Position, dest, peMode, TraverseParms.For(pawn, maxDanger, mode));
        }
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetB = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetC = LocalTargetInfo.Invalid;
        public List<LocalTargetInfo> targetQueueB;
        public List<int> countQueue;
        public int count = -1;

        public Job(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB)
        {
            this.def = def;
            this.targetA = targetA;
            this.targetB = targetB;
        }

        public LocalTargetInfo GetTarget(TargetIndex ind) => ind switch
        {
            TargetIndex.A => targetA,
            TargetIndex.B => targetB,
            TargetIndex.C => targetC,
            _ => LocalTargetInfo.Invalid
        };

        public void SetTarget(TargetIndex ind, LocalTargetInfo pack)
        {
            switch (ind)
            {
                case TargetIndex.A: targetA = pack; break;
                case TargetIndex.B: targetB = pack; break;
                case TargetIndex.C: targetC = pack; break;
            }
        }

        public override string ToString() => $"{def.defName} A={targetA} B={targetB} C={targetC} count={count}";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB = default) => new Job(def, targetA, targetB.IsValid ? targetB : LocalTargetInfo.Invalid);
    }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// The driver gets no toils and nothing runs them, so a started job here only has its fail
        /// conditions checked each tick, whereas the game's driver builds a toil list and steps
        /// through it.
        /// </summary>
        public void StartJob(Job newJob)
        {
            curJob = newJob;
            curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = newJob;
            curDriver.Notify_Starting();
        }

        /// <summary>
        /// startNewJob and canReturnToPool are ignored and no next job is started; only the
        /// reservation on targetA is released, where the game releases every reservation the job
        /// held.
        /// </summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            lastJobEndCondition = condition;
            if (curJob != null)
                pawn.Map?.reservationManager.Release(curJob.targetA, pawn, curJob);
            curJob = null;
            curDriver = null;
        }
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
    }

    public class JobDriver
    {
        public Pawn pawn;
        public Job job;
        /// <summary>Checked every tick; the first that holds ends the job as incompletable.</summary>
        protected List<Func<bool>> globalFailConditions = new List<Func<bool>>();

        public virtual void Notify_Starting()
        {
        }

        public void DriverTick()
        {
            CheckCurrentToilEndOrFail();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckCurrentToilEndOrFail()
        {
            foreach (Func<bool> failCondition in globalFailConditions)
            {
                if (failCondition())
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Fails while the destination cell is no longer valid storage for the hauled thing.</summary>
    public class JobDriver_HaulToCell : JobDriver
    {
        public override void Notify_Starting()
        {
            globalFailConditions.Add(() =>
            {
                Thing hauled = pawn.carryTracker.CarriedThing ?? job.targetA.Thing;
                return hauled == null || !job.targetB.Cell.IsValidStorageFor(pawn.Map, hauled);
            });
        }
    }

    public static class Toils_Haul
    {
        /// <summary>True, after ending the job, when the thing to carry is gone or held reserved by someone else.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ErrorCheckForCarry(Pawn pawn, Thing haulThing, bool canTakeFromInventory = false)
        {
            bool inInventory = canTakeFromInventory && pawn.inventory.innerContainer.Contains(haulThing);
            if (haulThing == null || haulThing.Destroyed || (!haulThing.Spawned && !inInventory) || !pawn.CanReserve(haulThing))
            {
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                return true;
            }
            return false;
        }

        /// <summary>A toil that drops the carried thing on the cell of the given job target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Toil PlaceHauledThingInCell(TargetIndex cellInd, Toil nextToilOnPlaceFailOrIncomplete, bool storageMode, bool tryStoreInSameStorageIfSpotCantHoldWholeStack = false)
        {
            var toil = new Toil();
            toil.initAction = () =>
            {
                Pawn actor = toil.actor;
                IntVec3 cell = actor.jobs.curJob.GetTarget(cellInd).Cell;
                // nextToilOnPlaceFailOrIncomplete and
                // tryStoreInSameStorageIfSpotCantHoldWholeStack are ignored, so a failed drop in
                // storage mode just leaves the thing carried, while the game's toil looks for
                // other storage and jumps to the given toil.
                if (!actor.carryTracker.TryDropCarriedThing(cell, ThingPlaceMode.Direct, out _) && !storageMode)
                    actor.carryTracker.TryDropCarriedThing(actor.Position, ThingPlaceMode.Near, out _);
            };
            return toil;
        }
    }

    public class Pawn_PathFollower
    {
        protected Pawn pawn;
        private LocalTargetInfo destination = LocalTargetInfo.Invalid;
        private PathEndMode peMode;
        private List<IntVec3> path;

        public Pawn_PathFollower(Pawn newPawn)
        {
            pawn = newPawn;
        }

        public LocalTargetInfo Destination => destination;
        public bool Moving => path != null;
        public List<IntVec3> CurPath => path;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest;
            this.peMode = peMode;
            path = pawn.Map.reachability.FindPath(pawn.Position, dest, peMode);
        }

        /// <summary>One cell along the path each tick.</summary>
        public void PatherTick()
        {
            // Move speed and cell costs play no part here, unlike the game's path follower.
            if (path == null) return;
            if (path.Count == 0)
            {
                path = null;
                return;
            }
            pawn.Position = path[0];
            path.RemoveAt(0);
        }
    }
}

namespace Verse
{
    // The game keeps this in Verse.AI; callers here reach it with `using Verse` alone.
    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
        {
            return p.Spawned && p.Map.reservationManager.CanReserve(p, target, maxPawns, stackCount, layer, ignoreOtherReservations);
        }

        public static bool CanReserveNew(this Pawn p, LocalTargetInfo target)
        {
            return target.IsValid && !p.Map.reservationManager.ReservedBy(target, p) && p.CanReserve(target);
        }

        /// <summary>
        /// stackCount, layer and errorOnFailed are ignored, so a failed reservation shows only in
        /// the false result, with no error logged as the game does when errorOnFailed is set.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            return p.Map.reservationManager.Reserve(p, job, target, maxPawns);
        }
    }
}
