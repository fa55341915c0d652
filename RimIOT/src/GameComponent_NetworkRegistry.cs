/*
 * Keeps one metadata record per network id for the whole game. The records are saved as a list,
 * and an id-keyed dictionary is rebuilt from that list once loading finishes. Records are created
 * lazily on first request, can be read without creating one, and are pruned against a
 * caller-supplied set of live ids. Each path that adds or removes a record updates the list and
 * the dictionary together.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// GameComponent that persists NetworkMetadata (custom network names)
    /// across save/load via Scribe.
    /// 
    /// Uses GameComponent because NetworkMetadata is a POCO
    /// (not ThingWithComps). Scribe_Collections handles the list of POCOs.
    /// </summary>
    public class GameComponent_NetworkRegistry : GameComponent
    {
        /// <summary>
        /// This list is the only saved state. The dictionary is derived from it and must mirror it.
        /// </summary>
        private List<NetworkMetadata> allNetworks = new List<NetworkMetadata>();
        private Dictionary<string, NetworkMetadata> networkLookup = new Dictionary<string, NetworkMetadata>();

        public GameComponent_NetworkRegistry(Game game) { }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref allNetworks, "allNetworks", LookMode.Deep);
            // The lookup is rebuilt at PostLoadInit, after the deep-loaded records have their
            // fields set. A save without the list loads as empty.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (allNetworks == null)
                    allNetworks = new List<NetworkMetadata>();
                RebuildLookup();
            }
        }

        private void RebuildLookup()
        {
            networkLookup.Clear();
            // Drop entries that are null or have no id, index the rest.
            for (int i = allNetworks.Count - 1; i >= 0; i--)
            {
                // The loop walks backward so RemoveAt does not shift unvisited entries. When two
                // entries share an id, both stay in the list, and because the scan runs from the
                // end, entry 0 overwrites entry 1 and ends up indexed.
                NetworkMetadata m = allNetworks[i];
                if (m == null || string.IsNullOrEmpty(m.networkId))
                {
                    allNetworks.RemoveAt(i);
                    continue;
                }
                networkLookup[m.networkId] = m;
            }
        }

        /// <summary>
        /// Get or create metadata for a network.
        /// If this is a new network (no metadata exists), registers it with default state.
        /// </summary>
        public NetworkMetadata GetOrCreateMetadata(string networkId)
        {
            // A null id throws from the dictionary rather than returning a record.
            if (networkLookup.TryGetValue(networkId, out var existing))
                return existing;

            // A new record is stamped with the current game tick as its creation time.
            var fresh = new NetworkMetadata { networkId = networkId, createdTick = GenTicks.TicksGame };
            allNetworks.Add(fresh);
            networkLookup[networkId] = fresh;
            return fresh;
        }

        /// <summary>
        /// Get metadata for a network without creating one if missing.
        /// </summary>
        public NetworkMetadata TryGetMetadata(string networkId)
        {
            // Returns null when no record exists for the id.
            networkLookup.TryGetValue(networkId, out var result);
            return result;
        }

        /// <summary>
        /// Prune orphaned metadata: remove networks whose id is not in the given active set.
        /// </summary>
        public void PruneOrphanedNetworks(HashSet<string> activeIds)
        {
            // Walks backward for the same RemoveAt reason. An empty set removes every record.
            for (int i = allNetworks.Count - 1; i >= 0; i--)
            {
                if (!activeIds.Contains(allNetworks[i].networkId))
                {
                    networkLookup.Remove(allNetworks[i].networkId);
                    allNetworks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Exposes the live list itself, so callers see and can change the saved collection
        /// directly.
        /// </summary>
        public List<NetworkMetadata> AllNetworks => allNetworks;
    }
}
