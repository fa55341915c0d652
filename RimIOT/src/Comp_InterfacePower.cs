/*
 * Sets the power draw of a network terminal from its network's cable count, splitting the cable
 * cost across all interfaces and input connectors on that network. The inspector reports this
 * terminal's draw and the network's summed draw. Draw changes only when RecalculatePowerDraw is
 * called with a cable count. The stored value is what the inspector and every other terminal's
 * total read. A conflicted terminal is forced to zero output and switched off.
 */
using RimWorld;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// These are defaults, used unless the def sets them, and both values are in watts.
    /// </summary>
    public class CompProperties_InterfacePower : CompProperties
    {
        public float baseDraw = 100f; // eg. 100W per interface
        public float drawPerCable = 20f; // Added per cable in network

        public CompProperties_InterfacePower()
        {
            compClass = typeof(Comp_InterfacePower);
        }
    }

    public class Comp_InterfacePower : ThingComp
    {
        /// <summary>
        /// This is resolved after spawn. While it is null, recalculation does nothing and the
        /// inspector shows no power lines.
        /// </summary>
        private CompPowerTrader powerTrader;
        /// <summary>
        /// Holds the last computed draw in watts as a positive number. It stays 0 until the first
        /// recalculation and is read directly when other terminals sum the network total.
        /// </summary>
        private float currentDraw = 0f;

        // Connector Conflict State
        public bool isConflicted = false; // Set by StorageNetwork if conflict found

        public CompProperties_InterfacePower Props => (CompProperties_InterfacePower)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            powerTrader = parent.GetComp<CompPowerTrader>();
        }

        /// <summary>
        /// Worked example with the defaults: 10 cables and 4 terminals give 10 × 20 = 200 W of
        /// cable cost, split to 50 W, plus the 100 W base for 150 W, applied as an output of -150.
        /// </summary>
        public void RecalculatePowerDraw(int cableCount)
        {
            if (powerTrader == null) return;

            if (isConflicted)
            {
                // Conflict = Unplugged (Zero Draw, Power Off)
                currentDraw = 0f;
                powerTrader.PowerOutput = 0f;
                // PowerOn is written only when it is currently on.
                if (powerTrader.PowerOn) powerTrader.PowerOn = false;
                return;
            }

            // D = Base + (CableCount * Per_Cable) / Terminals.

            // Calculate terminal count (interfaces + input connectors)
            StorageNetwork net = parent.Map?.GetComponent<MapComponent_NetworkManager>()?.GetNetworkFor(parent as Building);
            // The network comes from a fresh manager lookup, not from the interface's cached
            // network.
            int terminalCount = (net?.interfaces.Count ?? 0) + (net?.inputConnectors.Count ?? 0);
            // An unspawned or unconnected terminal counts as one, so it carries the full cable
            // cost and the division never divides by zero.
            if (terminalCount < 1) terminalCount = 1; // Safety

            // Scale cable cost by terminals: More terminals = cables shared, cheaper per terminal
            // At 1 terminal, cablePortion = cableCount * per_cable
            // At N terminals, cablePortion = (cableCount * per_cable) / N
            float cablePortionRaw = cableCount * Props.drawPerCable;
            float cablePortion = cablePortionRaw / terminalCount;
            currentDraw = Props.baseDraw + cablePortion;

            // A negative output is how a consumer is expressed to the power grid.
            powerTrader.PowerOutput = -currentDraw;

            // Only compiled in with the RIMIOT_DEBUG scripting symbol
            DebugLog.Message($"[RimIOT.Power] {parent.LabelShort}: {cableCount} cables, {terminalCount} terminals → {currentDraw:F0}W (cable: {cablePortionRaw:F0}/{terminalCount}={cablePortion:F0}W, base: {Props.baseDraw:F0}W)");
        }

        public override string CompInspectStringExtra()
        {
            if (powerTrader == null || !parent.Spawned) return null;

            if (isConflicted)
                return "RimIOT_ConnectorConflict".Translate();

            // Show network total power for transparency
            StorageNetwork net = parent.Map?.GetComponent<MapComponent_NetworkManager>()
                ?.GetNetworkFor(parent as Building);
            float networkTotal = CalculateNetworkTotalDraw(net);

            // Shows this terminal's draw with no decimals, then the network total on a second
            // line.
            return "RimIOT_PowerDraw".Translate(currentDraw.ToString("F0")) +
                   "\n" + "RimIOT_NetworkTotalPower".Translate(networkTotal.ToString("F0"));
        }

        /// <summary>
        /// Calculate total network power draw by summing actual per-device draws.
        /// </summary>
        private float CalculateNetworkTotalDraw(StorageNetwork net)
        {
            // Without a network, the total is just this terminal's own draw.
            if (net == null) return currentDraw; // Fallback to own draw

            float total = 0f;

            // Sum actual power draw from each interface
            foreach (var iface in net.interfaces)
            {
                // Terminals without this comp add nothing. Each one contributes its last stored
                // draw, so the total reflects each terminal's most recent recalculation.
                var comp = iface.GetComp<Comp_InterfacePower>();
                if (comp != null)
                    total += comp.currentDraw;
            }

            // Sum actual power draw from each input connector
            foreach (var ic in net.inputConnectors)
            {
                var comp = ic.GetComp<Comp_InterfacePower>();
                if (comp != null)
                    total += comp.currentDraw;
            }

            return total;
        }
    }
}
