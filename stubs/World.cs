/*
 * Stand-in for the game's world (the game itself is not on this machine): the game and its ticks,
 * maps with cells, roofs, things, pawns, buildings, lords and components, factions with goodwill,
 * messages, letters with their choices, and the right-click float menu fed by option providers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public class Game
    {
        public int nextThingId = 1, nextFactionId = 1, nextLetterId = 1, nextPawnName;
        public readonly TickManager tickManager = new TickManager();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly FactionManager factionManager = new FactionManager();
        public readonly List<Map> maps = new List<Map>();
        public Map CurrentMap => maps.FirstOrDefault();

        public Game()
        {
            Current.Game = this;
            Scribe.loadables.Clear();
            Messages.received.Clear();
        }

        /// <summary>A new map gets one of every MapComponent subclass, made with the map as argument.</summary>
        public Map MakeMap(int sizeX, int sizeZ)
        {
            Map map = new Map(new IntVec3(sizeX, 1, sizeZ));
            maps.Add(map);
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract))
                map.components.Add((MapComponent)Activator.CreateInstance(t, map));
            return map;
        }
    }

    public static class Current { public static Game Game; }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static Map CurrentMap => Current.Game.CurrentMap;
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>Every spawned pawn runs its job, then every map component ticks.</summary>
        public void DoSingleTick()
        {
            // Only pawn job trackers and map components tick in this stub, unlike the game, where
            // each tick also advances things, the world and much else.
            TicksGame++;
            foreach (Map map in Current.Game.maps)
            {
                foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
                    if (p.Spawned) p.jobs.JobTrackerTick();
                foreach (MapComponent comp in map.components.ToList())
                    comp.MapComponentTick();
            }
        }
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly bool[,] roofed;
        public readonly List<Thing> things = new List<Thing>();
        internal readonly List<Reservation> reservations = new List<Reservation>();
        public readonly MapPawns mapPawns;
        public readonly ListerBuildings listerBuildings;
        public readonly LordManager lordManager = new LordManager();
        public List<MapComponent> components = new List<MapComponent>();
        public PlanetTile Tile;

        public Map(IntVec3 size)
        {
            Size = size;
            roofed = new bool[size.x, size.z];
            mapPawns = new MapPawns(this);
            listerBuildings = new ListerBuildings(this);
        }

        public IEnumerable<IntVec3> AllCells =>
            Enumerable.Range(0, Size.x).SelectMany(x => Enumerable.Range(0, Size.z).Select(z => new IntVec3(x, 0, z)));

        public IEnumerable<IntVec3> EdgeCells =>
            AllCells.Where(c => c.x == 0 || c.z == 0 || c.x == Size.x - 1 || c.z == Size.z - 1);

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        /// <summary>Humanlike pawns of the player's faction.</summary>
        public List<Pawn> FreeColonistsSpawned =>
            AllPawnsSpawned.Where(p => p.Faction != null && p.Faction.IsPlayer && p.RaceProps.Humanlike).ToList();
    }

    public class ListerBuildings
    {
        private readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        public List<Building> allBuildingsColonist =>
            map.things.OfType<Building>().Where(b => b.Faction != null && b.Faction.IsPlayer).ToList();
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void ExposeData() { }
    }

    public static class Messages
    {
        public static readonly List<string> received = new List<string>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            // The def, look targets and history flag are ignored here, and the text is only kept
            // in received and printed, unlike the game, which shows the message on screen.
            received.Add(text);
            Console.WriteLine("[message] " + text);
        }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaOption(string text) { this.text = text; }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public static class FloatMenuMakerMap
    {
        /// <summary>Every option provider in the loaded assemblies, asked about the clicked pawn.</summary>
        public static List<FloatMenuOption> GetOptions(Pawn selected, Pawn clicked) =>
            GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(FloatMenuOptionProvider)) && !t.IsAbstract)
                .Select(t => (FloatMenuOptionProvider)Activator.CreateInstance(t))
                .SelectMany(p => p.GetOptionsFor(clicked, new FloatMenuContext(selected))).ToList();
    }
}

namespace Verse.AI.Group
{
    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
        public void RemovePawn(Pawn p) => ownedPawns.Remove(p);
    }

    public class LordManager
    {
        public readonly List<Lord> lords = new List<Lord>();
        public void RemoveLord(Lord lord) => lords.Remove(lord);
    }

    /// <summary>What a lord has its pawns do; GiveJob is asked when a pawn looks for a job.</summary>
    public abstract class LordJob
    {
        public abstract Job GiveJob(Pawn pawn);
    }

    public static class LordMaker
    {
        /// <summary>The pawns leave their old lords and drop their jobs, so the new lord leads them
        /// from their next job on.</summary>
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            Lord lord = new Lord { faction = faction, LordJob = lordJob };
            foreach (Pawn p in startingPawns ?? Enumerable.Empty<Pawn>())
            {
                p.GetLord()?.RemovePawn(p);
                lord.ownedPawns.Add(p);
            }
            map.lordManager.lords.RemoveAll(l => l.ownedPawns.Count == 0);
            map.lordManager.lords.Add(lord);
            foreach (Pawn p in lord.ownedPawns.ToList())
                p.jobs.EndCurrentJob(JobCondition.InterruptForced);
            return lord;
        }
    }

    public static class LordUtility
    {
        public static Lord GetLord(this Pawn p) => p.map?.lordManager.lords.FirstOrDefault(l => l.ownedPawns.Contains(p));
    }
}

namespace RimWorld
{
    using Verse;

    public enum FactionRelationKind { Hostile, Neutral, Ally }

    public class Faction : ILoadReferenceable
    {
        public FactionDef def;
        public string Name;
        public int loadID;
        public bool defeated;
        private int goodwill;

        public Faction(FactionDef def, string name, int goodwill)
        {
            this.def = def;
            Name = name;
            this.goodwill = def.permanentEnemy ? -100 : goodwill;
            loadID = Current.Game.nextFactionId++;
            Scribe.Register(this);
        }

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public bool IsPlayer => def.isPlayer;
        public bool Hidden => def.hidden;
        public int PlayerGoodwill => goodwill;

        public FactionRelationKind PlayerRelationKind =>
            goodwill <= -75 ? FactionRelationKind.Hostile : goodwill >= 75 ? FactionRelationKind.Ally : FactionRelationKind.Neutral;

        /// <summary>Only relations with the player are kept; other factions leave each other alone.</summary>
        public bool HostileTo(Faction other) =>
            other != null && other != this && (IsPlayer ? other.PlayerRelationKind : other.IsPlayer ? PlayerRelationKind : FactionRelationKind.Neutral) == FactionRelationKind.Hostile;

        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true)
        {
            // In this stub only goodwill toward the player can change and canSendHostilityLetter
            // is ignored, so no letter comes when the relation turns, unlike the game, which sends
            // one.
            if (other == null || !other.IsPlayer || IsPlayer || def.permanentEnemy) return false;
            goodwill = Math.Clamp(goodwill + goodwillChange, -100, 100);
            if (canSendMessage)
                Messages.Message($"Goodwill with {Name} changed by {goodwillChange:+0;-0} to {goodwill}.", null, MessageTypeDefOf.NeutralEvent);
            return true;
        }

        public PawnKindDef RandomPawnKind() => DefDatabase<PawnKindDef>.GetNamed(def.basicMemberKind);
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => Name;
    }

    public class FactionManager
    {
        private readonly List<Faction> factions = new List<Faction>();
        public IEnumerable<Faction> AllFactions => factions;
        public Faction OfPlayer => factions.FirstOrDefault(f => f.IsPlayer);
        public Faction FirstFactionOfDef(FactionDef def) => factions.FirstOrDefault(f => f.def == def);
        public void Add(Faction faction) => factions.Add(faction);
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
            => ReceiveLetter(LetterMaker.MakeLetter(label, text, textLetterDef, lookTargets));

        public void ReceiveLetter(Letter let)
        {
            letters.Add(let);
            Console.WriteLine($"[letter] {let.label}: {let.text}");
        }

        public void RemoveLetter(Letter let) => letters.Remove(let);
    }

    public abstract class Letter : IExposable
    {
        public LetterDef def;
        public TaggedString label, text;
        public LookTargets lookTargets;
        public int ID;

        public virtual bool CanDismissWithRightClick => true;
        /// <summary>A letter no longer on the stack is only seen in the archive.</summary>
        public bool ArchivedOnly => !Find.LetterStack.letters.Contains(this);

        public virtual void ExposeData()
        {
            string defName = def?.defName, l = label, t = text;
            Thing look = lookTargets?.PrimaryThing;
            Scribe_Values.Look(ref defName, "def");
            Scribe_Values.Look(ref l, "label");
            Scribe_Values.Look(ref t, "text");
            Scribe_Values.Look(ref ID, "ID");
            Scribe_References.Look(ref look, "lookTarget");
            if (Scribe.mode != LoadSaveMode.LoadingVars) return;
            def = DefDatabase<LetterDef>.GetNamed(defName);
            label = l;
            text = t;
            lookTargets = new LookTargets(look);
        }
    }

    public abstract class ChoiceLetter : Letter
    {
        public abstract IEnumerable<DiaOption> Choices { get; }

        protected DiaOption Option_Close => new DiaOption("Close".Translate())
        {
            action = () => Find.LetterStack.RemoveLetter(this), resolveTree = true,
        };

        /// <summary>The letter stays on the stack for later.</summary>
        protected DiaOption Option_Postpone => new DiaOption("PostponeLetter".Translate()) { resolveTree = true };

        protected DiaOption Option_JumpToLocationAndPostpone => new DiaOption("JumpToLocation".Translate())
        {
            action = () => CameraJumper.TryJumpAndSelect(lookTargets.PrimaryThing, CameraJumper.MovementMode.Pan), resolveTree = true,
        };
    }

    public class StandardLetter : ChoiceLetter
    {
        public override IEnumerable<DiaOption> Choices { get { yield return Option_Close; } }
    }

    public static class LetterMaker
    {
        /// <summary>Makes a letter of the def's letter class.</summary>
        public static Letter MakeLetter(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets)
        {
            Letter letter = (Letter)Activator.CreateInstance(def.letterClass);
            letter.def = def;
            letter.label = label;
            letter.text = text;
            letter.lookTargets = lookTargets;
            letter.ID = Current.Game.nextLetterId++;
            return letter;
        }
    }

    /// <summary>Visitors walk to their spot near the colony and stand about there.</summary>
    public class LordJob_VisitColony : LordJob
    {
        private readonly IntVec3 spot;
        /// <summary>
        /// The faction argument is ignored and the visit never ends in this stub, unlike the game,
        /// where visitors leave on their own after a while.
        /// </summary>
        public LordJob_VisitColony(Faction faction, IntVec3 chillSpot) { spot = chillSpot; }

        public override Job GiveJob(Pawn pawn) =>
            pawn.Position.ChebyshevTo(spot) > 3 ? JobMaker.MakeJob(JobDefOf.Goto, spot) : JobMaker.MakeJob(JobDefOf.Wait, 250);
    }

    /// <summary>Walks its pawns to the nearest map edge and off the map.</summary>
    public class LordJob_ExitMapBest : LordJob
    {
        /// <summary>
        /// Urgency, canDig and canDefendSelf are all ignored in this stub, unlike the game, which
        /// uses them for how fast the pawns move and whether they may dig or fight back.
        /// </summary>
        public LordJob_ExitMapBest(LocomotionUrgency urgency, bool canDig = false, bool canDefendSelf = false) { }

        public override Job GiveJob(Pawn pawn)
        {
            if (!RCellFinder.TryFindBestExitSpot(pawn, out IntVec3 exit)) return null;
            Job job = JobMaker.MakeJob(JobDefOf.Goto, exit);
            job.exitMapOnArrival = true;
            return job;
        }
    }

    public class FloatMenuContext
    {
        public Pawn FirstSelectedPawn;
        public FloatMenuContext(Pawn selected) { FirstSelectedPawn = selected; }
    }

    /// <summary>Offers right-click options; the game finds every subclass by reflection.</summary>
    public abstract class FloatMenuOptionProvider
    {
        public abstract IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context);
    }
}
