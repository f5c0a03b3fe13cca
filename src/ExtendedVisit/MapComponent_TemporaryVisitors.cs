/*
 * Tracks visitors who stay on a map for a set time, then resolves each stay either by judging the
 * guest's satisfaction or by launching a hidden saboteur's theft, arson or night attack. Register
 * adds a record that MapComponentTick prunes every tick and processes every 2500 ticks:
 * accumulating satisfaction, firing the outcome at expiry, retrying saboteur actions whose job was
 * lost, and spreading arson fires. Records are shared with the job-tracker prefix at the bottom,
 * which re-launches a saboteur's action whenever the pawn starts looking for a new job. letterSent
 * is the shared flag: true means the outcome fired or an action is under way, and clearing it
 * makes the next check or job search try again.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using StayAwhile;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace StayAwhile.ExtendedVisit;

public class MapComponent_TemporaryVisitors : MapComponent
{
    /// <summary>
    /// Per-visitor state, saved with the map; the defaults here match the defaults passed to Scribe
    /// so older saves load consistently.
    /// </summary>
    public class TemporaryVisitorRecord : IExposable
    {
        public Pawn pawn;

        /// <summary>
        /// Faction the visitor appears to belong to; it receives goodwill changes and is the
        /// fallback faction whenever trueFaction is null.
        /// </summary>
        public Faction coverFaction;

        /// <summary>
        /// Set only for saboteurs, to a random hostile humanlike faction, and null when none
        /// exists; pawns switch to it when revealed or sent away after arson.
        /// </summary>
        public Faction trueFaction;

        /// <summary>
        /// Absolute game tick, not a duration, after which the outcome may fire.
        /// </summary>
        public int expiryTick;

        public bool letterSent;

        /// <summary>
        /// Kept between 0 and 100 by UpdateSatisfaction; 50 is the starting point and also the join
        /// cutoff.
        /// </summary>
        public float satisfactionScore = 50f;

        public TemporaryVisitorOutcome outcome = TemporaryVisitorOutcome.EvaluateJoin;

        public SaboteurBehavior saboteurBehavior = SaboteurBehavior.Theft;

        /// <summary>
        /// Failed or interrupted attempts; the owner gives up at 24, and at one check per 2500
        /// ticks that is 60000 ticks of searching.
        /// </summary>
        public int nightAttackAttempts = 0;

        public int theftAttempts = 0;

        public bool arsonActive = false;

        public int arsonFiresLeft = 0;

        public void ExposeData()
        {
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_References.Look(ref coverFaction, "coverFaction");
            Scribe_References.Look(ref trueFaction, "trueFaction");
            Scribe_Values.Look(ref expiryTick, "expiryTick", 0);
            Scribe_Values.Look(ref letterSent, "letterSent", defaultValue: false);
            Scribe_Values.Look(ref satisfactionScore, "satisfactionScore", 50f);
            Scribe_Values.Look(ref outcome, "outcome", TemporaryVisitorOutcome.EvaluateJoin);
            Scribe_Values.Look(ref saboteurBehavior, "saboteurBehavior", SaboteurBehavior.Theft);
            Scribe_Values.Look(ref nightAttackAttempts, "nightAttackAttempts", 0);
            Scribe_Values.Look(ref theftAttempts, "theftAttempts", 0);
            Scribe_Values.Look(ref arsonActive, "arsonActive", defaultValue: false);
            Scribe_Values.Look(ref arsonFiresLeft, "arsonFiresLeft", 0);
        }
    }
    private const int CheckInterval = 2500;

    private const float JoinThreshold = 50f;

    private const int MaxNightAttackAttempts = 24;

    private const int MaxTheftAttempts = 24;

    private const int ArsonMaxFires = 5;

    private const float ArsonRadius = 12f;

    private List<TemporaryVisitorRecord> records = new List<TemporaryVisitorRecord>();

    /// <summary>
    /// Pawns passed to AddDeclined; the list is pruned of dead or despawned pawns each tick and
    /// saved by reference.
    /// </summary>
    private List<Pawn> declined = new List<Pawn>();

    public IReadOnlyList<TemporaryVisitorRecord> Records => records;

    public MapComponent_TemporaryVisitors(Map map) : base(map) { }

    /// <summary>
    /// Example: registered at tick 100500 with stayTicks 60000, the expiry is 160500, so the
    /// outcome fires at the first check at or after it, tick 162500.
    /// </summary>
    public void Register(Pawn pawn, Faction coverFaction, int stayTicks,
        TemporaryVisitorOutcome outcome = TemporaryVisitorOutcome.EvaluateJoin,
        SaboteurBehavior saboteurBehavior = SaboteurBehavior.Theft)
    {
        Faction trueFaction = null;
        if (outcome == TemporaryVisitorOutcome.Saboteur)
            trueFaction = FindHostileFaction();

        records.Add(new TemporaryVisitorRecord
        {
            pawn = pawn,
            coverFaction = coverFaction,
            trueFaction = trueFaction,
            expiryTick = Find.TickManager.TicksGame + stayTicks,
            outcome = outcome,
            saboteurBehavior = saboteurBehavior,
        });
    }

    /// <summary>
    /// Removes every record for the pawn, so a duplicate registration cannot leave a stale record
    /// behind.
    /// </summary>
    public void Remove(Pawn pawn) => records.RemoveAll(r => r.pawn == pawn);

    public void AddDeclined(Pawn pawn)
    {
        if (!declined.Contains(pawn))
            declined.Add(pawn);
    }

    public bool HasDeclined(Pawn pawn) => declined.Contains(pawn);

    /// <summary>
    /// Pruning runs every tick so later code can use r.pawn without null or spawn checks; the
    /// heavier logic below runs only on ticks divisible by 2500.
    /// </summary>
    public override void MapComponentTick()
    {
        // Walks backwards so RemoveAt does not shift the indices still to be visited.
        for (int i = records.Count - 1; i >= 0; i--)
        {
            TemporaryVisitorRecord r = records[i];
            if (r.pawn == null || r.pawn.DestroyedOrNull() || r.pawn.Dead || !r.pawn.Spawned)
                records.RemoveAt(i);
        }

        declined.RemoveAll(p => p == null || p.DestroyedOrNull() || p.Dead || !p.Spawned);

        int tick = Find.TickManager.TicksGame;
        if (tick % CheckInterval != 0) return;

        // Also backwards, because several branches remove the current record or call Remove while
        // the loop continues.
        for (int i = records.Count - 1; i >= 0; i--)
        {
            TemporaryVisitorRecord r = records[i];

            // Retry if the saboteur's job was cancelled
            if (r.letterSent && !r.arsonActive
                && r.outcome == TemporaryVisitorOutcome.Saboteur
                && r.pawn.Faction == Faction.OfPlayer)
            {
                // Arson falls through to the last branch, so any behavior other than Theft or
                // NightAttack expects the arson job.
                JobDef expectedJob = r.saboteurBehavior == SaboteurBehavior.Theft ? StA_JobDefOf.StA_TheftSaboteur
                    : r.saboteurBehavior == SaboteurBehavior.NightAttack ? StA_JobDefOf.StA_NightAttack
                    : StA_JobDefOf.StA_ArsonSaboteur;

                // A different current job means the launched action was interrupted; clearing
                // letterSent lets the expiry check below relaunch it in this same pass, since
                // expiry has already passed. Cancelled night attacks add to nightAttackAttempts
                // and any other behavior adds to theftAttempts.
                if (r.pawn.CurJobDef != expectedJob)
                {
                    r.letterSent = false;
                    if (r.saboteurBehavior == SaboteurBehavior.NightAttack) r.nightAttackAttempts++;
                    else r.theftAttempts++;
                }
            }

            // Continue arson over time
            if (r.arsonActive)
            {
                if (r.arsonFiresLeft > 0)
                {
                    SetFireNearPawn(r.pawn);
                    r.arsonFiresLeft--;
                }
                else
                {
                    Faction targetFaction = r.trueFaction ?? r.coverFaction;
                    MakePawnLeave(r.pawn, targetFaction);
                    records.RemoveAt(i);
                }
                continue;
            }

            // Satisfaction only accumulates until the join decision is made, one step per check.
            if (r.outcome == TemporaryVisitorOutcome.EvaluateJoin && !r.letterSent)
                UpdateSatisfaction(r);

            if (!r.letterSent && tick >= r.expiryTick)
                TriggerOutcome(r, i, tick);
        }
    }

    /// <summary>
    /// Sums mood, bed, food, mental-state and bad-thought terms into one step. Example: mood 0.7
    /// gives +3, an available bed +2, food 0.6 +1, negative thoughts totalling -20 give -2, so the
    /// score moves from 50 to 54.
    /// </summary>
    private void UpdateSatisfaction(TemporaryVisitorRecord r)
    {
        Pawn p = r.pawn;
        float delta = 0f;

        if (p.needs?.mood != null)
        {
            float mood = p.needs.mood.CurLevelPercentage;
            if (mood > 0.65f) delta += 3f;
            else if (mood < 0.35f) delta -= 4f;
        }

        // checkSocialProperness is false, so any bed the pawn could use counts.
        delta += RestUtility.FindBedFor(p, p, checkSocialProperness: false) != null ? 2f : -1f;

        if (p.needs?.food != null && p.needs.food.CurLevelPercentage > 0.5f)
            delta += 1f;

        if (p.InMentalState) delta -= 8f;

        if (p.needs?.mood?.thoughts != null)
        {
            List<Thought> thoughts = new List<Thought>();
            p.needs.mood.thoughts.GetAllMoodThoughts(thoughts);
            float badMood = 0f;
            foreach (Thought thought in thoughts)
            {
                float offset = thought.MoodOffset();
                if (offset < 0f) badMood += offset;
            }
            // Bad thoughts contribute a tenth of their total, capped at -5 per check so one bad
            // stretch cannot wipe the score alone.
            delta += UnityEngine.Mathf.Max(-5f, badMood / 10f);
        }

        r.satisfactionScore = UnityEngine.Mathf.Clamp(r.satisfactionScore + delta, 0f, 100f);
    }

    /// <summary>
    /// Join letters set letterSent here; saboteur branches set it themselves only when an action
    /// actually starts, so failed searches retry at later checks.
    /// </summary>
    private void TriggerOutcome(TemporaryVisitorRecord r, int index, int tick)
    {
        switch (r.outcome)
        {
            case TemporaryVisitorOutcome.EvaluateJoin:
                r.letterSent = true;
                TriggerEvaluateJoin(r);
                break;
            case TemporaryVisitorOutcome.Saboteur:
                TriggerSaboteur(r, index, tick);
                break;
        }
    }

    private void TriggerEvaluateJoin(TemporaryVisitorRecord r)
    {
        // At 50 or more the pawn stays registered with letterSent true while the join letter
        // decides; lower scores leave at once in three tiers: 35 and up pay goodwill and 10 to 30
        // silver, 20 and up just leave, below 20 cost goodwill.
        if (r.satisfactionScore >= JoinThreshold)
        {
            ChoiceLetter_StA_JoinRequest letter = (ChoiceLetter_StA_JoinRequest)LetterMaker.MakeLetter(
                "StA_VisitorJoinRequest_Label".Translate(),
                "StA_VisitorJoinRequest_Text".Translate(r.pawn.LabelShort),
                StA_DefOf.StA_VisitorJoinRequest, new LookTargets(r.pawn));
            letter.joiner = r.pawn;
            letter.originalFaction = r.coverFaction;
            Find.LetterStack.ReceiveLetter(letter);
        }
        else
        {
            Pawn p = r.pawn;
            IntVec3 dropSpot = p.Position;
            if (r.satisfactionScore >= 35f)
            {
                r.coverFaction?.TryAffectGoodwillWith(Faction.OfPlayer, 8, canSendMessage: true, canSendHostilityLetter: false);
                Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
                silver.stackCount = Rand.RangeInclusive(10, 30);
                GenPlace.TryPlaceThing(silver, dropSpot, map, ThingPlaceMode.Near);
                Messages.Message("StA_VisitorLeaving_Grateful".Translate(p.LabelShort), new LookTargets(p), MessageTypeDefOf.PositiveEvent);
            }
            else if (r.satisfactionScore >= 20f)
            {
                Messages.Message("StA_VisitorLeaving_Neutral".Translate(p.LabelShort), new LookTargets(p), MessageTypeDefOf.NeutralEvent);
            }
            else
            {
                r.coverFaction?.TryAffectGoodwillWith(Faction.OfPlayer, -5, canSendMessage: true, canSendHostilityLetter: false);
                Messages.Message("StA_VisitorLeaving_Unhappy".Translate(p.LabelShort), new LookTargets(p), MessageTypeDefOf.NegativeEvent);
            }

            MakePawnLeave(p, r.coverFaction);
            Remove(p);
        }
    }

    private void TriggerSaboteur(TemporaryVisitorRecord r, int index, int tick)
    {
        switch (r.saboteurBehavior)
        {
            case SaboteurBehavior.Theft:
                TriggerTheft(r);
                break;
            case SaboteurBehavior.Arson:
                TriggerArson(r);
                break;
            case SaboteurBehavior.NightAttack:
                // No sleeping colonist keeps letterSent false so later checks search again until
                // the attempt cap.
                Pawn target = FindSleepingColonist(r.pawn);
                if (target != null)
                {
                    TriggerNightAttack(r, target);
                }
                else
                {
                    r.nightAttackAttempts++;
                    if (r.nightAttackAttempts >= MaxNightAttackAttempts)
                    {
                        r.letterSent = true;
                        MakePawnLeave(r.pawn, r.coverFaction);
                        // index is still valid here because nothing has been removed since the
                        // outer loop read this record.
                        records.RemoveAt(index);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Needs an exit spot before choosing a target; job targetA is what to take and targetB where
    /// to carry it off the map. Each failure costs one theft attempt.
    /// </summary>
    public void TriggerTheft(TemporaryVisitorRecord r)
    {
        Pawn thief = r.pawn;
        if (!RCellFinder.TryFindBestExitSpot(thief, out IntVec3 exitSpot))
        { RetryOrGiveUpTheft(r); return; }

        // prefer a baby to kidnap, otherwise steal an item
        Thing target = FindBabyToKidnap(thief);
        if (target == null)
            StealAIUtility.TryFindBestItemToSteal(thief.Position, map, 25f, out target, thief);

        if (target == null)
        { RetryOrGiveUpTheft(r); return; }

        r.letterSent = true;

        Job job = JobMaker.MakeJob(StA_JobDefOf.StA_TheftSaboteur);
        job.targetA = target;
        job.targetB = exitSpot;
        // For a baby the stack count is 1; for items the whole stack is taken.
        job.count = target.stackCount;
        // playerForced together with InterruptForced replaces whatever the pawn was doing.
        job.playerForced = true;
        thief.jobs.StartJob(job, JobCondition.InterruptForced);
    }

    private void RetryOrGiveUpTheft(TemporaryVisitorRecord r)
    {
        r.theftAttempts++;
        // Below the cap letterSent stays false, so the next check or job search tries again.
        if (r.theftAttempts < MaxTheftAttempts) return;

        r.letterSent = true;
        MakePawnLeave(r.pawn, r.coverFaction);
        Messages.Message("StA_Saboteur_NoTarget".Translate(r.pawn.LabelShort),
            new LookTargets(r.pawn), MessageTypeDefOf.NeutralEvent);
        Remove(r.pawn);
    }

    /// <summary>
    /// Picks at random among reachable player-faction humanlike pawns under one biological year
    /// old, or null.
    /// </summary>
    private Pawn FindBabyToKidnap(Pawn thief)
        => map.mapPawns.AllPawnsSpawned
            .Where(p => !p.Dead && p.Spawned && p.RaceProps.Humanlike
                && p.Faction == Faction.OfPlayer
                && p.ageTracker.AgeBiologicalYearsFloat < 1f
                && thief.CanReach(p, PathEndMode.ClosestTouch, Danger.Deadly))
            .RandomElementWithFallback(null);

    public void TriggerArson(TemporaryVisitorRecord r)
    {
        // Set before searching so that a failed search ends the stay instead of retrying.
        r.letterSent = true;
        Pawn arsonist = r.pawn;
        IntVec3 target = FindBestArsonTarget();
        if (!target.IsValid)
        {
            Faction targetFaction = r.trueFaction ?? r.coverFaction;
            arsonist.SetFaction(targetFaction);
            MakePawnLeave(arsonist, targetFaction);
            Messages.Message("StA_Saboteur_NoTarget".Translate(arsonist.LabelShort),
                new LookTargets(arsonist), MessageTypeDefOf.NeutralEvent);
            Remove(arsonist);
            return;
        }

        Job job = JobMaker.MakeJob(StA_JobDefOf.StA_ArsonSaboteur);
        job.targetA = target;
        job.playerForced = true;
        arsonist.jobs.StartJob(job, JobCondition.InterruptForced);
    }

    /// <summary>
    /// Does nothing for an untracked pawn; otherwise arsonActive hands the remaining fires to
    /// MapComponentTick and stops both retry paths from treating the lost job as a cancellation.
    /// </summary>
    public void RevealArsonist(Pawn arsonist)
    {
        TemporaryVisitorRecord r = records.FirstOrDefault(x => x.pawn == arsonist);
        if (r == null) return;

        r.arsonActive = true;
        r.arsonFiresLeft = ArsonMaxFires;

        Faction targetFaction = r.trueFaction ?? r.coverFaction;
        arsonist.SetFaction(targetFaction);

        // Ignite immediately
        SetFireNearPawn(arsonist);
        r.arsonFiresLeft--;

        Find.LetterStack.ReceiveLetter(
            "StA_Saboteur_Arson_Label".Translate(),
            "StA_Saboteur_Arson".Translate(arsonist.LabelShort),
            LetterDefOf.ThreatBig, arsonist);
    }

    /// <summary>
    /// Lights a full-size fire on a random roofed colony building within 12 cells and half-size
    /// fires on its eight neighbours; with no such building nothing burns, yet callers still count
    /// the fire as used.
    /// </summary>
    private void SetFireNearPawn(Pawn pawn)
    {
        IntVec3 target = FindArsonTargetNear(pawn.Position, ArsonRadius);
        if (!target.IsValid) return;
        FireUtility.TryStartFireIn(target, map, 1f, pawn);
        foreach (IntVec3 adj in GenAdj.AdjacentCells)
        {
            IntVec3 c = target + adj;
            if (c.InBounds(map))
                FireUtility.TryStartFireIn(c, map, 0.5f, pawn);
        }
    }

    public void TriggerNightAttack(TemporaryVisitorRecord r, Pawn target)
    {
        r.letterSent = true;
        Pawn attacker = r.pawn;

        Job job = JobMaker.MakeJob(StA_JobDefOf.StA_NightAttack);
        job.targetB = target;
        job.playerForced = true;

        // A ranged weapon counts as unarmed for this purpose, so the pawn looks for a melee weapon
        // within 25 cells that it can reach and reserve.
        bool attackerUnarmed = attacker.equipment?.Primary == null
            || attacker.equipment.Primary.def.IsRangedWeapon;

        if (attackerUnarmed)
        {
            Thing weapon = GenClosest.ClosestThingReachable(
                attacker.Position, map,
                ThingRequest.ForGroup(ThingRequestGroup.Weapon),
                PathEndMode.OnCell,
                TraverseParms.For(attacker),
                maxDistance: 25f,
                validator: t => t.def.IsMeleeWeapon
                    && !t.IsBurning()
                    && attacker.CanReserve(t));
            if (weapon != null) job.targetA = weapon;
        }

        attacker.jobs.StartJob(job, JobCondition.InterruptForced);
    }

    /// <summary>
    /// Converts the pawn to its hidden faction and drops its record, so neither retry path touches
    /// it afterwards; the melee job starts only if the victim is still alive and spawned.
    /// </summary>
    public void RevealNightAttacker(Pawn attacker, Pawn target)
    {
        TemporaryVisitorRecord r = records.FirstOrDefault(x => x.pawn == attacker);
        Faction trueFaction = r?.trueFaction ?? r?.coverFaction;

        attacker.SetFaction(trueFaction);
        Remove(attacker);

        if (target != null && !target.Dead && target.Spawned)
        {
            attacker.jobs.StartJob(
                JobMaker.MakeJob(JobDefOf.AttackMelee, target),
                JobCondition.InterruptForced);
        }

        Find.LetterStack.ReceiveLetter(
            "StA_Saboteur_NightAttack_Label".Translate(),
            "StA_Saboteur_NightAttack".Translate(attacker.LabelShort, target?.LabelShort ?? "a colonist"),
            LetterDefOf.ThreatBig, attacker);
    }

    /// <summary>
    /// Called by the job-search prefix, which clears letterSent first; each branch sets it again
    /// only when it starts an action or gives up, which tells the caller whether a job was issued.
    /// No attempt counter changes on this path when night targets are missing.
    /// </summary>
    public void RetriggerSaboteur(TemporaryVisitorRecord r)
    {
        switch (r.saboteurBehavior)
        {
            case SaboteurBehavior.NightAttack:
                Pawn target = FindSleepingColonist(r.pawn);
                if (target == null) return;
                r.letterSent = true;
                TriggerNightAttack(r, target);
                break;
            case SaboteurBehavior.Theft:
                TriggerTheft(r);
                break;
            case SaboteurBehavior.Arson:
                TriggerArson(r);
                break;
        }
    }

    /// <summary>
    /// Returns the first free colonist in list order who is in bed and asleep, not a random one.
    /// The attacker is skipped: it joins the player faction, so it is listed among the colonists.
    /// </summary>
    private Pawn FindSleepingColonist(Pawn attacker)
    {
        foreach (Pawn p in map.mapPawns.FreeColonistsSpawned)
            if (p != attacker && p.InBed() && !p.Awake())
                return p;
        return null;
    }

    /// <summary>
    /// Any roofed colony building on the map qualifies, chosen at random; Invalid means none.
    /// </summary>
    private IntVec3 FindBestArsonTarget()
    {
        foreach (Building b in map.listerBuildings.allBuildingsColonist.InRandomOrder())
        {
            if (b.Position.Roofed(map))
                return b.Position;
        }
        return IntVec3.Invalid;
    }

    private IntVec3 FindArsonTargetNear(IntVec3 center, float radius)
    {
        foreach (Building b in map.listerBuildings.allBuildingsColonist.InRandomOrder())
        {
            if (b.Position.InHorDistOf(center, radius) && b.Position.Roofed(map))
                return b.Position;
        }
        return IntVec3.Invalid;
    }

    /// <summary>
    /// Returns null when no faction qualifies, which makes callers fall back to the cover faction.
    /// </summary>
    public static Faction FindHostileFaction()
        => Find.FactionManager.AllFactions
            .Where(f => !f.IsPlayer && !f.defeated
                && f.HostileTo(Faction.OfPlayer)
                && f.def.humanlikeFaction)
            .RandomElementWithFallback();

    /// <summary>
    /// Downed or despawned pawns are left alone; a null faction falls back to the first
    /// OutlanderCivil faction. The new lord walks the pawn off the map.
    /// </summary>
    public static void MakePawnLeave(Pawn pawn, Faction faction)
    {
        if (pawn == null || !pawn.Spawned || pawn.Downed) return;
        Faction f = faction ?? Find.FactionManager.FirstFactionOfDef(FactionDefOf.OutlanderCivil);
        if (pawn.Faction != f)
            pawn.SetFaction(f);

        LordMaker.MakeNewLord(f, new LordJob_ExitMapBest(LocomotionUrgency.Walk, true, false), pawn.Map, new List<Pawn> { pawn });
    }

    public override void ExposeData()
    {
        // Records are saved deeply and declined pawns by reference; both lists are rebuilt empty
        // if loading leaves them null.
        Scribe_Collections.Look(ref records, "records", LookMode.Deep);
        Scribe_Collections.Look(ref declined, "declined", LookMode.Reference);
        if (records == null) records = new List<TemporaryVisitorRecord>();
        if (declined == null) declined = new List<Pawn>();
    }
}

/// <summary>
/// Runs before the pawn's normal job search, which happens whenever its current job ends.
/// </summary>
[HarmonyPatch(typeof(Pawn_JobTracker), "TryFindAndStartJob")]
public static class Patch_StA_SaboteurRetry
{
    public static bool Prefix(Pawn_JobTracker __instance)
    {
        // The tracker's pawn field is not public, so it is read through Harmony's Traverse.
        Pawn pawn = Traverse.Create(__instance).Field<Pawn>("pawn").Value;
        if (pawn?.Map == null || !pawn.Spawned || pawn.Dead) return true;
        if (pawn.Faction != Faction.OfPlayer) return true;

        MapComponent_TemporaryVisitors comp =
            pawn.Map.GetComponent<MapComponent_TemporaryVisitors>();
        if (comp == null) return true;

        MapComponent_TemporaryVisitors.TemporaryVisitorRecord record = null;
        foreach (var r in comp.Records)
            if (r.pawn == pawn) { record = r; break; }

        // Only a player-faction saboteur whose action was already launched and is not in the arson
        // phase is intercepted; every other pawn searches for jobs normally.
        if (record == null || !record.letterSent || record.arsonActive) return true;
        if (record.outcome != TemporaryVisitorOutcome.Saboteur) return true;

        record.letterSent = false;
        comp.RetriggerSaboteur(record);
        // Returning false skips the normal job search when the retrigger issued a job or gave up;
        // if no target was found, letterSent stays false and the pawn picks a job normally.
        return !record.letterSent;
    }
}
