/*
 * Stand-in for the game's def layer (the game itself is not on this machine): the def classes that
 * the mod names, the def database, [DefOf] binding by field name, and the game's own defs that the
 * mod reads (JobDefOf.Wait, LetterDefOf.ThreatBig, ThingDefOf.Silver and the like), made in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public override string ToString() => defName;
    }

    public class LetterDef : Def { public Type letterClass = typeof(StandardLetter); }
    public class JobDef : Def { public Type driverClass; public string reportString = ""; }
    public class MessageTypeDef : Def { }
    public class PawnKindDef : Def { public ThingDef race; }
    public class ReservationLayerDef : Def { }
    public class RaceProperties { public bool Humanlike; }

    public enum ThingCategory { Item, Building, Pawn, Ethereal }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        /// <summary>
        /// This is a plain field set per def in this stub; in the game, the base market value is
        /// read from the def's stat bases.
        /// </summary>
        public float BaseMarketValue = 1f;
        public bool weaponMelee, weaponRanged;
        public RaceProperties race;
        public bool IsWeapon => weaponMelee || weaponRanged;
        public bool IsMeleeWeapon => weaponMelee;
        public bool IsRangedWeapon => weaponRanged;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => byName.Values;
        public static void Add(T def) => byName[def.defName] = def;
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (byName.TryGetValue(defName, out T def)) return def;
            if (errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return null;
        }
    }

    /// <summary>The game's loading of Defs/*.xml and binding of [DefOf] classes.</summary>
    public static class DefLoader
    {
        internal static void AddDef(Def def) =>
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });

        internal static Def GetNamed(Type defType, string name) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamed").Invoke(null, new object[] { name, false });

        /// <summary>Each element of a Defs file is a def of the class that its name gives; its
        /// children set the fields of the same names.</summary>
        public static void LoadFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type type = GenTypes.GetTypeInAnyAssembly(el.Name);
                Def def = (Def)Activator.CreateInstance(type);
                // Only direct child elements that name a field are read, each converted from its
                // text, and a list-typed field fails that conversion. The game's loader also
                // handles lists, nested objects, XML attributes and Name/ParentName inheritance,
                // which this stub does not.
                foreach (XmlElement field in el.ChildNodes.OfType<XmlElement>())
                {
                    FieldInfo fi = type.GetField(field.Name) ?? throw new FormatException($"{el.Name} has no field {field.Name}");
                    fi.SetValue(def, fi.FieldType == typeof(Type)
                        ? GenTypes.GetTypeInAnyAssembly(field.InnerText)
                        : Convert.ChangeType(field.InnerText, fi.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
                def.label ??= def.defName;
                AddDef(def);
            }
        }

        public static void BindDefOfs()
        {
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    Def def = GetNamed(fi.FieldType, fi.Name);
                    if (def == null) Log.Error($"DefOf {t.Name}.{fi.Name}: no {fi.FieldType.Name} of that name.");
                    fi.SetValue(null, def);
                }
        }

        /// <summary>The game's own defs that the mod reads.</summary>
        internal static void AddGameDefs()
        {
            ThingDef human = new ThingDef { defName = "Human", label = "human", thingClass = typeof(Pawn), category = ThingCategory.Pawn, race = new RaceProperties { Humanlike = true } };
            Def[] defs =
            {
                human,
                new ThingDef { defName = "Silver", label = "silver", BaseMarketValue = 1f },
                new ThingDef { defName = "MeleeWeapon_Knife", label = "knife", BaseMarketValue = 60f, weaponMelee = true },
                new ThingDef { defName = "Bed", label = "bed", thingClass = typeof(Building_Bed), category = ThingCategory.Building },
                new ThingDef { defName = "Table", label = "table", thingClass = typeof(Building), category = ThingCategory.Building },
                new ThingDef { defName = "Fire", label = "fire", thingClass = typeof(Fire), category = ThingCategory.Ethereal },
                new PawnKindDef { defName = "Colonist", label = "colonist", race = human },
                new PawnKindDef { defName = "Villager", label = "villager", race = human },
                new PawnKindDef { defName = "Pirate", label = "pirate", race = human },
                new FactionDef { defName = "PlayerColony", label = "colony", isPlayer = true, humanlikeFaction = true, basicMemberKind = "Colonist" },
                new FactionDef { defName = "OutlanderCivil", label = "outlander union", humanlikeFaction = true, basicMemberKind = "Villager" },
                new FactionDef { defName = "Pirate", label = "pirate gang", humanlikeFaction = true, permanentEnemy = true, basicMemberKind = "Pirate" },
                new JobDef { defName = "Wait", driverClass = typeof(Verse.AI.JobDriver_Wait), reportString = "waiting." },
                new JobDef { defName = "Goto", driverClass = typeof(Verse.AI.JobDriver_Goto), reportString = "walking." },
                new JobDef { defName = "AttackMelee", driverClass = typeof(Verse.AI.JobDriver_AttackMelee), reportString = "attacking TargetA." },
                new LetterDef { defName = "ThreatBig" }, new LetterDef { defName = "ThreatSmall" },
                new MessageTypeDef { defName = "PositiveEvent" }, new MessageTypeDef { defName = "NeutralEvent" }, new MessageTypeDef { defName = "NegativeEvent" },
                new InteractionDef { defName = "Chitchat", label = "chitchat" },
                new SkillDef { defName = "Social", label = "social" },
            };
            foreach (Def def in defs) { def.label ??= def.defName; AddDef(def); }
        }
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });

        public static Type GetTypeInAnyAssembly(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name && t.Namespace is "Verse" or "RimWorld")
            ?? throw new TypeLoadException("No type named " + name);
    }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>The game warns here when a DefOf class is touched before binding; the stand-in
        /// binds at boot, so there is nothing to warn about.</summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public class FactionDef : Def
    {
        public bool isPlayer, humanlikeFaction, permanentEnemy, hidden;
        public string basicMemberKind;
    }
    public class InteractionDef : Def { }
    public class SkillDef : Def { }

    [DefOf] public static class JobDefOf { public static JobDef Wait, Goto, AttackMelee; }
    [DefOf] public static class LetterDefOf { public static LetterDef ThreatBig, ThreatSmall; }
    [DefOf] public static class ThingDefOf { public static ThingDef Silver, Bed, Table, MeleeWeapon_Knife, Fire; }
    [DefOf] public static class FactionDefOf { public static FactionDef PlayerColony, OutlanderCivil, Pirate; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, NeutralEvent, NegativeEvent; }
    [DefOf] public static class InteractionDefOf { public static InteractionDef Chitchat; }
    [DefOf] public static class SkillDefOf { public static SkillDef Social; }
}
