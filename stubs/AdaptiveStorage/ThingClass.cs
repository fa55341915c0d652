// Stand-in for the other storage mod's storage building (AdaptiveStorage.ThingClass), with the
// members that the compat part calls: acceptance, per-cell item limits, the stored things and
// their cells, free cells, and events raised when it receives or loses a thing.
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace AdaptiveStorage
{
    public class ThingClass : Building_Storage
    {
        public event Action<Thing> ReceivedThing;
        public event Action<Thing> LostThing;

        public StoredThingCollection StoredThings => new StoredThingCollection(this);

        public int GetMaxItemsForCell(ref IntVec3 cell) => def.building?.maxItemsInCell ?? 1;

        /// <summary>The storage cells that still hold fewer things than their limit.</summary>
        public IEnumerable<IntVec3> FreeMapCells
        {
            get
            {
                foreach (IntVec3 cell in AllSlotCellsList())
                {
                    IntVec3 c = cell;
                    int count = 0;
                    foreach (Thing t in c.GetThingList(Map))
                    {
                        if (t.def.EverStorable(false)) count++;
                    }
                    if (count < GetMaxItemsForCell(ref c)) yield return c;
                }
            }
        }

        public override void Notify_ReceivedThing(Thing newItem)
        {
            base.Notify_ReceivedThing(newItem);
            ReceivedThing?.Invoke(newItem);
        }

        public override void Notify_LostThing(Thing newItem)
        {
            base.Notify_LostThing(newItem);
            LostThing?.Invoke(newItem);
        }
    }

    /// <summary>The things held in the storage's cells, in cell order.</summary>
    public class StoredThingCollection : IEnumerable<Thing>
    {
        private readonly List<Thing> things;

        public StoredThingCollection(ThingClass storage)
        {
            things = new List<Thing>(storage.GetSlotGroup().HeldThings);
        }

        public int Count => things.Count;
        public Thing this[int index] => things[index];

        public IntVec3 MapPositionOf(Thing thing) => thing.Position;

        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
