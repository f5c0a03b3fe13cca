/*
 * The example program: boots the mod, builds the colony and reads one command a line from
 * standard input (see README.md), doing the game's part so that every job of the mod can be run.
 * Messages and letters print as they come; a bad command prints one error line and the program
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using StayAwhile.ExtendedVisit;
using Verse;

namespace Example;

public static class Program
{
    /// <summary>
    /// Input errors throw this. Main turns it into one "error:" line and reads on, as it does for
    /// an IOException, while any other exception leaves Main and ends the program.
    /// </summary>
    private class CommandException(string message) : Exception(message);

    /// <summary>
    /// Boot and Build run once, before the first command. The map that Build returns is not kept
    /// here, so every command reaches the map through Find.CurrentMap.
    /// </summary>
    public static void Main()
    {
        Colony.Boot();
        Colony.Build();
        Console.WriteLine("Colony ready; type a command (debug, menu, tick, letters, letter, pawns, records, sleep, mood, food, thought, save, load, seed).");
        string line;
        // ReadLine gives null at the end of standard input, which ends the loop and the program.
        while ((line = Console.ReadLine()) != null)
        {
            // Splitting on spaces with empty entries dropped makes a run of spaces act as one, and
            // a blank line gives an empty array, which Run ignores.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (CommandException e) { Console.WriteLine("error: " + e.Message); }
            catch (System.IO.IOException e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    private static Map Map => Find.CurrentMap;

    private static void Run(string[] a)
    {
        if (a.Length == 0) return;
        // The words after the command, joined again with single spaces, are used whole as the Dev
        // Mode label or the file path, so "save my   game.xml" writes to "my game.xml".
        string rest = string.Join(' ', a.Skip(1));
        switch (a[0])
        {
            case "debug":
                // With no label, the known labels print one per line; otherwise the rest of the
                // line must match a label exactly.
                if (a.Length == 1) { foreach (string label in DebugTools.Labels) Console.WriteLine("  " + label); }
                else if (!DebugTools.Execute(rest)) throw new CommandException($"no Dev Mode action \"{rest}\" (type debug to list them)");
                break;
            case "menu":
                Menu(a);
                break;
            case "tick":
                // Int throws when the count is missing; a zero or negative count runs no tick but
                // still prints the current tick.
                for (int i = Int(a, 1); i > 0; i--) Find.TickManager.DoSingleTick();
                Console.WriteLine($"tick {Find.TickManager.TicksGame}");
                break;
            case "letters":
                List<Letter> letters = Find.LetterStack.letters;
                // Letters and their choices print numbered from 1, which are the numbers that the
                // letter command takes.
                for (int i = 0; i < letters.Count; i++)
                    Console.WriteLine($"{i + 1}. {letters[i].label}: {letters[i].text}"
                        + (letters[i] is ChoiceLetter c ? "  [" + string.Join(" | ", c.Choices.Select((o, k) => $"{k + 1} {o.text}")) + "]" : ""));
                break;
            case "letter":
                // Both indexes count from 1, so 0, a negative or a too-large number gives null
                // from ElementAtOrDefault and then an error; a letter that is not a ChoiceLetter
                // has no options. "letter 2 1" takes the first option of the second letter, and an
                // option without an action does nothing.
                Letter letter = Find.LetterStack.letters.ElementAtOrDefault(Int(a, 1) - 1) ?? throw new CommandException("no such letter");
                DiaOption option = (letter as ChoiceLetter)?.Choices.ElementAtOrDefault(Int(a, 2) - 1) ?? throw new CommandException("no such option");
                option.action?.Invoke();
                break;
            case "pawns":
                // One fixed-width line per spawned pawn: faction, cell, job, carried thing,
                // weapon, downed and asleep flags, and mood as a fraction from CurLevelPercentage.
                foreach (Pawn p in Map.mapPawns.AllPawnsSpawned)
                    Console.WriteLine($"{p.LabelShort,-8} {p.Faction?.Name,-18} {p.Position,-9} job {p.CurJobDef?.defName ?? "none",-24}"
                        + $" carrying {p.carryTracker.CarriedThing?.LabelShort ?? "nothing"}{(p.equipment.Primary != null ? ", armed with " + p.equipment.Primary.LabelShort : "")}"
                        + $"{(p.Downed ? ", downed" : "")}"
                        + $"{(p.asleep ? ", asleep" : "")}, mood {p.needs.mood.CurLevelPercentage:0.00}");
                break;
            case "records":
                MapComponent_TemporaryVisitors comp = Map.GetComponent<MapComponent_TemporaryVisitors>();
                foreach (MapComponent_TemporaryVisitors.TemporaryVisitorRecord r in comp.Records)
                    Console.WriteLine($"{r.pawn.LabelShort}: {r.outcome} {r.saboteurBehavior}, cover {r.coverFaction?.Name}, true {r.trueFaction?.Name ?? "none"},"
                        + $" expires at tick {r.expiryTick}, satisfaction {r.satisfactionScore}, letterSent {r.letterSent},"
                        + $" theft attempts {r.theftAttempts}, night attempts {r.nightAttackAttempts}, arson {r.arsonActive} ({r.arsonFiresLeft} left)");
                // The declined list holds the spawned pawns for which the component's HasDeclined
                // is true, and the fire count covers every Fire among the map's things.
                Console.WriteLine($"{comp.Records.Count} record(s); declined: {string.Join(", ", Map.mapPawns.AllPawnsSpawned.Where(comp.HasDeclined).Select(p => p.LabelShort))};"
                    + $" fires: {Map.things.OfType<Fire>().Count()}; tick {Find.TickManager.TicksGame}");
                break;
            case "sleep":
                Pawn sleeper = Named(a, 1);
                // The sleeper is put on the bed's cell and marked asleep at once, with no job and
                // no walking; FindBedFor is asked with the sleeper as both the pawn to sleep and
                // the one looking.
                Building_Bed bed = RestUtility.FindBedFor(sleeper, sleeper, false) ?? throw new CommandException($"no bed for {sleeper.LabelShort}");
                sleeper.Position = bed.Position;
                sleeper.asleep = true;
                Console.WriteLine($"{sleeper.LabelShort} is asleep in bed at {bed.Position}.");
                break;
            case "mood":
                // Float reads with the invariant culture, so "mood ada 0.2" sets ada's mood to 0.2
                // whatever the system's locale.
                Named(a, 1).needs.mood.CurLevelPercentage = Float(a, 2);
                break;
            case "food":
                Named(a, 1).needs.food.CurLevelPercentage = Float(a, 2);
                break;
            case "thought":
                // The new memory carries only the given mood offset.
                Named(a, 1).needs.mood.thoughts.memories.Add(new Thought_Memory { moodOffset = Float(a, 2) });
                break;
            case "save":
                // The throw expression stops a save with no file name before anything is written.
                GameDataSaveLoader.SaveGame(rest.Length > 0 ? rest : throw new CommandException("save needs a file"));
                Console.WriteLine("saved to " + rest);
                break;
            case "load":
                GameDataSaveLoader.LoadGame(rest.Length > 0 ? rest : throw new CommandException("load needs a file"));
                Console.WriteLine("loaded from " + rest);
                break;
            case "seed":
                // Setting Rand.Seed makes a new generator, so the same seed followed by the same
                // commands repeats the same rolls.
                Rand.Seed = Int(a, 1);
                break;
            default:
                throw new CommandException($"unknown command \"{a[0]}\"");
        }
    }

    /// <summary>menu colonist pawn [n]: the selected pawn must be of the player's faction.</summary>
    private static void Menu(string[] a)
    {
        // Both pawns are looked up by name first, so a missing or unknown name gives its error
        // before the faction check.
        Pawn selected = Named(a, 1), clicked = Named(a, 2);
        if (selected.Faction != Faction.OfPlayer) throw new CommandException($"{selected.LabelShort} is not of the colony");
        List<FloatMenuOption> options = FloatMenuMakerMap.GetOptions(selected, clicked);
        // With an index, the chosen option runs at once and nothing is listed; "menu ada bram 1"
        // takes the first option that ada gets on bram. Without an index, the options print
        // numbered from 1.
        if (a.Length > 3)
        {
            FloatMenuOption taken = options.ElementAtOrDefault(Int(a, 3) - 1) ?? throw new CommandException("no such option");
            Console.WriteLine("> " + taken.Label);
            taken.action();
            return;
        }
        if (options.Count == 0) Console.WriteLine("(no options)");
        for (int i = 0; i < options.Count; i++) Console.WriteLine($"{i + 1}. {options[i].Label}");
    }

    private static Pawn Named(string[] a, int i)
    {
        // Names match LabelShort with case ignored, and when two spawned pawns share a name the
        // first one matched wins.
        string name = a.ElementAtOrDefault(i) ?? throw new CommandException("a pawn name is missing");
        return Map.mapPawns.AllPawnsSpawned.FirstOrDefault(p => string.Equals(p.LabelShort, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new CommandException($"no pawn named \"{name}\" on the map");
    }

    /// <summary>
    /// A missing word and a word that is not a whole number give the same error, and parsing
    /// ignores the system's locale.
    /// </summary>
    private static int Int(string[] a, int i) =>
        int.TryParse(a.ElementAtOrDefault(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : throw new CommandException("a whole number is missing");

    private static float Float(string[] a, int i) =>
        float.TryParse(a.ElementAtOrDefault(i), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new CommandException("a number is missing");
}
