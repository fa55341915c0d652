/*
 * Fills ingredients a bill still lacks from storage networks, as a postfix on
 * WorkGiver_DoBill.TryFindBestBillIngredients that acts only after the vanilla search failed. A
 * network is used only if it holds a def matching some missing ingredient's filter, its closest
 * powered interface to the bill giver lies within the bill's ingredient search radius, and the
 * pawn can reach that interface. For every ingredient still missing, usable things are appended to
 * chosen until they cover it, and the ingredient is then removed from missingIngredients; both are
 * the caller's own lists. The result flips to true once no ingredient is missing.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimIOT
{
    /// <summary>
    /// Patches TryFindBestBillIngredients to append missing ingredients from IOT storage networks.
    /// </summary>
    [HarmonyPatch(typeof(WorkGiver_DoBill), "TryFindBestBillIngredients")]
    public static class Patch_TryFindBestBillIngredients
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result, Bill bill, Pawn pawn, Thing billGiver, List<ThingCount> chosen, List<IngredientCount> missingIngredients)
        {
            // A vanilla success needs nothing added, and a null or empty missing list leaves
            // nothing to fill.
            if (__result)
            {
                return;
            }

            if (missingIngredients == null || missingIngredients.Count == 0)
            {
                return;
            }

            if (pawn?.Map == null)
            {
                return;
            }

            if (pawn.Faction != Faction.OfPlayer)
            {
                return;
            }

            var mapComp = pawn.Map.GetComponent<MapComponent_NetworkManager>();
            if (mapComp == null)
            {
                return;
            }

            var networks = mapComp.AllNetworks;
            if (networks.Count == 0)
            {
                return;
            }

            // The bill radius and giver position are read once; the distance check below measures
            // from the workbench, not from the pawn.
            float ingredientSearchRadius = bill.ingredientSearchRadius;
            var billGiverPos = billGiver.Position;

            for (int netIdx = 0; netIdx < networks.Count; netIdx++)
            {
                        var net = networks[netIdx];

                        // Skips networks that match no missing ingredient before doing any
                        // interface search.
                        var anyMatch = false;
                        for (int mi = 0; mi < missingIngredients.Count; mi++)
                        {
                            if (net.HasAnyMatchingDef(missingIngredients[mi].filter))
                            {
                                anyMatch = true;
                                break;
                            }
                        }
                        if (!anyMatch)
                        {
                            continue;
                        }

                        var closestPoweredIface = net.FindClosestPoweredInterface(billGiverPos, pawn, out _);
                        if (closestPoweredIface == null)
                        {
                            continue;
                        }

                        // The linear walk estimate from the bill giver to the interface must not
                        // exceed the bill's search radius.
                        var walkLinear = RegionDistanceUtility.EstimateWalkDistanceLinear(billGiverPos, closestPoweredIface.Position, pawn.Map);
                        if (walkLinear > ingredientSearchRadius)
                        {
                            continue;
                        }

                        if (!pawn.CanReach(closestPoweredIface.Position, PathEndMode.OnCell, Danger.Some))
                        {
                            continue;
                        }

                        // Runs backwards so RemoveAt does not shift entries that have not been
                        // visited yet.
                        for (int mi = missingIngredients.Count - 1; mi >= 0; mi--)
                        {
                            var mc = missingIngredients[mi];
                            var filter = mc.filter;
                            var found = false;
                            // The share of the ingredient that the things chosen so far leave open.
                            var shareMissing = 1f;

                            foreach (var kvp in net.AllIndexedItems)
                            {
                                if (!filter.Allows(kvp.Key))
                                {
                                    continue;
                                }

                                var things = kvp.Value;
                                for (int t = 0; t < things.Count; t++)
                                {
                                    var thing = things[t];
                                    if (thing == null || thing.Destroyed || !thing.Spawned)
                                    {
                                        continue;
                                    }

                                    // Each candidate must be unforbidden, reservable by the pawn
                                    // and allowed by the bill's ingredient settings.
                                    if (ForbidUtility.IsForbidden(thing, pawn))
                                    {
                                        continue;
                                    }

                                    if (!pawn.CanReserve(thing, 1, -1, null, false))
                                    {
                                        continue;
                                    }

                                    if (!bill.IsFixedOrAllowedIngredient(thing))
                                    {
                                        continue;
                                    }

                                    // Takes the count still required rounded up, capped by what
                                    // earlier choices leave of the stack: a requirement of 7.5 on a
                                    // stack of 20 gives 8, and on a stack of 5 gives 5, with the
                                    // rest looked for in the next things.
                                    float countRequired = mc.CountRequiredOfFor(thing.def, bill.recipe, null);
                                    int take = Mathf.Min(thing.stackCount - chosen.Where(c => c.Thing == thing).Sum(c => c.Count), Mathf.CeilToInt(countRequired * shareMissing));
                                    if (take <= 0)
                                    {
                                        continue;
                                    }

                                    chosen.Add(new ThingCount(thing, take, false));
                                    shareMissing -= take / countRequired;
                                    if (shareMissing > 0.0001f)
                                    {
                                        continue;
                                    }

                                    missingIngredients.RemoveAt(mi);
                                    found = true;
                                    // Once the ingredient is covered, the outer break leaves the
                                    // def scan.
                                    break;
                                }

                                if (found)
                                {
                                    break;
                                }
                            }
                        }

                        // Stops at the first network that clears the list; otherwise the next
                        // network tries the remaining ingredients.
                        if (missingIngredients.Count == 0)
                        {
                            __result = true;
                            return;
                        }
            }

            if (missingIngredients.Count == 0)
            {
                __result = true;
            }
        }
    }
}
