// Stand-in for the game's save system (Verse.Scribe, Scribe_Values, Scribe_Deep, Scribe_Collections),
// written for this project: saves to and loads from a plain XML file through System.Xml.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Value,
        Deep,
        Reference
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;

        public static ScribeSaver saver = new ScribeSaver();

        public static ScribeLoader loader = new ScribeLoader();
    }

    public class ScribeSaver
    {
        private string savePath;

        public void InitSaving(string filePath, string documentElementName)
        {
            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                Log.Error("Scribe: InitSaving called while mode is " + Scribe.mode + "; the previous session is discarded.");
                ScribeState.Reset();
            }
            savePath = filePath;
            ScribeState.document = new XmlDocument();
            XmlElement root = ScribeState.document.CreateElement(documentElementName);
            ScribeState.document.AppendChild(root);
            ScribeState.nodes.Push(root);
            Scribe.mode = LoadSaveMode.Saving;
        }

        public void FinalizeSaving()
        {
            if (Scribe.mode != LoadSaveMode.Saving || ScribeState.document == null)
            {
                Log.Error("Scribe: FinalizeSaving called while not saving (mode " + Scribe.mode + ").");
                return;
            }
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(savePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    Encoding = new UTF8Encoding(false)
                };
                using (XmlWriter writer = XmlWriter.Create(savePath, settings))
                {
                    ScribeState.document.Save(writer);
                }
            }
            finally
            {
                savePath = null;
                ScribeState.Reset();
            }
        }
    }

    public class ScribeLoader
    {
        public void InitLoading(string filePath)
        {
            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                Log.Error("Scribe: InitLoading called while mode is " + Scribe.mode + "; the previous session is discarded.");
                ScribeState.Reset();
            }
            XmlDocument document = new XmlDocument();
            document.Load(filePath);
            ScribeState.document = document;
            ScribeState.nodes.Push(document.DocumentElement);
            Scribe.mode = LoadSaveMode.LoadingVars;
        }

        public void FinalizeLoading()
        {
            if (Scribe.mode != LoadSaveMode.LoadingVars)
            {
                Log.Error("Scribe: FinalizeLoading called while not loading (mode " + Scribe.mode + ").");
                return;
            }
            List<IExposable> created = new List<IExposable>(ScribeState.createdWhileLoading);
            try
            {
                ScribeState.nodes.Clear();
                Scribe.mode = LoadSaveMode.ResolvingCrossRefs;
                foreach (IExposable exposable in created)
                {
                    exposable.ExposeData();
                }
                Scribe.mode = LoadSaveMode.PostLoadInit;
                foreach (IExposable exposable in created)
                {
                    exposable.ExposeData();
                }
            }
            finally
            {
                ScribeState.Reset();
            }
        }
    }

    // Shared state of the save/load session: the XML document, the stack of current nodes
    // (top = the element being written to or read from) and the objects created while loading.
    internal static class ScribeState
    {
        public static XmlDocument document;

        public static readonly Stack<XmlNode> nodes = new Stack<XmlNode>();

        public static readonly List<IExposable> createdWhileLoading = new List<IExposable>();

        public static XmlNode Current
        {
            get { return nodes.Count > 0 ? nodes.Peek() : null; }
        }

        public static void Reset()
        {
            document = null;
            nodes.Clear();
            createdWhileLoading.Clear();
            Scribe.mode = LoadSaveMode.Inactive;
        }

        public static XmlElement AppendChild(string label)
        {
            XmlElement element = document.CreateElement(label);
            Current.AppendChild(element);
            return element;
        }

        public static XmlElement FindChild(string label)
        {
            XmlNode current = Current;
            if (current == null)
            {
                return null;
            }
            foreach (XmlNode child in current.ChildNodes)
            {
                if (child is XmlElement element && element.Name == label)
                {
                    return element;
                }
            }
            return null;
        }

        public static bool IsNullMarked(XmlElement element)
        {
            string isNull = element.GetAttribute("IsNull");
            return string.Equals(isNull, "True", StringComparison.OrdinalIgnoreCase);
        }

        public static void MarkNull(XmlElement element)
        {
            element.SetAttribute("IsNull", "True");
        }

        // Writes the object's type and its ExposeData output into the element.
        public static void SaveDeepInto(XmlElement element, object target, string label)
        {
            if (target == null)
            {
                MarkNull(element);
                return;
            }
            if (!(target is IExposable exposable))
            {
                Log.Error("Scribe: '" + label + "' holds a " + target.GetType().FullName + ", which is not IExposable; saved as null.");
                MarkNull(element);
                return;
            }
            element.SetAttribute("Class", target.GetType().FullName);
            nodes.Push(element);
            try
            {
                exposable.ExposeData();
            }
            finally
            {
                nodes.Pop();
            }
        }

        // Creates the object described by the element, registers it for the later load passes and fills it.
        public static object LoadDeepFrom(XmlElement element, Type declaredType, object[] ctorArgs, string label)
        {
            if (element == null || IsNullMarked(element))
            {
                return null;
            }
            Type type = declaredType;
            string className = element.GetAttribute("Class");
            if (!string.IsNullOrEmpty(className))
            {
                Type named = GenTypes.GetTypeInAnyAssembly(className);
                if (named == null)
                {
                    Log.Error("Scribe: could not find type '" + className + "' for '" + label + "'; using " + declaredType.FullName + ".");
                }
                else
                {
                    type = named;
                }
            }
            if (!declaredType.IsAssignableFrom(type))
            {
                Log.Error("Scribe: type " + type.FullName + " for '" + label + "' is not a " + declaredType.FullName + ".");
                return null;
            }
            object instance;
            try
            {
                instance = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, ctorArgs ?? Array.Empty<object>(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Log.Error("Scribe: could not create " + type.FullName + " for '" + label + "': " + e.Message);
                return null;
            }
            if (!(instance is IExposable exposable))
            {
                Log.Error("Scribe: " + type.FullName + " for '" + label + "' is not IExposable.");
                return null;
            }
            createdWhileLoading.Add(exposable);
            nodes.Push(element);
            try
            {
                exposable.ExposeData();
            }
            finally
            {
                nodes.Pop();
            }
            return instance;
        }

        public static string ValueToText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case bool flag:
                    return flag ? "true" : "false";
                case Enum enumValue:
                    return enumValue.ToString();
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(value.GetType());
            if (converter.CanConvertTo(typeof(string)))
            {
                return converter.ConvertToInvariantString(value);
            }
            return value.ToString();
        }

        public static bool TryParseValue(string text, Type type, out object value)
        {
            value = null;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target == typeof(string))
                {
                    value = text;
                    return true;
                }
                string trimmed = text.Trim();
                if (target.IsEnum)
                {
                    value = Enum.Parse(target, trimmed, true);
                    return true;
                }
                if (target == typeof(bool))
                {
                    value = bool.Parse(trimmed);
                    return true;
                }
                if (target == typeof(int))
                {
                    value = int.Parse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    return true;
                }
                if (target == typeof(long))
                {
                    value = long.Parse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    return true;
                }
                if (target == typeof(float))
                {
                    value = float.Parse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
                }
                if (target == typeof(double))
                {
                    value = double.Parse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
                }
                TypeConverter converter = TypeDescriptor.GetConverter(target);
                if (converter.CanConvertFrom(typeof(string)))
                {
                    value = converter.ConvertFromInvariantString(trimmed);
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is NotSupportedException)
            {
                Log.Error("Scribe: could not parse '" + text + "' as " + target.FullName + ": " + e.Message);
                return false;
            }
            Log.Error("Scribe: no way to read a " + target.FullName + " from text.");
            return false;
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// A null value is never written, even with forceSave, so with a non-null default it loads
        /// back as that default; the game writes an IsNull-marked node in that case.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value == null)
                {
                    return;
                }
                if (!forceSave && EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    return;
                }
                ScribeState.AppendChild(label).InnerText = ScribeState.ValueToText(value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = ScribeState.FindChild(label);
                if (element == null)
                {
                    value = defaultValue;
                    return;
                }
                value = ScribeState.TryParseValue(element.InnerText, typeof(T), out object parsed) ? (T)parsed : defaultValue;
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                ScribeState.SaveDeepInto(ScribeState.AppendChild(label), target, label);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                object loaded = ScribeState.LoadDeepFrom(ScribeState.FindChild(label), typeof(T), ctorArgs, label);
                target = loaded == null ? default : (T)loaded;
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode != LoadSaveMode.Saving && Scribe.mode != LoadSaveMode.LoadingVars)
            {
                return;
            }
            if (lookMode == LookMode.Undefined)
            {
                lookMode = typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            }
            if (lookMode == LookMode.Reference)
            {
                Log.Error("Scribe_Collections: LookMode.Reference is not supported by this stand-in ('" + label + "').");
                return;
            }
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Save(list, label, lookMode);
            }
            else
            {
                list = Load<T>(label, lookMode, ctorArgs);
            }
        }

        private static void Save<T>(List<T> list, string label, LookMode lookMode)
        {
            XmlElement listElement = ScribeState.AppendChild(label);
            if (list == null)
            {
                ScribeState.MarkNull(listElement);
                return;
            }
            ScribeState.nodes.Push(listElement);
            try
            {
                foreach (T item in list)
                {
                    XmlElement li = ScribeState.AppendChild("li");
                    if (lookMode == LookMode.Deep)
                    {
                        ScribeState.SaveDeepInto(li, item, label);
                    }
                    else if (item == null)
                    {
                        ScribeState.MarkNull(li);
                    }
                    else
                    {
                        li.InnerText = ScribeState.ValueToText(item);
                    }
                }
            }
            finally
            {
                ScribeState.nodes.Pop();
            }
        }

        private static List<T> Load<T>(string label, LookMode lookMode, object[] ctorArgs)
        {
            XmlElement listElement = ScribeState.FindChild(label);
            if (listElement == null || ScribeState.IsNullMarked(listElement))
            {
                return null;
            }
            List<T> result = new List<T>();
            foreach (XmlNode child in listElement.ChildNodes)
            {
                if (!(child is XmlElement li) || li.Name != "li")
                {
                    continue;
                }
                if (lookMode == LookMode.Deep)
                {
                    object loaded = ScribeState.LoadDeepFrom(li, typeof(T), ctorArgs, label);
                    result.Add(loaded == null ? default : (T)loaded);
                }
                else if (ScribeState.IsNullMarked(li))
                {
                    result.Add(default);
                }
                else if (ScribeState.TryParseValue(li.InnerText, typeof(T), out object parsed))
                {
                    result.Add((T)parsed);
                }
            }
            return result;
        }
    }
}
