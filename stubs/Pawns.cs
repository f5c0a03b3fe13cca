/*
 * Stand-in for the game's pawns (the game itself is not on this machine): a pawn with the trackers
 * the mod reads and sets (jobs, carrying, inventory, equipment, needs and thoughts, age, skills),
 * health that falls under melee hits until the pawn is downed, sleep, and the pawn generator.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public string Name;
        public PawnKindDef kindDef;
        public Pawn_JobTracker jobs;
        public Pawn_CarryTracker carryTracker = new Pawn_CarryTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_RotationTracker rotationTracker = new Pawn_RotationTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        /// <summary>Hit points; at zero the pawn is downed.</summary>
        public float health = 100f;
        public bool asleep, inMentalState;

        public Pawn() { jobs = new Pawn_JobTracker(this); carryTracker.pawn = this; }

        public override string LabelShort => Name;
        /// <summary>
        /// Dead follows Destroyed here; in the game it comes from the health tracker, and health
        /// there is a tracker of hediffs rather than a float.
        /// </summary>
        public bool Dead => Destroyed;
        public bool Downed => health <= 0f;
        public bool InMentalState => inMentalState;
        public RaceProperties RaceProps => def.race;
        public JobDef CurJobDef => jobs.curJob?.def;

        public override void DeSpawn()
        {
            jobs.CleanupCurrentJob();
            base.DeSpawn();
        }

        /// <summary>Leaves the map at its edge, with whatever it carries.</summary>
        public void ExitMap()
        {
            Map exited = map;
            this.GetLord()?.RemovePawn(this);
            DeSpawn();
            Messages.Message($"{LabelShort} has left the map.", null, MessageTypeDefOf.NeutralEvent);
            exited.lordManager.lords.RemoveAll(l => l.ownedPawns.Count == 0);
        }
    }

    public class Pawn_CarryTracker
    {
        internal Pawn pawn;
        public ThingOwner innerContainer = new ThingOwner();
        public Thing CarriedThing => innerContainer.FirstOrDefault();

        public bool TryStartCarry(Thing item)
        {
            if (CarriedThing != null) return false;
            if (item.Spawned) item.DeSpawn();
            innerContainer.Add(item);
            return true;
        }

        public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = CarriedThing;
            if (resultingThing == null) return false;
            innerContainer.Remove(resultingThing);
            return GenPlace.TryPlaceThing(resultingThing, dropLoc, pawn.Map, mode);
        }
    }

    public class Pawn_InventoryTracker { public ThingOwner innerContainer = new ThingOwner(); }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary;
        public void AddEquipment(ThingWithComps newEq) => Primary = newEq;
    }

    public class Pawn_RotationTracker
    {
        public IntVec3 facing;
        public void FaceCell(IntVec3 c) => facing = c;
    }

    public class Pawn_AgeTracker { public float AgeBiologicalYearsFloat = 30f; }

    public class SkillRecord { public int Level; }

    public class Pawn_SkillTracker
    {
        public readonly Dictionary<SkillDef, SkillRecord> records = new Dictionary<SkillDef, SkillRecord>();
        public SkillRecord GetSkill(SkillDef def) => records.TryGetValue(def, out SkillRecord r) ? r : records[def] = new SkillRecord();
    }

    public enum PawnGenerationContext { NonPlayer, PlayerStarter }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public float? FixedBiologicalAge;

        /// <summary>
        /// Only the kind, faction and fixed age are kept and every other argument is ignored,
        /// whereas the game's request stores them all.
        /// </summary>
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer,
            PlanetTile? tile = null, bool forceGenerateNewPawn = false, bool canGeneratePawnRelations = true,
            bool mustBeCapableOfViolence = false, float colonistRelationChanceFactor = 1f, float? fixedBiologicalAge = null)
        {
            KindDef = kind;
            Faction = faction;
            FixedBiologicalAge = fixedBiologicalAge;
        }
    }

    public static class PawnGenerator
    {
        private static readonly string[] names =
            { "Ada", "Bram", "Cora", "Dell", "Edda", "Finn", "Gale", "Hale", "Ivo", "Juno", "Kite", "Lark", "Mira", "Nell", "Orin", "Pike" };

        /// <summary>Names go in order, with a number once the list is used up, so that every short
        /// label on a map is different.</summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            int n = Current.Game.nextPawnName++;
            // With sixteen names, n from 0 to 15 gives the bare names, n 16 gives Ada2 and n 33
            // gives Bram3; the game picks names from its name banks instead.
            pawn.Name = names[n % names.Length] + (n >= names.Length ? (n / names.Length + 1).ToString() : "");
            pawn.kindDef = request.KindDef;
            pawn.SetFaction(request.Faction);
            pawn.ageTracker.AgeBiologicalYearsFloat = request.FixedBiologicalAge ?? Rand.Range(18f, 60f);
            pawn.skills.GetSkill(SkillDefOf.Social).Level = Rand.RangeInclusive(0, 12);
            return pawn;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Need
    {
        public float CurLevelPercentage = 0.5f;
    }

    public class Need_Mood : Need { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class Need_Food : Need { public Need_Food() { CurLevelPercentage = 0.8f; } }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
        public Need_Food food = new Need_Food();
    }

    public abstract class Thought
    {
        public abstract float MoodOffset();
    }

    public class Thought_Memory : Thought
    {
        public float moodOffset;
        public override float MoodOffset() => moodOffset;
    }

    public class ThoughtHandler
    {
        public readonly List<Thought_Memory> memories = new List<Thought_Memory>();
        /// <summary>
        /// Only memories are returned, whereas the game's handler adds situational thoughts as
        /// well.
        /// </summary>
        public void GetAllMoodThoughts(List<Thought> outThoughts)
        {
            outThoughts.Clear();
            outThoughts.AddRange(memories);
        }
    }

    /// <summary>Moves the camera; nothing is drawn here, so it does nothing.</summary>
    public static class CameraJumper
    {
        public enum MovementMode { Pan, Cut }
        /// <summary>
        /// The game's method also selects the target; this one selects nothing.
        /// </summary>
        public static void TryJumpAndSelect(Thing target, MovementMode mode) { }
    }
}
