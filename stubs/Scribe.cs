/*
 * Stand-in for the game's saving (the game itself is not on this machine): Scribe writes and reads
 * XML through each object's ExposeData; references are written as load ids and resolved on load
 * against every pawn, thing and faction the game holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Verse
{
    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    /// <summary>
    /// The game also has ResolvingCrossRefs and PostLoadInit passes; with neither here, every
    /// reference is resolved during LoadingVars.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement cur;
        internal static readonly Dictionary<string, ILoadReferenceable> loadables = new Dictionary<string, ILoadReferenceable>();

        internal static void Register(ILoadReferenceable obj) => loadables[obj.GetUniqueLoadID()] = obj;

        public static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                cur = (XmlElement)cur.AppendChild(cur.OwnerDocument.CreateElement(name));
                return true;
            }
            XmlElement child = cur[name];
            if (child == null) return false;
            cur = child;
            return true;
        }

        public static void ExitNode() => cur = (XmlElement)cur.ParentNode;

        /// <summary>Deep-saves one object in an li node whose Class attribute names its type.</summary>
        internal static void SaveDeep(IExposable obj, string extraAttr = null, string extraValue = null)
        {
            EnterNode("li");
            cur.SetAttribute("Class", obj.GetType().FullName);
            if (extraAttr != null) cur.SetAttribute(extraAttr, extraValue);
            obj.ExposeData();
            ExitNode();
        }

        /// <summary>Makes the object of the li node's class and reads it from that node.</summary>
        internal static T LoadDeep<T>(XmlElement li, params object[] ctorArgs)
        {
            Type type = li.HasAttribute("Class") ? GenTypes.GetTypeInAnyAssembly(li.GetAttribute("Class")) : typeof(T);
            T obj = (T)Activator.CreateInstance(type, ctorArgs);
            XmlElement parent = cur;
            cur = li;
            ((IExposable)obj).ExposeData();
            cur = parent;
            return obj;
        }

        internal static T Resolve<T>(string id) where T : class =>
            id != null && loadables.TryGetValue(id, out ILoadReferenceable obj) ? obj as T : null;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!forceSave && Equals(value, defaultValue)) return;
                Scribe.EnterNode(label);
                Scribe.cur.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement el = Scribe.cur[label];
                Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                value = el == null ? defaultValue
                    : t.IsEnum ? (T)Enum.Parse(t, el.InnerText)
                    : (T)Convert.ChangeType(el.InnerText, t, CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee == null) return;
                Scribe.EnterNode(label);
                Scribe.cur.InnerText = refee.GetUniqueLoadID();
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                refee = Scribe.Resolve<T>(Scribe.cur[label]?.InnerText);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.EnterNode(label);
                foreach (T item in list)
                {
                    if (lookMode == LookMode.Deep) Scribe.SaveDeep((IExposable)item);
                    else
                    {
                        Scribe.EnterNode("li");
                        Scribe.cur.InnerText = item is ILoadReferenceable r ? r.GetUniqueLoadID() : Convert.ToString(item, CultureInfo.InvariantCulture);
                        Scribe.ExitNode();
                    }
                }
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.cur[label];
                if (node == null) { list = null; return; }
                list = new List<T>();
                foreach (XmlElement li in node.ChildNodes)
                {
                    if (lookMode == LookMode.Deep) list.Add(Scribe.LoadDeep<T>(li));
                    else if (lookMode == LookMode.Reference) list.Add((T)(object)Scribe.Resolve<ILoadReferenceable>(li.InnerText));
                    else list.Add((T)Convert.ChangeType(li.InnerText, typeof(T), CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
