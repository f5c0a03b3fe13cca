/*
 * Job where a colonist walks up to a visitor, chats with it and then rolls whether the invitation
 * is accepted, using FloatMenuOptionProvider_InviteVisitor.AcceptChance. A separate 15% roll
 * decides whether the visitor has a hidden side. After a refusal, that roll turns the visitor
 * hostile and sets it on the inviter; otherwise the visitor is only recorded as having declined.
 * After an acceptance, the visitor leaves its lord, joins the player's faction and is registered
 * for 3 to 15 days, as a saboteur with a random behavior if the hidden roll succeeded, or else as
 * a guest who may ask to join.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace StayAwhile.ExtendedVisit;

public class JobDriver_InviteVisitorToStay : JobDriver
{
    /// <summary>
    /// A new roll on every read; 7 days gives 60000 * 7 = 420000 ticks.
    /// </summary>
    private static int RandomStayDuration => 60000 * Rand.RangeInclusive(3, 15);

    private Pawn Visitor => (Pawn)job.GetTarget(TargetIndex.A).Thing;

    /// <summary>
    /// Reserves nothing, so this step always succeeds.
    /// </summary>
    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        return true;
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDespawnedOrNull(TargetIndex.A);
        // The job fails once the visitor is dead, has no faction, belongs to the player or is
        // hostile to the player.
        this.FailOn(() => Visitor.Dead || Visitor.Faction == null || Visitor.Faction.IsPlayer || Visitor.HostileTo(Faction.OfPlayer));

        yield return Toils_Interpersonal.GotoInteractablePosition(TargetIndex.A);
        yield return Toils_Interpersonal.WaitToBeAbleToInteract(pawn);
        yield return Toils_Interpersonal.Interact(TargetIndex.A, InteractionDefOf.Chitchat);

        Toil finish = ToilMaker.MakeToil("InviteVisitor");
        finish.defaultCompleteMode = ToilCompleteMode.Instant;

        finish.initAction = delegate
        {
            Pawn visitor = Visitor;
            Map map = Map;
            // Rolled before the accept roll and used by both branches below.
            bool hasHiddenSide = Rand.Chance(0.15f);

            if (!Rand.Chance(FloatMenuOptionProvider_InviteVisitor.AcceptChance(pawn, visitor)))
            {
                if (hasHiddenSide)
                {
                    // If no hostile faction is found, the visitor keeps its current faction but
                    // still attacks.
                    Faction hostileFaction = MapComponent_TemporaryVisitors.FindHostileFaction();
                    Lord lord = visitor.GetLord();
                    lord?.RemovePawn(visitor);
                    if (lord != null && lord.ownedPawns.NullOrEmpty()) map.lordManager.RemoveLord(lord);
                    
                    visitor.SetFaction(hostileFaction ?? visitor.Faction);
                    // The forced interrupt ends the visitor's current job, and that job is not
                    // resumed afterward.
                    visitor.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, pawn), JobCondition.InterruptForced, null, resumeCurJobAfterwards: false);
                    
                    Find.LetterStack.ReceiveLetter("StA_SpyReveal_Decline_Label".Translate(), "StA_SpyReveal_Decline".Translate(visitor.LabelShort), LetterDefOf.ThreatBig, visitor);
                }
                else
                {
                    // The component keeps a record of this visitor as having declined.
                    map.GetComponent<MapComponent_TemporaryVisitors>().AddDeclined(visitor);
                    Messages.Message("StA_InviteDeclined_Msg".Translate(visitor.LabelShort), visitor, MessageTypeDefOf.NeutralEvent);
                }
                return;
            }

            Lord visitLord = visitor.GetLord();
            // Read before SetFaction so that Register keeps the visitor's own faction.
            Faction originalFaction = visitor.Faction;
            visitLord?.RemovePawn(visitor);
            if (visitLord != null && visitLord.ownedPawns.NullOrEmpty()) map.lordManager.RemoveLord(visitLord);

            visitor.SetFaction(Faction.OfPlayer);

            TemporaryVisitorOutcome outcome = hasHiddenSide ? TemporaryVisitorOutcome.Saboteur : TemporaryVisitorOutcome.EvaluateJoin;
            // The int overload of Rand.Range excludes its upper bound, so 0, 1 or 2 is cast to
            // SaboteurBehavior.
            SaboteurBehavior behavior = hasHiddenSide ? (SaboteurBehavior)Rand.Range(0, 3) : SaboteurBehavior.Theft;

            map.GetComponent<MapComponent_TemporaryVisitors>()
               .Register(visitor, originalFaction, RandomStayDuration, outcome, behavior);

            Messages.Message("StA_InviteAccepted_Msg".Translate(visitor.LabelShort), visitor, MessageTypeDefOf.PositiveEvent);
        };

        yield return finish;
    }
}
