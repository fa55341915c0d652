/*
 * Declares what a storage source exposes: its slot-group parent, map, priority and settings,
 * acceptance checks for things and cells, stored things, a best-cell search, and hooks to
 * subscribe and unsubscribe add and remove callbacks.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
namespace RimIOT
{
    public interface IStorageAdapter
    {
        ISlotGroupParent Parent { get; }
        Map Map { get; }
        bool CanAccept(Thing thing);
        bool CellCanAccept(IntVec3 cell, Thing thing);
        StoragePriority Priority { get; }
        StorageSettings Settings { get; }
        void Subscribe(System.Action<Thing> onAdded, System.Action<Thing> onRemoved);
        void Unsubscribe(System.Action<Thing> onAdded, System.Action<Thing> onRemoved);
        IEnumerable<Thing> StoredThings { get; }
        bool TryFindBestCellFor(Thing thing, IntVec3 relativeTo, out IntVec3 cell);
    }
}
