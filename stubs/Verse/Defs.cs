// Stand-in for the game's definitions (Verse): the def base class and its database, thing,
// building, race, food, stat, job, recipe and mutant defs, comp properties, filters, ingredient
// counts and place workers. The loader in DirectXmlLoader.cs fills them from XML files.
using System;
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public virtual void ResolveReferences()
        {
        }

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;
        public static List<T> AllDefsListForReading => defsList;

        public static void Add(T def)
        {
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            defsByName.TryGetValue(defName, out T def);
            return def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
                Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    public class BuildableDef : Def
    {
        public Traversability passability;
        public List<Type> placeWorkers;
        private List<PlaceWorker> placeWorkersInstantiated;

        public List<PlaceWorker> PlaceWorkers
        {
            get
            {
                if (placeWorkersInstantiated == null)
                {
                    placeWorkersInstantiated = new List<PlaceWorker>();
                    if (placeWorkers != null)
                        foreach (Type type in placeWorkers)
                            placeWorkersInstantiated.Add((PlaceWorker)Activator.CreateInstance(type));
                }
                return placeWorkersInstantiated;
            }
        }
    }

    public class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public int stackLimit = 1;
        public SurfaceType surfaceType;
        public List<CompProperties> comps = new List<CompProperties>();
        public BuildingProperties building;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        /// <summary>Set on blueprints and frames: the def they will build.</summary>
        public BuildableDef entityDefToBuild;

        /// <summary>
        /// The willMinifyIfPossible argument is ignored and only the item category counts, whereas
        /// the game's check also accepts minified and minifiable things.
        /// </summary>
        public bool EverStorable(bool willMinifyIfPossible) => category == ThingCategory.Item;
        public bool IsNutritionGivingIngestible => ingestible != null && ingestible.nutrition > 0f;
        public bool IsDrug => ingestible != null && ingestible.drugCategory != DrugCategory.None;
    }

    public class BuildingProperties
    {
        public int maxItemsInCell = 1;
        public StorageSettings defaultStorageSettings;
    }

    public enum DrugCategory { None, Medical, Social, Hard }

    public class IngestibleProperties
    {
        public FoodPreferability preferability;
        public float nutrition;
        public DrugCategory drugCategory;
    }

    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class RaceProperties
    {
        public Intelligence intelligence;

        public bool ToolUser => intelligence >= Intelligence.ToolUser;
        public bool Humanlike => intelligence >= Intelligence.Humanlike;
    }

    public class MutantDef : Def
    {
        public bool disableEatingAtTable;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class JobDef : Def
    {
        public Type driverClass = typeof(AI.JobDriver);
    }

    public class RecipeDef : Def
    {
        public List<IngredientCount> ingredients = new List<IngredientCount>();
    }

    public class ReservationLayerDef : Def
    {
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingFilter
    {
        /// <summary>The allowed defs, in the order they were allowed.</summary>
        public List<ThingDef> thingDefs = new List<ThingDef>();
        public Action settingsChangedCallback;

        public IEnumerable<ThingDef> AllowedThingDefs => thingDefs;

        public bool Allows(ThingDef def) => thingDefs.Contains(def);
        public bool Allows(Thing t) => Allows(t.def);

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow == Allows(def)) return;
            if (allow) thingDefs.Add(def);
            else thingDefs.Remove(def);
            settingsChangedCallback?.Invoke();
        }

        public void CopyAllowancesFrom(ThingFilter other)
        {
            // Copies only the def list and does not call settingsChangedCallback; the game's
            // filter also holds categories, special filters and hit point and quality ranges,
            // which this stub lacks.
            thingDefs = new List<ThingDef>(other.thingDefs);
        }
    }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
        private float count = 1f;

        public void SetBaseCount(float count) => this.count = count;
        public float GetBaseCount() => count;

        /// <summary>The stand-in has no volume or nutrition scaling, so every def needs the base count.</summary>
        public float CountRequiredOfFor(ThingDef thingDef, RecipeDef recipe, Bill bill = null) => filter.Allows(thingDef) ? count : 0f;
    }

    public struct ThingCount
    {
        private readonly Thing thingInt;
        private readonly int countInt;

        public ThingCount(Thing thing, int count, bool ignoreStackLimit = false)
        {
            thingInt = thing;
            countInt = ignoreStackLimit ? count : Math.Min(count, thing.def.stackLimit);
        }

        public Thing Thing => thingInt;
        public int Count => countInt;
        public override string ToString() => $"{thingInt} x{countInt}";
    }

    public class PlaceWorker
    {
        public virtual AcceptanceReport AllowsPlacing(BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map, Thing thingToIgnore = null, Thing thing = null)
        {
            return AcceptanceReport.WasAccepted;
        }
    }

    public static class GenConstruct
    {
        /// <summary>Refuses cells outside the map or under an impassable thing, then asks each place worker of the def.</summary>
        public static AcceptanceReport CanPlaceBlueprintAt(BuildableDef entDef, IntVec3 center, Rot4 rot, Map map, Thing thingToIgnore = null)
        {
            // The game's version also checks blueprints, frames, edifices and terrain in the
            // footprint; this stub checks only bounds, impassable things in this one cell and the
            // place workers.
            if (!center.InBounds(map)) return "Out of bounds";
            foreach (Thing t in center.GetThingList(map))
            {
                if (t != thingToIgnore && t.def.passability == Traversability.Impassable)
                    return "Space already occupied";
            }
            foreach (PlaceWorker worker in entDef.PlaceWorkers)
            {
                AcceptanceReport report = worker.AllowsPlacing(entDef, center, rot, map, thingToIgnore);
                if (!report.Accepted) return report;
            }
            return AcceptanceReport.WasAccepted;
        }
    }
}
