// Stand-in for the game's def loading (Verse.DirectXmlLoader, Verse.PlayDataLoader), written for this project:
// reads <Defs> XML files, fills def fields by reflection and resolves def-to-def references after all folders load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Verse
{
    public static class DirectXmlLoader
    {
        // A field or list item naming another def; filled in once every folder has been loaded.
        private sealed class PendingDefReference
        {
            public Def owner;
            public Type defType;
            public string defName;
            public string context;
            public Action<object> assign;
        }

        private static readonly List<PendingDefReference> pendingReferences = new List<PendingDefReference>();

        private const BindingFlags InstanceFields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static List<Def> LoadDefsFrom(string folder)
        {
            List<Def> defs = new List<Def>();
            foreach ((XmlElement root, string file) in RootsIn(Path.Combine(folder, "Defs"), "Defs", "DirectXmlLoader"))
            {
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (node is XmlElement element)
                    {
                        // Name, ParentName and Abstract attributes are not read in this stub, so
                        // an abstract parent def is built like any other def and its fields are
                        // never copied into the defs that name it as parent; the game merges this
                        // XML inheritance before building defs.
                        Def def = LoadDef(element, file);
                        if (def != null)
                        {
                            defs.Add(def);
                        }
                    }
                }
            }
            return defs;
        }

        /// <summary>The root element of each XML file below the directory, in file name order; files that fail to parse or have another root are logged and skipped.</summary>
        internal static IEnumerable<(XmlElement, string)> RootsIn(string directory, string rootName, string who)
        {
            if (!Directory.Exists(directory))
            {
                yield break;
            }
            string[] files = Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                XmlDocument document = new XmlDocument();
                try
                {
                    document.Load(file);
                }
                catch (XmlException e)
                {
                    Log.Error(who + ": could not parse " + file + ": " + e.Message);
                    continue;
                }
                XmlElement root = document.DocumentElement;
                if (root == null || root.Name != rootName)
                {
                    Log.Error(who + ": " + file + " has no <" + rootName + "> root element.");
                    continue;
                }
                yield return (root, file);
            }
        }

        private static Def LoadDef(XmlElement element, string file)
        {
            Type defType = GenTypes.GetTypeInAnyAssembly(element.Name);
            if (defType == null || !typeof(Def).IsAssignableFrom(defType))
            {
                Log.Error("DirectXmlLoader: unknown def type '" + element.Name + "' in " + file + ".");
                return null;
            }
            Def def = CreateInstance(element, defType, file) as Def;
            if (def == null)
            {
                return null;
            }
            FillObject(def, element, def, file);
            return def;
        }

        // Instance of the element's Class attribute type if given, else of the declared type.
        private static object CreateInstance(XmlElement element, Type declaredType, string context)
        {
            Type type = declaredType;
            string className = element.GetAttribute("Class");
            if (!string.IsNullOrEmpty(className))
            {
                type = GenTypes.GetTypeInAnyAssembly(className);
                if (type == null)
                {
                    Log.Error("DirectXmlLoader: could not find Class '" + className + "' (in " + context + ").");
                    return null;
                }
                if (!declaredType.IsAssignableFrom(type))
                {
                    Log.Error("DirectXmlLoader: Class " + type.FullName + " is not a " + declaredType.FullName + " (in " + context + ").");
                    return null;
                }
            }
            if (type.IsAbstract || type.IsInterface)
            {
                Log.Error("DirectXmlLoader: cannot create abstract type " + type.FullName + "; give a Class attribute (in " + context + ").");
                return null;
            }
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Log.Error("DirectXmlLoader: could not create " + type.FullName + " (in " + context + "): " + e.Message);
                return null;
            }
        }

        private static void FillObject(object target, XmlElement element, Def owner, string context)
        {
            Type type = target.GetType();
            foreach (XmlNode node in element.ChildNodes)
            {
                if (!(node is XmlElement child))
                {
                    continue;
                }
                FieldInfo field = FindField(type, child.Name);
                if (field == null)
                {
                    Log.Error("DirectXmlLoader: type " + type.FullName + " has no field '" + child.Name + "' (in " + context + ").");
                    continue;
                }
                string fieldContext = type.Name + "." + field.Name + " of " + DescribeOwner(owner, context);
                ReadValue(child, field.FieldType, owner, fieldContext, value => field.SetValue(target, value));
            }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, InstanceFields);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static string DescribeOwner(Def owner, string file)
        {
            return (owner.defName ?? "(no defName)") + " in " + Path.GetFileName(file);
        }

        // Converts the element to a value of the given type and hands it to assign, now or (for defs) after loading.
        private static void ReadValue(XmlElement element, Type type, Def owner, string context, Action<object> assign)
        {
            string text = element.InnerText;
            if (typeof(Def).IsAssignableFrom(type))
            {
                string defName = text.Trim();
                if (defName.Length > 0)
                {
                    pendingReferences.Add(new PendingDefReference
                    {
                        owner = owner,
                        defType = type,
                        defName = defName,
                        context = context,
                        assign = assign
                    });
                }
                return;
            }
            // List<T> is the only collection read here; a Dictionary field is not read as a
            // collection but goes on to the nested-object path below, unlike the game, which also
            // reads dictionaries from XML.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlNode node in element.ChildNodes)
                {
                    if (node is XmlElement li)
                    {
                        if (li.Name != "li")
                        {
                            Log.Error("DirectXmlLoader: expected <li> but found <" + li.Name + "> in " + context + ".");
                            continue;
                        }
                        ReadValue(li, itemType, owner, context, item => list.Add(item));
                    }
                }
                assign(list);
                return;
            }
            try
            {
                if (type == typeof(string))
                {
                    assign(text);
                    return;
                }
                if (type == typeof(Type))
                {
                    Type named = GenTypes.GetTypeInAnyAssembly(text.Trim());
                    if (named == null)
                    {
                        Log.Error("DirectXmlLoader: could not find type '" + text.Trim() + "' for " + context + ".");
                        return;
                    }
                    assign(named);
                    return;
                }
                if (type.IsEnum)
                {
                    assign(Enum.Parse(type, text.Trim()));
                    return;
                }
                if (type.IsPrimitive || type == typeof(decimal))
                {
                    assign(Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture));
                    return;
                }
                if (!HasChildElements(element) && string.IsNullOrEmpty(element.GetAttribute("Class")))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(type);
                    if (converter.CanConvertFrom(typeof(string)))
                    {
                        assign(converter.ConvertFromInvariantString(text.Trim()));
                        return;
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException || e is NotSupportedException)
            {
                Log.Error("DirectXmlLoader: could not read '" + text + "' as " + type.Name + " for " + context + ": " + e.Message);
                return;
            }
            object nested = CreateInstance(element, type, context);
            if (nested == null)
            {
                return;
            }
            FillObject(nested, element, owner, context);
            assign(nested);
        }

        private static bool HasChildElements(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return true;
                }
            }
            return false;
        }

        // Forgets the pending references made while loading defs that were not kept.
        internal static void DiscardPendingReferencesOf(ICollection<Def> discarded)
        {
            if (discarded.Count == 0)
            {
                return;
            }
            HashSet<object> set = new HashSet<object>(discarded, ReferenceEqualityComparer.Instance);
            pendingReferences.RemoveAll(reference => set.Contains(reference.owner));
        }

        internal static void ResolvePendingReferences()
        {
            List<PendingDefReference> references = new List<PendingDefReference>(pendingReferences);
            pendingReferences.Clear();
            foreach (PendingDefReference reference in references)
            {
                object def = DefDatabaseAccess.GetNamedSilentFail(reference.defType, reference.defName);
                if (def == null)
                {
                    Log.Error("DirectXmlLoader: could not resolve " + reference.defType.Name + " '" + reference.defName + "' for " + reference.context + ".");
                    continue;
                }
                reference.assign(def);
            }
        }
    }

    // Calls DefDatabase<T> for a def type known only at runtime.
    internal static class DefDatabaseAccess
    {
        public static object GetNamedSilentFail(Type defType, string defName)
        {
            return Method(defType, "GetNamedSilentFail").Invoke(null, new object[] { defName });
        }

        public static void Add(Def def)
        {
            Method(def.GetType(), "Add").Invoke(null, new object[] { def });
        }

        private static MethodInfo Method(Type defType, string name)
        {
            Type database = typeof(DefDatabase<>).MakeGenericType(defType);
            return database.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        }
    }

    public static class PlayDataLoader
    {
        public static void LoadAllPlayData(params string[] contentFolders)
        {
            List<Def> added = new List<Def>();
            foreach (string folder in contentFolders ?? Array.Empty<string>())
            {
                List<Def> skipped = new List<Def>();
                foreach (Def def in DirectXmlLoader.LoadDefsFrom(folder))
                {
                    if (string.IsNullOrEmpty(def.defName))
                    {
                        Log.Error("PlayDataLoader: a " + def.GetType().Name + " in " + folder + " has no defName; skipped.");
                        skipped.Add(def);
                    }
                    else if (DefDatabaseAccess.GetNamedSilentFail(def.GetType(), def.defName) != null)
                    {
                        skipped.Add(def);
                    }
                    else
                    {
                        DefDatabaseAccess.Add(def);
                        added.Add(def);
                    }
                }
                DirectXmlLoader.DiscardPendingReferencesOf(skipped);
                LanguageDatabase.LoadKeyedFrom(folder);
            }
            DirectXmlLoader.ResolvePendingReferences();
            foreach (Def def in added)
            {
                def.ResolveReferences();
            }
            RimWorld.DefOfHelper.RebindAllDefOfs();
            StaticConstructorOnStartupUtility.CallAll();
        }
    }
}
