/*
 * Stand-in for the game's startup, Dev Mode menu and save files (the game itself is not on this
 * machine): boot loads the game's defs and the mod's Defs and Keyed files, binds [DefOf] classes
 * and runs the mod's [StaticConstructorOnStartup] classes; Dev Mode actions are found by their
 * attribute; a save holds the map components, the letters and each pawn's current job driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using LudeonTK;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public static class PlayDataLoader
    {
        private static bool loaded;

        /// <summary>Boots once, as the game does at startup, with the mod's folder and assemblies.</summary>
        public static void LoadAllPlayData(string modRoot, params Assembly[] modAssemblies)
        {
            if (loaded) return;
            loaded = true;
            DefLoader.AddGameDefs();
            foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Defs"), "*.xml", SearchOption.AllDirectories))
                DefLoader.LoadFile(file);
            foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Languages", "English", "Keyed"), "*.xml"))
                Translator.LoadKeyed(file);
            DefLoader.BindDefOfs();
            foreach (Type t in modAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
    }

    /// <summary>Dev Mode actions come from the assemblies built against the game, as mods are.</summary>
    public static class DebugTools
    {
        private static IEnumerable<(DebugActionAttribute attr, MethodInfo method)> Actions =>
            GenTypes.AllTypes.Where(t => t.Assembly.GetReferencedAssemblies().Any(r => r.Name == typeof(Game).Assembly.GetName().Name))
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m.GetCustomAttribute<DebugActionAttribute>(), m)).Where(a => a.Item1 != null);

        public static IEnumerable<string> Labels => Actions.Select(a => a.attr.name);

        /// <summary>Runs the Dev Mode action with that label; false when there is none.</summary>
        public static bool Execute(string label)
        {
            MethodInfo method = Actions.FirstOrDefault(a => a.attr.name == label).method;
            method?.Invoke(null, null);
            return method != null;
        }
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            Map map = Find.CurrentMap;
            XmlDocument doc = new XmlDocument();
            Scribe.cur = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            Scribe.mode = LoadSaveMode.Saving;
            try
            {
                Scribe.EnterNode("components");
                foreach (MapComponent comp in map.components) Scribe.SaveDeep(comp);
                Scribe.ExitNode();
                Scribe.EnterNode("letters");
                foreach (Letter letter in Find.LetterStack.letters) Scribe.SaveDeep(letter);
                Scribe.ExitNode();
                Scribe.EnterNode("drivers");
                foreach (Pawn p in map.mapPawns.AllPawnsSpawned.Where(p => p.jobs.curDriver != null))
                    Scribe.SaveDeep(p.jobs.curDriver, "pawn", p.GetUniqueLoadID());
                Scribe.ExitNode();
            }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
            doc.Save(path);
        }

        /// <summary>Reads the saved parts back into fresh components, letters and drivers of the
        /// same classes; references resolve against the pawns and factions of the running game.</summary>
        public static void LoadGame(string path)
        {
            Map map = Find.CurrentMap;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            Scribe.cur = root;
            Scribe.mode = LoadSaveMode.LoadingVars;
            try
            {
                map.components = root["components"].ChildNodes.OfType<XmlElement>().Select(li => Scribe.LoadDeep<MapComponent>(li, map)).ToList();
                Find.LetterStack.letters.Clear();
                Find.LetterStack.letters.AddRange(root["letters"].ChildNodes.OfType<XmlElement>().Select(li => Scribe.LoadDeep<Letter>(li)));
                foreach (XmlElement li in root["drivers"].ChildNodes.OfType<XmlElement>())
                    Scribe.Resolve<Pawn>(li.GetAttribute("pawn"))?.jobs.InstallLoaded(Scribe.LoadDeep<JobDriver>(li));
            }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
        }
    }
}
