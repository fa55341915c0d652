/*
 * Presents a vanilla storage building or zone through a common storage interface covering
 * acceptance checks, priority and settings, stored items, add and remove notifications, and choice
 * of a drop cell. The slot group is fetched once at construction and backs notifications, stored
 * items and cell search. Map and settings are read from the parent on each call. Notifications are
 * not raised here: subscribing hands the callbacks to the static router, keyed by that slot group.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// Wraps a RimWorld <see cref="ISlotGroupParent"/>
    /// building as a unified <see cref="IStorageAdapter"/>.
    /// 
    /// Notification: routed through <c>VanillaNotifyRouter</c>.
    /// </summary>
    public class VanillaStorageAdapter : IStorageAdapter
    {
        private readonly ISlotGroupParent _parent;
        /// <summary>
        /// Captured once. If the parent had no slot group at construction, stored things are null,
        /// cell search fails and subscriptions are ignored.
        /// </summary>
        private readonly SlotGroup _slotGroup;

        public VanillaStorageAdapter(ISlotGroupParent parent)
        {
            _parent = parent;
            _slotGroup = parent.GetSlotGroup();
        }

        public ISlotGroupParent Parent => _parent;
        public Map Map
        {
            get
            {
                // Buildings and zones are the only parent kinds resolved. Any other yields null,
                // which makes every cell check fail.
                if (_parent is Thing t) return t.Map;
                if (_parent is Zone z) return z.Map;
                return null;
            }
        }

        public bool CanAccept(Thing thing)
        {
            // Haul destinations answer through their own Accepts, and other parents fall back to
            // the storage settings.
            if (_parent is IHaulDestination hd)
                return hd.Accepts(thing);
            // Fallback: ask the storage settings directly.
            return Settings.AllowedToAccept(thing);
        }

        public bool CellCanAccept(IntVec3 cell, Thing thing)
        {
            var map = Map;
            if (map == null) return false;
            // No hauling pawn is passed, so only cell validity for the player faction is tested,
            // not whether a pawn can reach the cell.
            return StoreUtility.IsGoodStoreCell(cell, map, thing,
                null, Faction.OfPlayer);
        }

        public StoragePriority Priority => Settings.Priority;
        public StorageSettings Settings => _parent.GetStoreSettings();

        public void Subscribe(System.Action<Thing> onAdded, System.Action<Thing> onRemoved)
        {
            VanillaNotifyRouter.Register(_slotGroup, onAdded, onRemoved);
        }

        public void Unsubscribe(System.Action<Thing> onAdded, System.Action<Thing> onRemoved)
        {
            // The handler arguments are ignored. Whatever pair is registered for this slot group
            // is dropped, including a pair registered by another adapter over the same group.
            VanillaNotifyRouter.Unregister(_slotGroup);
        }

        public IEnumerable<Thing> StoredThings => _slotGroup?.HeldThings;

        /// <summary>
        /// Find the best destination cell inside this building for the given thing.
        /// Prefers the nearest good cell that already holds a stack with room,
        /// otherwise the nearest good cell.
        /// </summary>
        public bool TryFindBestCellFor(Thing thing, IntVec3 relativeTo, out IntVec3 cell)
        {
            cell = IntVec3.Invalid;
            if (_slotGroup == null) return false;

            var map = Map;
            if (map == null) return false;

            IntVec3 bestCell = IntVec3.Invalid;
            IntVec3 fallbackCell = IntVec3.Invalid;
            float bestDistSq = float.MaxValue;
            float fallbackDistSq = float.MaxValue;

            foreach (var c in _slotGroup.CellsList)
            {
                if (!StoreUtility.IsGoodStoreCell(c, map, thing, null, Faction.OfPlayer))
                    continue;

                // Look for a storable stack in the cell that can still take more of `thing`.
                var contents = map.thingGrid.ThingsListAt(c);
                bool hasAvailableStack = false;
                for (int k = 0; k < contents.Count; k++)
                {
                    var t = contents[k];
                    // A stack counts only if it is storable, can merge with the thing, and is
                    // below its stack limit.
                    if (!t.def.EverStorable(false)) continue;
                    if (!t.CanStackWith(thing)) continue;
                    if (t.stackCount >= t.def.stackLimit) continue;
                    hasAvailableStack = true;
                    break;
                }

                // With relativeTo at (0,0), a cell at (2,0) holding a half stack (distance² 4)
                // beats an empty cell at (1,0) (distance² 1), because any cell with room in a
                // matching stack outranks every cell without one. Strict comparisons keep the
                // first-listed cell on ties.
                float d = (relativeTo - c).LengthHorizontalSquared;
                if (hasAvailableStack && d < bestDistSq)
                {
                    bestDistSq = d;
                    bestCell = c;
                }
                else if (!hasAvailableStack && d < fallbackDistSq)
                {
                    fallbackDistSq = d;
                    fallbackCell = c;
                }
            }

            // Returns false, with the cell left invalid, when no cell passed the store check.
            cell = bestCell.IsValid ? bestCell : fallbackCell;
            return cell.IsValid;
        }
    }
}
