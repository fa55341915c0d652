/*
 * Registers its building with the map's network manager when spawned and removes it when
 * despawned, leaving all connection logic to the manager, and saves a network id string with the
 * building.
 */
using RimWorld;
using Verse;

namespace RimIOT
{
    public class CompProperties_NetworkNode : CompProperties
    {
        public NetworkNodeRole role;

        public CompProperties_NetworkNode()
        {
            compClass = typeof(Comp_NetworkNode);
        }
    }
    /// <summary>
    /// Minimal comp: registers its building with the map's network manager
    /// on spawn and deregisters it on despawn.
    /// </summary>
    public class Comp_NetworkNode : ThingComp
    {
        /// <summary>
        /// This field is only saved and loaded here, and nothing in this comp assigns it.
        /// </summary>
        public string networkId;
        public CompProperties_NetworkNode Props => (CompProperties_NetworkNode)props;
        // Algorithmic connection handled by MapComponent

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // parent.Map is read without a null check, so this relies on the parent being spawned.
            // A missing manager just skips registration.
            parent.Map.GetComponent<MapComponent_NetworkManager>()?.RegisterNetworkBuilding(parent as Building);
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            base.PostDeSpawn(map, mode);
            // Uses the map argument because the parent has already left the map by the time this
            // runs.
            var mgr = map.GetComponent<MapComponent_NetworkManager>();
            if (mgr == null) return;

            // Replacement and ordinary removal both deregister, so the building is removed from
            // the manager either way.
            if (mode == DestroyMode.WillReplace)
            {
                mgr.DeregisterNetworkBuilding(parent as Building);
                return;
            }

            mgr.DeregisterNetworkBuilding(parent as Building);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            // Save cached ID just for quick restore without full scan
            Scribe_Values.Look(ref networkId, "networkId");
        }
    }
}
