/*
 * Wraps one ASF storage thing behind RimIOT's IStorageAdapter, passing acceptance checks,
 * settings, stored items and add/remove events through to it. CellCanAccept combines the
 * container's filter with a stacking test and a per-cell item count. TryFindBestCellFor first
 * looks for the nearest partly filled stack the thing can join, and only then falls back to the
 * nearest free cell. Subscribe and Unsubscribe must be given the same delegate instances, or the
 * handlers stay attached.
 */
using AdaptiveStorage;
using RimIOT;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimIOT.Compat.ASF
{
    /// <summary>
    /// Storage adapter for Adaptive Storage Framework (ASF) containers.
    ///
    /// RimIOT integration notes:
    ///   - CanAccept = ASF's own Accepts()
    ///   - CellCanAccept = Accepts() + per-cell capacity check using GetMaxItemsForCell()
    ///   - TryFindBestCellFor = prefer the nearest ASF cell where the thing can stack,
    ///     otherwise the nearest free cell
    /// </summary>
    public class ASFStorageAdapter : IStorageAdapter
    {
        private readonly ThingClass _asf;

        public ASFStorageAdapter(ThingClass asf) => _asf = asf;

        public ISlotGroupParent Parent => _asf;
        public Map Map => _asf.Map;

        public bool CanAccept(Thing thing)
        {
            return _asf.Accepts(thing);
        }

        public bool CellCanAccept(IntVec3 cell, Thing thing)
        {
            if (!_asf.Accepts(thing))
                return false;

            // Each cell has a max item count.
            int maxPerCell = _asf.GetMaxItemsForCell(ref cell);

            // The stacking test below only looks at stored things in the cell asked about.
            var storedThings = _asf.StoredThings;

            // Try to stack with an existing item in this cell
            if (storedThings.Any(t => storedThings.MapPositionOf(t) == cell && t.CanStackWith(thing) && t.stackCount < t.def.stackLimit))
                return true;

            // Count existing items in this specific cell
            int countInCell = 0;
            // Counts the stored things whose map position equals the requested cell.
            for (int i = 0; i < storedThings.Count; i++)
            {
                if (storedThings.MapPositionOf(storedThings[i]) == cell)
                    countInCell++;
            }

            // For example, with maxPerCell 3 and two things already in the cell, 2 < 3 gives true;
            // a third thing makes the cell full.
            return countInCell < maxPerCell;
        }

        /// <summary>
        /// Read through Settings on each access, so it follows changes to the container's store
        /// settings.
        /// </summary>
        public StoragePriority Priority => Settings.Priority;
        public StorageSettings Settings => _asf.GetStoreSettings();

        /// <summary>
        /// Handlers go directly onto the container's events; removal matches by delegate equality.
        /// </summary>
        public void Subscribe(Action<Thing> onAdded, Action<Thing> onRemoved)
        {
            _asf.ReceivedThing += onAdded;
            _asf.LostThing += onRemoved;
        }

        public void Unsubscribe(Action<Thing> onAdded, Action<Thing> onRemoved)
        {
            _asf.ReceivedThing -= onAdded;
            _asf.LostThing -= onRemoved;
        }

        public IEnumerable<Thing> StoredThings => _asf.StoredThings;

        public bool TryFindBestCellFor(Thing thing, IntVec3 relativeTo, out IntVec3 cell)
        {
            // Set first so that the out value is Invalid on every false return.
            cell = IntVec3.Invalid;

            if (!_asf.Accepts(thing))
                return false;

            // Strategy 1: find a cell where we can stack onto an existing item
            var storedThings = _asf.StoredThings;
            float bestDistSq = float.MaxValue;
            IntVec3 bestStackCell = IntVec3.Invalid;

            for (int i = 0; i < storedThings.Count; i++)
            {
                var existing = storedThings[i];
                if (!existing.CanStackWith(thing))
                    continue;
                // Full stacks are skipped, so only partly filled compatible stacks are candidates.
                if (existing.stackCount >= existing.def.stackLimit)
                    continue;

                var existingPos = storedThings.MapPositionOf(existing);
                float distSq = (relativeTo - existingPos).LengthHorizontalSquared;
                // Strict less-than keeps the first of equally near stacks in stored order.
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestStackCell = existingPos;
                }
            }

            // A stackable cell wins even when a free cell lies nearer to relativeTo.
            if (bestStackCell.IsValid)
            {
                cell = bestStackCell;
                return true;
            }

            // Strategy 2: use ASF's FreeMapCells property.
            // Pick the one closest to the relative position.
            float bestFreeDistSq = float.MaxValue;

            foreach (var freeCell in _asf.FreeMapCells)
            {
                float distSq = (relativeTo - freeCell).LengthHorizontalSquared;
                if (distSq < bestFreeDistSq)
                {
                    bestFreeDistSq = distSq;
                    cell = freeCell;
                }
            }

            // If there are no free cells, cell is still Invalid here and the method returns false.
            return cell.IsValid;
        }
    }
}
