// Stand-in for the game's save system (Scribe), not the game: values, deep objects and references
// written to and read from plain XML, in the game's three loading passes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement curNode;

        /// <summary>Saves obj under a root element and returns the XML text.</summary>
        public static string SaveToXml(IExposable obj, string rootName = "root")
        {
            XmlDocument doc = new XmlDocument();
            curNode = doc.CreateElement(rootName);
            doc.AppendChild(curNode);
            curNode.SetAttribute("Class", obj.GetType().FullName);
            mode = LoadSaveMode.Saving;
            try { obj.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; curNode = null; }
            return doc.OuterXml;
        }

        /// <summary>Loads the XML into an existing object, running the three loading passes.</summary>
        public static void LoadInto(string xml, IExposable obj)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    curNode = doc.DocumentElement;
                    obj.ExposeData();
                }
            }
            finally { mode = LoadSaveMode.Inactive; curNode = null; }
        }

        /// <summary>Makes a new object of the saved class and loads it.</summary>
        public static T LoadNew<T>(string xml, params object[] ctorArgs) where T : IExposable
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            T obj = (T)Create(doc.DocumentElement, typeof(T), ctorArgs);
            LoadInto(xml, obj);
            return obj;
        }

        internal static object Create(XmlElement node, Type type, object[] ctorArgs)
        {
            Type saved = GenTypes.GetTypeInAnyAssembly(node.GetAttribute("Class")) ?? type;
            return ctorArgs != null && ctorArgs.Length > 0
                ? Activator.CreateInstance(saved, ctorArgs)
                : Activator.CreateInstance(saved, true);
        }

        internal static XmlElement Child(string label) => curNode?[label];

        internal static XmlElement AddChild(string label)
        {
            XmlElement el = curNode.OwnerDocument.CreateElement(label);
            curNode.AppendChild(el);
            return el;
        }

        internal static void Within(XmlElement node, Action action)
        {
            XmlElement parent = curNode;
            curNode = node;
            try { action(); }
            finally { curNode = parent; }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    Scribe.AddChild(label).InnerText = ParseHelper.ToXmlString(value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                value = node == null || node.InnerText == "null" ? defaultValue : (T)ParseHelper.FromString(node.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.AddChild(label).InnerText = value?.defName ?? "null";
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string name = Scribe.Child(label)?.InnerText;
                value = name == null || name == "null" ? null : DefDatabase<T>.GetNamedSilentFail(name);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // RimWorld's Scribe_Deep writes an element marked IsNull for a null target. This
                // stub writes nothing, so a null target and a missing element load back the same
                // way.
                if (target == null)
                {
                    return;
                }
                XmlElement node = Scribe.AddChild(label);
                node.SetAttribute("Class", target.GetType().FullName);
                IExposable exposable = (IExposable)target;
                Scribe.Within(node, exposable.ExposeData);
                return;
            }
            XmlElement saved = Scribe.Child(label);
            if (saved == null)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    target = default;
                }
                return;
            }
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = (T)Scribe.Create(saved, typeof(T), ctorArgs);
            }
            if (target is IExposable loaded)
            {
                Scribe.Within(saved, loaded.ExposeData);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            // saveDestroyedThings is ignored, and a null reference writes no element at all.
            // RimWorld writes "null" for a null reference, and also for a destroyed thing unless
            // the flag is set.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null)
                {
                    Scribe.AddChild(label).InnerText = refee.GetUniqueLoadID();
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                string id = Scribe.Child(label)?.InnerText;
                refee = id == null ? default : (T)(object)Thing.FindByLoadId(id);
            }
        }
    }
}
