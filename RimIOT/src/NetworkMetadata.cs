/*
 * Holds per-network data saved and loaded through Scribe: the id, a player-given name, a creation
 * tick and two running item counts, each count defaulting to 0 when absent.
 */
using Verse;

namespace RimIOT
{
    public class NetworkMetadata : IExposable
    {
        public string networkId;
        public string playerGivenName;
        public int createdTick;
        public long totalItemsTransferred;
        /// <summary>
        /// Raised once for each successful move in MapComponent_NetworkManager.TickRebalance.
        /// </summary>
        public long totalItemsRebalanced;

        public void ExposeData()
        {
            Scribe_Values.Look(ref networkId, "networkId");
            Scribe_Values.Look(ref playerGivenName, "playerGivenName");
            Scribe_Values.Look(ref createdTick, "createdTick", 0);
            Scribe_Values.Look(ref totalItemsTransferred, "totalItemsTransferred", 0L);
            Scribe_Values.Look(ref totalItemsRebalanced, "totalItemsRebalanced", 0L);
        }
    }
}
