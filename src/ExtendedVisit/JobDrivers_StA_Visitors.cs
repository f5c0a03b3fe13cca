/*
 * Three job drivers for temporary visitors, each built as a chain of toils that ends by consulting
 * MapComponent_TemporaryVisitors. Asking a visitor to leave walks a colonist over, holds the
 * visitor still for a 180-tick talk, then reads the visitor's record: saboteurs switch faction and
 * attack the asker, while everyone else costs 15 goodwill and is sent off. A night attacker may
 * pick up a reserved weapon before approaching its target, and the component then reveals it. A
 * thief carries its target toward an exit cell and is revealed on the first unroofed tick or on
 * arrival, with a saved flag keeping that reveal to once.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace StayAwhile.ExtendedVisit;

/// <summary>
/// "Ask the visitor to leave." Walks to the visitor. Truthful visitors
/// leave (goodwill hit); a revealed saboteur turns hostile.
/// </summary>
public class JobDriver_StA_AskToLeave : JobDriver
{
    /// <summary>
    /// Target A holds the visitor; this is null whenever that target is not a pawn.
    /// </summary>
    private Pawn Visitor => job.GetTarget(TargetIndex.A).Thing as Pawn;

    public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // The check runs throughout the job, so a visitor who dies or despawns ends it before the
        // resolve toil.
        this.FailOn(() => Visitor == null || Visitor.Dead || !Visitor.Spawned);
        yield return Toils_Interpersonal.GotoInteractablePosition(TargetIndex.A);

        // Stop the visitor so they don't wander off mid-conversation.
        Toil stopVisitor = ToilMaker.MakeToil("StA_StopVisitor");
        stopVisitor.defaultCompleteMode = ToilCompleteMode.Instant;
        stopVisitor.initAction = delegate
        {
            Pawn visitor = Visitor;
            if (visitor == null || visitor.Dead || !visitor.Spawned) return;
            // The wait matches the 180-tick conversation, and InterruptForced replaces whatever
            // the visitor was doing.
            visitor.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait, 180), JobCondition.InterruptForced);
        };
        yield return stopVisitor;

        Toil converse = ToilMaker.MakeToil("StA_Converse");
        converse.defaultCompleteMode = ToilCompleteMode.Delay;
        converse.defaultDuration = 180;
        // Off keeps random social interactions from firing during the scripted talk.
        converse.socialMode = RandomSocialMode.Off;
        converse.tickAction = delegate
        {
            // Falling back to the pawn's own position avoids a null dereference if the visitor
            // vanishes mid-talk.
            pawn.rotationTracker?.FaceCell((Visitor ?? pawn).Position);
            Visitor?.rotationTracker?.FaceCell(pawn.Position);
        };
        yield return converse;

        Toil resolve = ToilMaker.MakeToil("StA_AskToLeaveResolve");
        resolve.defaultCompleteMode = ToilCompleteMode.Instant;
        resolve.initAction = delegate
        {
            Pawn visitor = Visitor;
            if (visitor == null) return;
            MapComponent_TemporaryVisitors comp = pawn.Map?.GetComponent<MapComponent_TemporaryVisitors>();
            // The record is null when the component is missing or the visitor is untracked; such
            // visitors take the truthful branch below.
            MapComponent_TemporaryVisitors.TemporaryVisitorRecord record = comp?.Records.FirstOrDefault(x => x.pawn == visitor);

            // Only the Saboteur outcome turns hostile; any other outcome or a missing record is
            // treated as honest.
            if (record?.outcome == TemporaryVisitorOutcome.Saboteur)
            {
                // Revealed saboteur — hostile. They attack the one who asked.
                Faction hostile = record.trueFaction ?? MapComponent_TemporaryVisitors.FindHostileFaction();
                // comp is non-null here because the record was found through it.
                comp.Remove(visitor);
                visitor.SetFaction(hostile);
                visitor.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, pawn),
                    JobCondition.InterruptForced);
                Find.LetterStack.ReceiveLetter("StA_AskToLeave_Hostile_Label".Translate(),
                    "StA_AskToLeave_Hostile".Translate(visitor.LabelShort),
                    LetterDefOf.ThreatBig, visitor);
            }
            else
            {
                // Truthful visitor: being turned out costs faction goodwill.
                Faction faction = (record?.coverFaction) ?? visitor.Faction;
                // The cover faction takes the goodwill hit when a record exists, otherwise the
                // visitor's current faction; with no faction, no goodwill changes.
                faction?.TryAffectGoodwillWith(Faction.OfPlayer, -15);
                comp?.Remove(visitor);
                MapComponent_TemporaryVisitors.MakePawnLeave(visitor, faction);
                Messages.Message("StA_AskToLeave_Accepted".Translate(visitor.LabelShort), visitor, MessageTypeDefOf.NeutralEvent);
            }
        };
        yield return resolve;
    }
}

/// <summary>
/// Night raid subjob: the attacker optionally arms itself, then closes in
/// on the target. Reveal happens once the attacker reaches the target.
/// </summary>
public class JobDriver_StA_NightAttack : JobDriver
{
    /// <summary>
    /// Target B is the victim and target A the optional weapon; an invalid A means the attacker
    /// goes unarmed.
    /// </summary>
    private Pawn AttackTarget => job.GetTarget(TargetIndex.B).Thing as Pawn;
    private bool NeedsWeapon => job.GetTarget(TargetIndex.A).IsValid;

    /// <summary>
    /// Without a weapon nothing is reserved, and the victim is never reserved.
    /// </summary>
    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        // Claim the weapon for the trip so no one else takes it.
        return !NeedsWeapon || pawn.Reserve(job.GetTarget(TargetIndex.A), job, 1, -1, null, errorOnFailed);
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // This also applies while fetching the weapon, so losing the victim aborts the whole trip.
        this.FailOn(() => AttackTarget == null || AttackTarget.Dead || !AttackTarget.Spawned);

        if (NeedsWeapon)
        {
            Toil gotoWeapon = Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch);
            // DestroyedOrNull() != false also holds when Thing is null, because the
            // null-conditional then yields null.
            gotoWeapon.AddFailCondition(() => job.GetTarget(TargetIndex.A).Thing?.DestroyedOrNull() != false
                || !job.GetTarget(TargetIndex.A).Thing.Spawned);
            yield return gotoWeapon;

            Toil equip = ToilMaker.MakeToil("StA_EquipWeapon");
            equip.defaultCompleteMode = ToilCompleteMode.Instant;
            equip.initAction = delegate
            {
                Thing weapon = job.GetTarget(TargetIndex.A).Thing;
                // The state is re-checked because the weapon could change between arriving and
                // equipping; it leaves the map before going into equipment.
                if (weapon is ThingWithComps weaponWithComps && !weapon.DestroyedOrNull() && weapon.Spawned)
                {
                    weapon.DeSpawn();
                    pawn.equipment.AddEquipment(weaponWithComps);
                }
            };
            yield return equip;
        }

        yield return Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.ClosestTouch);

        Toil reveal = ToilMaker.MakeToil("StA_NightAttackReveal");
        reveal.defaultCompleteMode = ToilCompleteMode.Instant;
        reveal.initAction = delegate
        {
            // The target is passed as it stands; the component decides what revealing means.
            Pawn target = AttackTarget;
            pawn.Map?.GetComponent<MapComponent_TemporaryVisitors>()
                ?.RevealNightAttacker(pawn, target);
        };
        yield return reveal;
    }
}

/// <summary>
/// A saboteur takes a valuable (or a pawn) and heads for the exit. They
/// are unmasked when they step outside while carrying it, or on arrival.
/// </summary>
public class JobDriver_StA_TheftSaboteur : JobDriver
{
    /// <summary>
    /// Saved with the job so a reload does not repeat the reveal.
    /// </summary>
    private bool revealed;

    private Thing StealTarget => job.GetTarget(TargetIndex.A).Thing;

    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        // A pawn target is not reserved.
        if (StealTarget is Pawn) return true;
        // Item targets are reserved exclusively for this job.
        return pawn.Reserve(job.GetTarget(TargetIndex.A), job, 1, -1, null, errorOnFailed);
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // Once something is being carried, the target going unspawned no longer fails the job,
        // since picking it up despawns it.
        this.FailOn(() => pawn.carryTracker.CarriedThing == null
            && (StealTarget == null || StealTarget.DestroyedOrNull() || !StealTarget.Spawned));

        yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.OnCell);
        yield return Toils_Haul.StartCarryThing(TargetIndex.A);

        // Target B is the exit cell.
        Toil exitToil = Toils_Goto.GotoCell(TargetIndex.B, PathEndMode.OnCell);
        // Reveal the moment they step off covered ground (outside).
        var originalTick = exitToil.tickAction;
        exitToil.tickAction = delegate
        {
            // The goto toil's own tick behaviour runs first and is kept intact.
            originalTick?.Invoke();
            // The roof is checked every tick, so the first unroofed cell on the way out triggers
            // the reveal.
            if (!revealed && pawn.Map != null && !pawn.Position.Roofed(pawn.Map))
                Reveal();
        };
        yield return exitToil;

        // Arrived at the exit without having been revealed → reveal there.
        Toil revealFinal = ToilMaker.MakeToil("StA_RevealFinal");
        revealFinal.defaultCompleteMode = ToilCompleteMode.Instant;
        revealFinal.initAction = delegate { if (!revealed) Reveal(); };
        yield return revealFinal;
    }

    private void Reveal()
    {
        // The flag is set even if the lookups below fail, so a failed reveal is never retried.
        if (revealed) return;
        revealed = true;
        Map map = pawn.Map;
        MapComponent_TemporaryVisitors comp = map?.GetComponent<MapComponent_TemporaryVisitors>();
        if (comp == null) return;

        var record = comp.Records.FirstOrDefault(x => x.pawn == pawn);
        if (record == null) return;

        // Without a recorded true faction, the thief simply keeps its cover faction.
        Faction hostile = record.trueFaction ?? record.coverFaction;
        // If nothing is carried, the original target is used for the name and kind.
        Thing carried = pawn.carryTracker.CarriedThing ?? StealTarget;
        bool pawnNapping = carried is Pawn;

        string carriedName = carried?.LabelShort ?? "something";
        if (!pawnNapping && carried != null && pawn.carryTracker.CarriedThing != null)
        {
            // Theft: part of the stolen stack (50–90%) goes into the
            // visitor's inventory; the rest is dropped where they stand.
            int split = Mathf.Max(1, Mathf.RoundToInt(carried.stackCount * Rand.Range(0.5f, 0.9f)));
            pawn.carryTracker.innerContainer.TryTransferToContainer(carried, pawn.inventory.innerContainer, split);
            if (pawn.carryTracker.CarriedThing != null)
            {
                // The remainder is dropped nearby and unforbidden so colonists can use it again.
                pawn.carryTracker.TryDropCarriedThing(pawn.Position, ThingPlaceMode.Near, out Thing dropped);
                if (dropped != null)
                    dropped.SetForbidden(false, false);
            }
        }

        // The cover identity drops and the true faction emerges.
        pawn.SetFaction(hostile);

        // The victim is picked up again only if the thief's hands are empty and the victim is
        // still on the map.
        if (pawnNapping && carried != null && pawn.carryTracker.CarriedThing == null
            && !carried.DestroyedOrNull() && carried.Spawned)
        {
            pawn.carryTracker.TryStartCarry(carried);
        }

        // Once revealed, the pawn is no longer tracked as a visitor.
        comp.Remove(pawn);
        // Kidnapping sends a big-threat letter and theft a small-threat one; the name falls back
        // to "something".
        Find.LetterStack.ReceiveLetter(
            (pawnNapping ? "StA_Saboteur_Kidnap_Label" : "StA_Saboteur_Theft_Label").Translate(),
            (pawnNapping ? "StA_Saboteur_Kidnap" : "StA_Saboteur_Theft")
                .Translate(pawn.LabelShort, carriedName),
            pawnNapping ? LetterDefOf.ThreatBig : LetterDefOf.ThreatSmall, pawn);
    }

    public override void ExposeData()
    {
        base.ExposeData();
        // The default is false, so saves without this key load as not yet revealed.
        Scribe_Values.Look(ref revealed, "stayawhile_revealed", false);
    }
}
