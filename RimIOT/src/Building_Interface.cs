/*
 * Adds an interface building whose inspector shows how many containers and cables its storage
 * network has, with the network's player-given name in front when one is set. The network is
 * resolved through the map's network manager and kept in a short-lived cache, and the power comp
 * is captured once at spawn for the powered check. A missing map, manager or network all lead to a
 * single "not connected" line.
 */
using RimWorld;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// Building_Interface (Standard Port).
    /// </summary>
    /// <remarks>
    /// NETWORK ROLE: Storage Report + (optional) Multi-Chute Consumption.
    ///
    /// PERFORMANCE (Network cache): resolving the network means a map component
    /// lookup, and `GetInspectString` reads it for every rendered inspector.
    /// The resolved network is therefore held for a bounded TTL (60 ticks),
    /// and looked up again on every access while none is cached.
    /// </remarks>
    public class Building_Interface : Building
    {
        private StorageNetwork cachedNetwork;
        private int lastNetworkCheckTick = -1;
        /// <summary>
        /// The comparison is strict, so a network looked up at tick 1000 is reused through tick
        /// 1060 and fetched again at tick 1061.
        /// </summary>
        private const int NETWORK_LOOKUP_TTL_TICKS = 60;
        private CompPowerTrader cachedPower;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // Cache power trader reference (saves GetComp<T>() calls per tick)
            cachedPower = GetComp<CompPowerTrader>();
        }

        /// <summary>
        /// Check if this Interface has power. Used by StorageNetwork to
        /// filter powered-off Interfaces from online count.
        /// Non-powered Interfaces are still in the network but don't count
        /// toward the "online" threshold for network separation.
        /// Interfaces without a power comp are always considered powered.
        /// </summary>
        public bool IsPowered => cachedPower == null || cachedPower.PowerOn;

        public StorageNetwork Network
        {
            get
            {
                // A null result is never cached, so while no network is found, every read repeats
                // the manager lookup.
                int ticksGame = GenTicks.TicksGame;

                // Refresh the cache periodically (every 60 ticks) or while no network is cached
                if (cachedNetwork == null || ticksGame - lastNetworkCheckTick > NETWORK_LOOKUP_TTL_TICKS)
                {
                    lastNetworkCheckTick = ticksGame;
                    // Null-safe: an unspawned interface has no map.
                    cachedNetwork = base.Map?
                        .GetComponent<MapComponent_NetworkManager>()
                        ?.GetNetworkFor(this);
                }
                // Within the window the same instance is returned even if the manager would now
                // resolve a different one.
                return cachedNetwork;
            }
        }

        public override string GetInspectString()
        {
            string s = base.GetInspectString();
            StorageNetwork net = Network;
            if (net == null) return s + "\n" + "RimIOT_NotConnected".Translate();

            // Counts are read from the network at call time; only the network reference itself is
            // cached.
            int containers = net.connectedContainers.Count;
            int cables = net.CableCount;
            string info = "RimIOT_NetworkInfo".Translate(containers, cables);

            // Show player-given name in inspector.
            // Name is optional : absent = unnamed network.
            string displayName = net.metadata?.playerGivenName;
            // With a name set, the line reads as the name, a dash, then the translated counts.
            if (!string.IsNullOrEmpty(displayName))
                info = $"{displayName} - {info}";

            // Some buildings have an empty base string, and the check keeps the output from
            // starting with a blank line.
            return string.IsNullOrEmpty(s) ? info : s + "\n" + info;
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            base.DeSpawn(mode);
            // No need to deregister; the Network property re-resolves after its cache window.
        }
    }
}
