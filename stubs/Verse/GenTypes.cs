// Stand-in for the game's type lookup and startup hooks (Verse.GenTypes, StaticConstructorOnStartup, RimWorld.DefOf),
// written for this project: plain reflection over the assemblies of the current AppDomain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Verse;

namespace Verse
{
    public static class GenTypes
    {
        private static readonly string[] FallbackPrefixes = { "Verse.", "RimWorld.", "Verse.AI." };

        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        private static readonly HashSet<string> referencesWalked = new HashSet<string>();

        public static IEnumerable<Type> AllTypes
        {
            get
            {
                LoadReferencedAssemblies();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic)
                    {
                        continue;
                    }
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(t => t != null).ToArray();
                    }
                    foreach (Type type in types)
                    {
                        yield return type;
                    }
                }
            }
        }

        public static Type GetTypeInAnyAssembly(string typeName, string namespaceIfAmbiguous = null)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            string cacheKey = typeName + "|" + (namespaceIfAmbiguous ?? string.Empty);
            if (typeCache.TryGetValue(cacheKey, out Type cached))
            {
                return cached;
            }
            Type found = FindWithPrefixes(typeName, namespaceIfAmbiguous);
            if (found == null && LoadReferencedAssemblies())
            {
                found = FindWithPrefixes(typeName, namespaceIfAmbiguous);
            }
            if (found != null)
            {
                // Misses are not cached: an assembly loaded later may still provide the type.
                typeCache[cacheKey] = found;
            }
            return found;
        }

        private static Type FindWithPrefixes(string typeName, string namespaceIfAmbiguous)
        {
            Type found = FindByFullName(typeName, namespaceIfAmbiguous);
            if (found != null)
            {
                return found;
            }
            foreach (string prefix in FallbackPrefixes)
            {
                found = FindByFullName(prefix + typeName, namespaceIfAmbiguous);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Type FindByFullName(string fullName, string namespaceIfAmbiguous)
        {
            Type firstMatch = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                Type type;
                try
                {
                    type = assembly.GetType(fullName, false);
                }
                catch (Exception)
                {
                    type = null;
                }
                if (type == null)
                {
                    continue;
                }
                if (namespaceIfAmbiguous == null || type.Namespace == namespaceIfAmbiguous)
                {
                    return type;
                }
                if (firstMatch == null)
                {
                    firstMatch = type;
                }
            }
            return firstMatch;
        }

        // The runtime loads an assembly only when one of its types is first touched, so a mod assembly
        // referenced by a test may not be in the AppDomain yet. Load the non-framework references of every
        // loaded assembly (each assembly is walked once). Returns true when a new assembly got loaded.
        private static bool LoadReferencedAssemblies()
        {
            bool loadedAny = false;
            bool walkedAny = true;
            while (walkedAny)
            {
                walkedAny = false;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic || !referencesWalked.Add(assembly.FullName))
                    {
                        continue;
                    }
                    walkedAny = true;
                    if (IsFrameworkAssembly(assembly.GetName().Name))
                    {
                        continue;
                    }
                    foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                    {
                        if (IsFrameworkAssembly(reference.Name) || referencesWalked.Contains(reference.FullName))
                        {
                            continue;
                        }
                        try
                        {
                            Assembly.Load(reference);
                            loadedAny = true;
                        }
                        catch (Exception)
                        {
                            // A reference that cannot be resolved here simply contributes no types.
                        }
                    }
                }
            }
            return loadedAny;
        }

        private static bool IsFrameworkAssembly(string name)
        {
            return name == null
                || name == "mscorlib"
                || name == "netstandard"
                || name == "System"
                || name.StartsWith("System.", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class StaticConstructorOnStartupUtility
    {
        public static void CallAll()
        {
            foreach (Type type in GenTypes.AllTypes.ToList())
            {
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        public static void RebindAllDefOfs()
        {
            foreach (Type type in GenTypes.AllTypes.ToList())
            {
                if (!type.IsDefined(typeof(DefOf), false))
                {
                    continue;
                }
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (!typeof(Def).IsAssignableFrom(field.FieldType) || field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }
                    Type database = typeof(DefDatabase<>).MakeGenericType(field.FieldType);
                    MethodInfo getter = database.GetMethod("GetNamedSilentFail", BindingFlags.Public | BindingFlags.Static);
                    object def = getter.Invoke(null, new object[] { field.Name });
                    // A field whose def is not in the database is set to null without any message
                    // in this stub, unlike the game, which logs an error for a DefOf field it
                    // cannot bind.
                    field.SetValue(null, def);
                }
            }
        }
    }
}
