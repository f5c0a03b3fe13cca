/*
 * Right-click options that a selected colonist gets on another pawn: invite a visitor to stay,
 * and ask a visitor or a staying guest to leave. The game finds this provider by reflection.
 * AcceptChance is the odds that the invite job rolls against.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StayAwhile.ExtendedVisit;

public class FloatMenuOptionProvider_InviteVisitor : FloatMenuOptionProvider
{
    /// <summary>
    /// A quarter to start, 3% per Social level and half a percent per point of the visitor's
    /// faction goodwill, so a hostile-leaning faction can bring it to nothing.
    /// </summary>
    public static float AcceptChance(Pawn inviter, Pawn visitor)
    {
        int social = inviter.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0;
        int goodwill = visitor.Faction?.PlayerGoodwill ?? 0;
        return Mathf.Clamp01(0.25f + 0.03f * social + goodwill / 200f);
    }

    public override IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context)
    {
        Pawn colonist = context.FirstSelectedPawn;
        if (colonist == null || clickedPawn == colonist || !clickedPawn.Spawned || clickedPawn.Dead)
            yield break;

        MapComponent_TemporaryVisitors comp = clickedPawn.Map.GetComponent<MapComponent_TemporaryVisitors>();
        bool tracked = comp != null && comp.Records.Any(r => r.pawn == clickedPawn);
        // A visitor is an untracked humanlike of another faction that is not hostile to the player.
        bool visitor = !tracked && clickedPawn.RaceProps.Humanlike && clickedPawn.Faction != null
            && !clickedPawn.Faction.IsPlayer && !clickedPawn.HostileTo(Faction.OfPlayer);

        // A visitor who has declined once is not asked again.
        if (visitor && comp?.HasDeclined(clickedPawn) != true)
        {
            string chance = AcceptChance(colonist, clickedPawn).ToStringPercent();
            yield return Option("StA_InviteVisitor".Translate(clickedPawn.LabelShort, chance), StA_JobDefOf.StA_InviteVisitorToStay, colonist, clickedPawn);
        }
        if (tracked || visitor)
            yield return Option("StA_AskVisitorToLeave".Translate(clickedPawn.LabelShort), StA_JobDefOf.StA_AskToLeave, colonist, clickedPawn);
    }

    /// <summary>
    /// Taking the option replaces the colonist's current job, as an order from the player does.
    /// </summary>
    private static FloatMenuOption Option(string label, JobDef def, Pawn colonist, Pawn target)
        => new FloatMenuOption(label, delegate
        {
            Job job = JobMaker.MakeJob(def, target);
            job.playerForced = true;
            colonist.jobs.StartJob(job, JobCondition.InterruptForced);
        });
}
