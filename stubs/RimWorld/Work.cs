// Stand-in for the game's work and food code (RimWorld): def-of tables, stats, bills and the
// ingredient search of the bill work giver, and the food search and scoring of FoodUtility.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    [DefOf]
    public static class JobDefOf
    {
        public static JobDef HaulToCell;
        public static JobDef Ingest;
        public static JobDef DoBill;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef CarryingCapacity;
    }

    public static class StatExtension
    {
        /// <summary>The stand-in has no stat modifiers, so a stat is its base value.</summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) => stat.defaultBaseValue;
    }

    public enum FoodPreferability
    {
        Undefined, NeverForNutrition, DesperateOnly, DesperateOnlyForHumanlikes, RawBad, RawTasty, MealAwful, MealSimple, MealFine, MealLavish
    }

    public static class WildManUtility
    {
        public static bool NonHumanlikeOrWildMan(Pawn p) => !p.RaceProps.Humanlike;
    }

    public class Bill
    {
        public RecipeDef recipe;
        public float ingredientSearchRadius = 999f;
        /// <summary>The player's choice among the ingredients; null allows everything the recipe takes.</summary>
        public ThingFilter ingredientFilter;

        public Bill(RecipeDef recipe)
        {
            this.recipe = recipe;
        }

        public bool IsFixedOrAllowedIngredient(Thing thing)
        {
            if (ingredientFilter != null) return ingredientFilter.Allows(thing);
            return recipe.ingredients.Exists(i => i.filter.Allows(thing));
        }
    }

    public class WorkGiver_DoBill
    {
        /// <summary>
        /// For each ingredient, the nearest spawned, allowed, unforbidden, reservable and reachable
        /// thing within the bill's search radius of the bill giver; the others are listed as missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryFindBestBillIngredients(Bill bill, Pawn pawn, Thing billGiver, List<ThingCount> chosen, List<IngredientCount> missingIngredients)
        {
            chosen.Clear();
            missingIngredients.Clear();
            float radiusSq = bill.ingredientSearchRadius * bill.ingredientSearchRadius;
            foreach (IngredientCount ingredient in bill.recipe.ingredients)
            {
                Thing best = null;
                float bestDist = float.MaxValue;
                foreach (Thing thing in pawn.Map.listerThings.AllThings)
                {
                    if (!thing.def.EverStorable(false) || !ingredient.filter.Allows(thing) || !bill.IsFixedOrAllowedIngredient(thing)) continue;
                    if (chosen.Exists(c => c.Thing == thing) || thing.IsForbidden(pawn) || !pawn.CanReserve(thing)) continue;
                    float dist = (thing.Position - billGiver.Position).LengthHorizontalSquared;
                    if (dist > radiusSq || dist >= bestDist || !pawn.CanReach(thing, PathEndMode.ClosestTouch, Danger.Some)) continue;
                    best = thing;
                    bestDist = dist;
                }
                if (best == null)
                    missingIngredients.Add(ingredient);
                else
                    chosen.Add(new ThingCount(best, Mathf.Min(best.stackCount, Mathf.CeilToInt(ingredient.CountRequiredOfFor(best.def, bill.recipe, bill)))));
            }
            return missingIngredients.Count == 0;
        }

        /// <summary>How the game's work code reaches the private search.</summary>
        public static bool FindIngredients(Bill bill, Pawn pawn, Thing billGiver, List<ThingCount> chosen, List<IngredientCount> missingIngredients)
        {
            MethodInfo method = typeof(WorkGiver_DoBill).GetMethod(nameof(TryFindBestBillIngredients), BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)method.Invoke(null, new object[] { bill, pawn, billGiver, chosen, missingIngredients });
        }
    }

    public static class FoodUtility
    {
        public static bool WillEat(Pawn p, Thing food, Pawn getter = null, bool careIfNotAcceptableForTitle = true, bool allowVenerated = false)
        {
            if (!food.def.IsNutritionGivingIngestible) return false;
            // Animals do not eat what only people cook for people.
            return p.RaceProps.Humanlike || food.def.ingestible.preferability < FoodPreferability.MealFine;
        }

        public static ThingDef GetFinalIngestibleDef(Thing foodSource, bool harvest = false) => foodSource.def;

        /// <summary>Better food scores higher and every cell of walking costs one point.</summary>
        public static float FoodOptimality(Pawn eater, Thing foodSource, ThingDef foodDef, float dist, bool takingToInventory = false)
        {
            return 300f - dist + 10f * (int)foodDef.ingestible.preferability;
        }

        /// <summary>The stand-in has no rotting, so all food stays fresh.</summary>
        public static bool IsNotFresh(this Thing t) => false;

        /// <summary>Only rotted corpses dry out, and the stand-in has no rotting.</summary>
        public static bool IsDessicated(this Thing t) => false;

        /// <summary>The food on the map with the best optimality for the eater that the getter can reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing BestFoodSourceOnMap(Pawn getter, Pawn eater, bool desperate, out ThingDef foodDef,
            FoodPreferability maxPref = FoodPreferability.MealLavish, bool allowPlant = true, bool allowDrug = true, bool allowCorpse = true,
            bool allowForbidden = false, bool allowSociallyImproper = false, bool forceScanWholeMap = false, bool ignoreReservations = false,
            bool allowVenerated = false)
        {
            FoodPreferability minPref = WildManUtility.NonHumanlikeOrWildMan(eater) ? FoodPreferability.NeverForNutrition
                : desperate ? FoodPreferability.DesperateOnly : FoodPreferability.MealAwful;
            Thing best = null;
            float bestScore = float.MinValue;
            foreach (Thing thing in getter.Map.listerThings.AllThings)
            {
                if (!thing.def.IsNutritionGivingIngestible || !WillEat(eater, thing, getter, true, allowVenerated)) continue;
                FoodPreferability pref = thing.def.ingestible.preferability;
                if (pref < minPref || pref > maxPref) continue;
                if ((!allowPlant && thing.def.category == ThingCategory.Plant) || (!allowDrug && thing.def.IsDrug) || (!allowCorpse && thing is Corpse)) continue;
                if ((!allowForbidden && thing.IsForbidden(getter)) || (!ignoreReservations && !getter.CanReserve(thing))) continue;
                if (!getter.CanReach(thing, PathEndMode.ClosestTouch, Danger.Deadly)) continue;
                float score = FoodOptimality(eater, thing, thing.def, (getter.Position - thing.Position).LengthHorizontal);
                if (score <= bestScore) continue;
                bestScore = score;
                best = thing;
            }
            foodDef = best != null ? GetFinalIngestibleDef(best) : null;
            return best;
        }
    }
}
