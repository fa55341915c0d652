/*
 * Keeps one pair of add and remove callbacks per slot group in a static dictionary and forwards
 * slot-group receive and lose events to the pair registered for that group. Registering replaces
 * any earlier pair for the same group, and unregistering drops the pair no matter who calls it.
 * Events for a null or unregistered group are ignored. Entries stay until they are removed or
 * ClearAll runs, since nothing here ties them to a map or game.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// Static router: maps vanilla SlotGroup callbacks (Notify_Received / Notify_Lost)
    /// to RimIOT-specific Action&lt;Thing&gt; handlers registered by VanillaStorageAdapter.
    /// 
    /// Registration lifecycle (driven by VanillaStorageAdapter):
    ///   Subscribe() → VanillaNotifyRouter.Register(slotGroup, onAdd, onRemove)
    ///   Unsubscribe() → VanillaNotifyRouter.Unregister(slotGroup)
    /// </summary>
    public static class VanillaNotifyRouter
    {
        // Keyed by SlotGroup instance (reference equality is correct here;
        // SlotGroups don't override GetHashCode structurally).
        private static Dictionary<SlotGroup, Callbacks> subscriptions =
            new Dictionary<SlotGroup, Callbacks>();

        /// <summary>
        /// This is a value type, so TryGetValue hands back a copy. That is enough here because the
        /// delegates are only invoked.
        /// </summary>
        private struct Callbacks
        {
            public Action<Thing> onAdded;
            public Action<Thing> onRemoved;
        }

        /// <summary>
        /// Register callbacks for a SlotGroup. Called by VanillaStorageAdapter.Subscribe().
        /// </summary>
        public static void Register(SlotGroup sg,
            Action<Thing> onAdd, Action<Thing> onRemove)
        {
            if (sg == null) return;
            // Indexer assignment overwrites, so a second adapter over the same group replaces the
            // first adapter's callbacks.
            subscriptions[sg] = new Callbacks { onAdded = onAdd, onRemoved = onRemove };
        }

        /// <summary>
        /// Remove callbacks for a SlotGroup. Called by VanillaStorageAdapter.Unsubscribe().
        /// </summary>
        public static void Unregister(SlotGroup sg)
        {
            if (sg != null)
                subscriptions.Remove(sg);
        }

        /// <summary>
        /// Routes a received thing to the registered onAdded callback.
        /// </summary>
        public static void NotifyReceived(SlotGroup sg, Thing thing)
        {
            // Either delegate may be null, and the null-conditional invoke skips it.
            if (sg != null && subscriptions.TryGetValue(sg, out var cb))
                cb.onAdded?.Invoke(thing);
        }

        /// <summary>
        /// Routes a lost thing to the registered onRemoved callback.
        /// </summary>
        public static void NotifyLost(SlotGroup sg, Thing thing)
        {
            if (sg != null && subscriptions.TryGetValue(sg, out var cb))
                cb.onRemoved?.Invoke(thing);
        }

        /// <summary>
        /// Clear all subscriptions.
        /// </summary>
        public static void ClearAll()
        {
            // Drops every registration at once. Adapters are not told, so they must subscribe
            // again to receive events.
            subscriptions.Clear();
        }
    }
}
