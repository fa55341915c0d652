/*
 * Adds storage-network food to the food search of player-faction pawns that are not tool users, or
 * are mutants whose def disables eating at a table, as a Harmony postfix on
 * FoodUtility.BestFoodSourceOnMap. The vanilla pick is scored first with FoodOptimality. Each
 * network holding food in the allowed preference range is then checked for a reachable closest
 * powered interface, and its items are scored with the walk distance to that interface instead of
 * to the item. The highest-scoring thing replaces both the result and the ref food def.
 * UsesNonToolUserIngestPath is shared with the StartPath item-redirect patch, which skips Ingest
 * jobs for these same pawns.
 */
using HarmonyLib;
using RimWorld;
using System.Linq;
using Verse;
using Verse.AI;

namespace RimIOT
{
    /// <summary>
    /// Patches FoodUtility.BestFoodSourceOnMap so that pawns can grab ingredients from IOT storage networks
    /// when the non-tool-user (or Mutant with disableEatingAtTable) ingest path is used.
    /// The vanilla method searches the map; we inject network storage results.
    /// </summary>
    [HarmonyPatch(typeof(FoodUtility), nameof(FoodUtility.BestFoodSourceOnMap))]
    public static class Patch_BestFoodSourceOnMap
    {
        /// <summary>
        /// True for any pawn whose race is not a tool user, and for mutants whose mutant def sets
        /// disableEatingAtTable; a tool-using mutant with no def gets false.
        /// </summary>
        internal static bool UsesNonToolUserIngestPath(Pawn pawn)
        {
            if (!pawn.RaceProps.ToolUser)
            {
                return true;
            }

            if (pawn.IsMutant
                && pawn.mutant?.Def != null
                && pawn.mutant.Def.disableEatingAtTable)
            {
                return true;
            }

            return false;
        }

        [HarmonyPostfix]
        private static void Postfix(ref Thing __result, ref ThingDef foodDef, Pawn getter, Pawn eater, bool desperate, FoodPreferability maxPref, bool allowPlant, bool allowDrug, bool allowCorpse, bool allowForbidden, bool allowSociallyImproper, bool forceScanWholeMap, bool ignoreReservations, bool allowVenerated)
        {
            // Each guard here returns with __result unchanged: no map, not the player faction, on
            // the tool-user path, no network manager or no networks.
            if (getter?.Map == null)
            {
                return;
            }

            if (getter.Faction != Faction.OfPlayer)
            {
                return;
            }

            if (!UsesNonToolUserIngestPath(getter))
            {
                return;
            }

            var mapComp = getter.Map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return;
            }

            var networks = mapComp.AllNetworks;
            if (networks.Count == 0)
            {
                return;
            }

            // Inclusive lower preference bound, paired with maxPref as the upper bound: animals
            // and wild men accept anything from NeverForNutrition up, desperate pawns from
            // DesperateOnly up, and everyone else from MealAwful up.
            FoodPreferability minPref;
            if (WildManUtility.NonHumanlikeOrWildMan(eater))
            {
                minPref = FoodPreferability.NeverForNutrition;
            }
            else if (desperate)
            {
                minPref = FoodPreferability.DesperateOnly;
            }
            else
            {
                minPref = FoodPreferability.MealAwful;
            }

            // float.MinValue lets any network item win when vanilla found nothing; otherwise
            // vanilla's own score is the bar to beat.
            float bestOptimality = float.MinValue;
            Thing bestThing = null;
            ThingDef bestDef = null;

            // Evaluate vanilla vs network rigorously to get the single absolute best item.
            if (__result != null)
            {
                // The vanilla pick is scored with the estimated walk to the item itself, on the
                // same FoodOptimality scale used for network items below.
                float dist = RegionDistanceUtility.EstimateWalkDistanceLinear(getter.Position, __result.Position, getter.Map);
                bestOptimality = FoodUtility.FoodOptimality(eater, __result, FoodUtility.GetFinalIngestibleDef(__result), dist);
            }

            for (int netIdx = 0; netIdx < networks.Count; netIdx++)
            {
                        var net = networks[netIdx];

                        // Cheap first pass over the indexed defs: a network with no
                        // nutrition-giving def inside the preference range is skipped before any
                        // interface lookup or reachability check.
                        var anyValid = false;
                        foreach (var kvp in net.AllIndexedItems)
                        {
                            var def = kvp.Key;
                            if (!def.IsNutritionGivingIngestible)
                            {
                                continue;
                            }
                            if (def.ingestible.preferability < minPref || def.ingestible.preferability > maxPref)
                            {
                                continue;
                            }
                            anyValid = true;
                            break;
                        }
                        if (anyValid == false)
                        {
                            continue;
                        }

                        // Network items are handed out at a terminal, so the powered interface
                        // closest to the getter stands in for every item's location; if there is
                        // no powered interface, or it cannot be reached, the network is skipped.
                        Building_Interface iface = ExtenderUtility.FindClosestPoweredInterface(getter, net, mapComp);
                        if (iface == null)
                        {
                            continue;
                        }

                        if (!getter.CanReach(iface.Position, PathEndMode.OnCell, Danger.Some))
                        {
                            continue;
                        }

                        float ifaceWalkDist = RegionDistanceUtility.EstimateWalkDistanceLinear(getter.Position, iface.Position, getter.Map);

                        foreach (var kvp in net.AllIndexedItems)
                        {
                            var def = kvp.Key;
                            if (!def.IsNutritionGivingIngestible)
                            {
                                continue;
                            }

                            if (def.ingestible.preferability < minPref || def.ingestible.preferability > maxPref)
                            {
                                continue;
                            }

                            var things = kvp.Value;
                            for (int ti = 0; ti < things.Count; ti++)
                            {
                                var thing = things[ti];
                                if (thing == null || thing.Destroyed || !thing.Spawned)
                                {
                                    continue;
                                }

                                if (!FoodUtility.WillEat(eater, thing, getter, true, allowVenerated))
                                {
                                    continue;
                                }

                                // These filters mirror the call's own flags: the corpse, drug and
                                // forbidden checks apply only when the matching allow flag is
                                // false, staleness only when not desperate, and reservation only
                                // when reservations are not ignored.
                                if (!allowCorpse && thing is Corpse)
                                {
                                    continue;
                                }

                                if (!allowDrug && thing.def.IsDrug)
                                {
                                    continue;
                                }

                                if (!allowForbidden && ForbidUtility.IsForbidden(thing, getter))
                                {
                                    continue;
                                }

                                if (!desperate && thing.IsNotFresh())
                                {
                                    continue;
                                }

                                if (thing.IsDessicated())
                                {
                                    continue;
                                }

                                // The getter must be able to reserve the item as its single
                                // reserver for the whole stack.
                                if (!ignoreReservations && !getter.CanReserve(thing, 1, -1, null, false))
                                {
                                    continue;
                                }

                                // The final ingestible def is kept alongside the thing so foodDef
                                // can be set to match the chosen item.
                                var finalDef = FoodUtility.GetFinalIngestibleDef(thing);
                                float optimality = FoodUtility.FoodOptimality(eater, thing, finalDef, ifaceWalkDist);

                                // Strict comparison keeps the vanilla pick, or the earlier network
                                // item, on a tie.
                                if (optimality > bestOptimality)
                                {
                                    bestOptimality = optimality;
                                    bestThing = thing;
                                    bestDef = finalDef;
                                }
                            }
                        }
            }

            // Overwrites only when a network item beat the vanilla score; foodDef is a ref
            // parameter, so the caller sees the def that belongs to the new thing.
            if (bestThing != null)
            {
                __result = bestThing;
                foodDef = bestDef;
            }
        }
    }
}
