/*
 * Changes how the power grid overlay prints this mod's cable and input connector. Cables are drawn
 * with the game's conduit atlas tinted purple, and connectors as a flat icon, in place of the
 * game's printing. Things of other defs, and cables or connectors belonging to a faction other
 * than the player's, go through the game's printing unchanged. The two defs, the purple graphic
 * and the icon material are looked up or built on first use and cached in static fields.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RimIOT
{
    [StaticConstructorOnStartup]
    [HarmonyLib.HarmonyPatch(typeof(SectionLayer_ThingsPowerGrid), "TakePrintFrom")]
    public static class Patch_PowerGridOverlay
    {
        private static Graphic_LinkedTransmitter purpleCableGraphic;
        private static readonly Color IOTCablePurple = new Color(0.6f, 0.2f, 0.9f, 1.0f);
        private static Material connectorIconMat;
        private static ThingDef cachedCableDef;
        private static ThingDef cachedConnectorDef;

        private static ThingDef CableDef
        {
            get
            {
                // GetNamedSilentFail gives null when no def has that name. The cache then stays
                // null, the lookup repeats on each access, and the prefix lets the game print
                // everything.
                if (cachedCableDef == null)
                    cachedCableDef = DefDatabase<ThingDef>.GetNamedSilentFail("RimIOT_Cable");
                return cachedCableDef;
            }
        }

        private static ThingDef ConnectorDef
        {
            get
            {
                if (cachedConnectorDef == null)
                    cachedConnectorDef = DefDatabase<ThingDef>.GetNamedSilentFail("RimIOT_InputConnector");
                return cachedConnectorDef;
            }
        }

        private static Graphic_LinkedTransmitter GetPurpleGraphic()
        {
            if (purpleCableGraphic == null)
            {
                purpleCableGraphic = new Graphic_LinkedTransmitter(
                    GraphicDatabase.Get<Graphic_Single>(
                        "Things/Building/Linked/PowerConduit_Atlas",
                        ShaderDatabase.MetaOverlay,
                        Vector2.one,
                        IOTCablePurple
                    )
                );
                purpleCableGraphic.data = new GraphicData();
            }
            return purpleCableGraphic;
        }

        private static Material GetConnectorIconMaterial()
        {
            if (connectorIconMat == null)
            {
                connectorIconMat = MaterialPool.MatFrom(
                    "Things/Building/RimIOT/InputConnector/RimIOT_InputConnector",
                    ShaderDatabase.MetaOverlay,
                    Color.white
                );
            }
            return connectorIconMat;
        }

        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Thing t, SectionLayer __instance)
        {
            if (ConnectorDef != null && t.def == ConnectorDef)
            {
                if (t.Faction != null && t.Faction != Faction.OfPlayer) return true;
                // The icon plane is 0.8 cells wide, centred on the connector's cell and printed at
                // the overlay altitude raised by a fixed offset.
                float altitude = AltitudeLayer.MetaOverlays.AltitudeFor() + Altitudes.AltInc;
                Vector3 pos = t.Position.ToVector3Shifted();
                pos.y = altitude;
                Printer_Plane.PrintPlane(__instance, pos, new Vector2(0.8f, 0.8f),
                    GetConnectorIconMaterial(), 0f, false, null, null, 0.01f, 0f);
                // Returning false stops the game from also printing the connector.
                return false;
            }

            if (CableDef == null || t.def != CableDef) return true;
            if (t.Faction != null && t.Faction != Faction.OfPlayer) return true;

            Graphic_LinkedTransmitter graphic = GetPurpleGraphic();
            graphic.Print(__instance, t, 0f);
            return false;
        }
    }
}
