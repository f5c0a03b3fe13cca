/*
 * Stand-in for the game's basic services (the game itself is not on this machine): logging, random
 * numbers, Keyed translation, collection helpers, UnityEngine's Mathf, the Dev Mode attribute, and
 * the [StaticConstructorOnStartup] marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine("[log] " + text);
        public static void Warning(string text) => Console.WriteLine("[warning] " + text);
        public static void Error(string text) => Console.WriteLine("[error] " + text);
    }

    public static class Rand
    {
        /// <summary>
        /// This stub uses System.Random, and setting Seed replaces it, so a seed repeats this
        /// stub's rolls but not the values the game would roll for the same seed.
        /// </summary>
        private static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        /// <summary>The upper bound is excluded, as in the game.</summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public static implicit operator NamedArgument(string s) => new NamedArgument { arg = s };
    }

    public static class Translator
    {
        /// <summary>The game's own keys that the mod uses, then whatever Keyed files load.</summary>
        private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>
        {
            ["AcceptButton"] = "Accept", ["RejectLetter"] = "Reject", ["Close"] = "Close",
            ["PostponeLetter"] = "Postpone", ["JumpToLocation"] = "Jump to location",
        };

        public static void LoadKeyed(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                keyed[el.Name] = el.InnerText;
        }

        public static bool CanTranslate(this string key) => keyed.ContainsKey(key);

        /// <summary>An unknown key gives the key itself.</summary>
        public static TaggedString Translate(this string key) => keyed.TryGetValue(key, out string s) ? s : key;

        /// <summary>
        /// Only positional placeholders such as {0} and {1} are replaced here; the game's formatter
        /// also resolves named arguments and their suffixes, which this stub leaves in the text as
        /// written.
        /// </summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string s = Translate(key);
            for (int i = 0; i < args.Length; i++)
                s = s.Replace("{" + i + "}", args[i].arg?.ToString());
            return s;
        }
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;

        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? fallback : list[Rand.Range(0, list.Count)];
        }

        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            return list;
        }
    }

    public static class GenText
    {
        public static string ToStringPercent(this float f) => Math.Round(f * 100f) + "%";
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action }
    public enum AllowedGameStates { PlayingOnMap }

    /// <summary>Marks a static method as a Dev Mode action, found by reflection.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category, name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates;
        public DebugActionAttribute(string category, string name) { this.category = category; this.name = name; }
    }
}

namespace RimWorld.Planet
{
    /// <summary>The world tile a map lies on.</summary>
    public struct PlanetTile { public int tileId; }
}

namespace RimWorld.QuestGen
{
    /// <summary>The quest generator; the mod imports its namespace and calls nothing in it.</summary>
    public static class QuestGen { }
}
