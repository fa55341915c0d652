/*
 * Forwards game storage events to the map's network manager. Items received or lost by storage
 * buildings go through VanillaNotifyRouter unless an external mod manages the building. Thing-grid
 * register and deregister events cover the other slot-group parents, such as stockpile zones.
 * Adding or removing a haul destination that has an input connector on its cells marks the
 * topology dirty. Storage settings changes and priority changes make the manager rebuild its
 * summaries and queue containers again.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RimIOT
{
    [HarmonyPatch(typeof(Building_Storage), nameof(Building_Storage.Notify_ReceivedThing))]
    public static class Patch_BuildingStorage_NotifyReceived
    {
        [HarmonyPostfix]
        static void Postfix(Building_Storage __instance, Thing newItem)
        {
            // Buildings handled by an external mod are left to that mod's own adapter.
            if (StorageAdapterFactory.IsManagedByExternalMod(__instance))
                return;

            VanillaNotifyRouter.NotifyReceived(__instance.GetSlotGroup(), newItem);
        }
    }

    [HarmonyPatch(typeof(Building_Storage), nameof(Building_Storage.Notify_LostThing))]
    public static class Patch_BuildingStorage_NotifyLost
    {
        [HarmonyPostfix]
        static void Postfix(Building_Storage __instance, Thing newItem)
        {
            if (StorageAdapterFactory.IsManagedByExternalMod(__instance))
                return;

            VanillaNotifyRouter.NotifyLost(__instance.GetSlotGroup(), newItem);
        }
    }

    /// <summary>
    /// Patches a private method by name; ___map is Harmony's injection of the grid's private map
    /// field.
    /// </summary>
    [HarmonyPatch(typeof(ThingGrid), "RegisterInCell")]
    public static class Patch_ThingGrid_RegisterInCell
    {
        [HarmonyPostfix]
        static void Postfix(Thing t, IntVec3 c, Map ___map)
        {
            // Things that can never be stored, such as buildings and pawns, are ignored.
            if (!t.def.EverStorable(false)) return;
            var slotGroup = ___map.haulDestinationManager.SlotGroupAt(c);
            if (slotGroup == null) return;

            var comp = ___map.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;

            var net = comp.GetNetworkForContainer(slotGroup.parent);
            if (net == null) return;

            // Items in a Building_Storage are already reported through the Notify_ReceivedThing
            // patch, so they are skipped here to avoid counting them twice.
            if (slotGroup.parent is Building_Storage) return;

            comp.OnItemAdded(t, slotGroup.parent);
        }
    }

    [HarmonyPatch(typeof(ThingGrid), "DeregisterInCell")]
    public static class Patch_ThingGrid_DeregisterInCell
    {
        [HarmonyPostfix]
        static void Postfix(Thing t, IntVec3 c, Map ___map)
        {
            if (!t.def.EverStorable(false)) return;
            var slotGroup = ___map.haulDestinationManager.SlotGroupAt(c);
            if (slotGroup == null) return;

            var comp = ___map.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;

            var net = comp.GetNetworkForContainer(slotGroup.parent);
            if (net == null) return;

            if (slotGroup.parent is Building_Storage) return;

            comp.OnItemRemoved(t, slotGroup.parent);
        }
    }

    /// <summary>
    /// Marks the topology dirty only when the new destination is a slot-group parent with an input
    /// connector on one of its cells; it stops at the first one found.
    /// </summary>
    [HarmonyPatch(typeof(HaulDestinationManager), "AddHaulDestination")]
    public static class Patch_AddHaulDestination
    {
        [HarmonyPostfix]
        static void Postfix(IHaulDestination haulDestination, Map ___map)
        {
            if (!(haulDestination is ISlotGroupParent sgp)) return;
            var comp = ___map?.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;
            var slotGroup = sgp.GetSlotGroup();
            if (slotGroup == null) return;
            foreach (var cell in slotGroup.CellsList)
            {
                var things = ___map.thingGrid.ThingsListAt(cell);
                for (int i = 0; i < things.Count; i++)
                {
                    var connector = things[i].TryGetComp<Comp_NetworkNode>();
                    if (connector != null && connector.Props.role == NetworkNodeRole.InputConnector)
                    {
                        comp.NotifyTopologyChanged();
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(HaulDestinationManager), nameof(HaulDestinationManager.RemoveHaulDestination))]
    public static class Patch_RemoveHaulDestination
    {
        /// <summary>
        /// Copies the cells before the original runs, and Harmony hands the copy to the postfix
        /// through __state.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(IHaulDestination haulDestination, out List<IntVec3> __state)
        {
            __state = null;
            if (!(haulDestination is ISlotGroupParent sgp)) return;
            var slotGroup = sgp.GetSlotGroup();
            if (slotGroup == null) return;
            __state = new List<IntVec3>(slotGroup.CellsList);
        }

        [HarmonyPostfix]
        static void Postfix(Map ___map, List<IntVec3> __state)
        {
            if (__state == null) return;
            var comp = ___map?.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;
            foreach (var cell in __state)
            {
                // Checks the bounds, since the saved cells are read after the removal.
                if (!cell.InBounds(___map)) continue;
                var things = ___map.thingGrid.ThingsListAt(cell);
                for (int i = 0; i < things.Count; i++)
                {
                    var connector = things[i].TryGetComp<Comp_NetworkNode>();
                    if (connector != null && connector.Props.role == NetworkNodeRole.InputConnector)
                    {
                        comp.NotifyTopologyChanged();
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Building_Storage), nameof(Building_Storage.Notify_SettingsChanged))]
    public static class Patch_BuildingStorage_SettingsChanged
    {
        [HarmonyPostfix]
        static void Postfix(Building_Storage __instance)
        {
            // Unspawned buildings have no map to look up.
            if (!__instance.Spawned) return;
            var map = __instance.Map;
            var comp = map?.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;
            comp.OnStorageSettingsChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(Zone_Stockpile), nameof(Zone_Stockpile.Notify_SettingsChanged))]
    public static class Patch_ZoneStockpile_SettingsChanged
    {
        [HarmonyPostfix]
        static void Postfix(Zone_Stockpile __instance)
        {
            if (__instance.Map == null) return;
            var comp = __instance.Map.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;
            comp.OnStorageSettingsChanged(__instance);
        }
    }

    /// <summary>
    /// Runs only during play, so priorities set while loading or in setup are ignored. The map
    /// comes from the owner, whether that owner is a Thing or a Zone.
    /// </summary>
    [HarmonyPatch(typeof(StorageSettings), nameof(StorageSettings.Priority), MethodType.Setter)]
    public static class Patch_StorageSettings_PrioritySet
    {
        [HarmonyPostfix]
        static void Postfix(StorageSettings __instance)
        {
            if (Current.ProgramState != ProgramState.Playing) return;
            if (!(__instance.owner is ISlotGroupParent sgp)) return;

            Map map = null;
            if (sgp is Thing thing) map = thing.Map;
            else if (sgp is Zone zone) map = zone.Map;
            if (map == null) return;

            var comp = map.GetComponent<MapComponent_NetworkManager>();
            if (comp == null) return;
            comp.OnStorageSettingsChanged(sgp);
        }
    }
}
