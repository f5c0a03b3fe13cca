/*
 * Letter that asks the player whether a staying guest may join. Accepting stops the
 * temporary-visitor component from tracking the joiner and changes no faction, since the invite
 * job already moved the guest to the player's faction. Rejecting returns the pawn to its original
 * faction, stops tracking it and, if it can still walk, gives it a lord that leads it off the map.
 * Each choice also closes the letter, and only closes it when the joiner is gone.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace StayAwhile.ExtendedVisit;

public class ChoiceLetter_StA_JoinRequest : ChoiceLetter
{
    public Pawn joiner;
    public Faction originalFaction;

    /// <summary>
    /// Right-click dismissal is off, so the letter stays until the player picks an option.
    /// </summary>
    public override bool CanDismissWithRightClick => false;

    public override IEnumerable<DiaOption> Choices
    {
        get
        {
            // An archived letter offers only Close, so neither choice can run a second time.
            if (ArchivedOnly)
                yield return Option_Close;
            else
            {
                yield return new DiaOption("AcceptButton".Translate())
                {
                    resolveTree = true,
                    action = delegate
                    {
                        // If the pawn was destroyed before the player chose, the letter is removed
                        // and nothing else happens.
                        if (joiner == null || joiner.DestroyedOrNull())
                        {
                            Find.LetterStack.RemoveLetter(this);
                            return;
                        }

                        Map map = joiner.Map;
                        // When the pawn is not on a map, Map is null and the removal is skipped.
                        map?.GetComponent<MapComponent_TemporaryVisitors>()?.Remove(joiner);
                        Messages.Message("StA_VisitorJoined_Msg".Translate(joiner.LabelShort), joiner, MessageTypeDefOf.PositiveEvent);
                        Find.LetterStack.RemoveLetter(this);
                    }
                };
                yield return new DiaOption("RejectLetter".Translate())
                {
                    resolveTree = true,
                    action = delegate
                    {
                        if (joiner == null || joiner.DestroyedOrNull())
                        {
                            Find.LetterStack.RemoveLetter(this);
                            return;
                        }

                        Map map = joiner.Map;
                        // With no saved faction, the first OutlanderCivil faction is used instead.
                        Faction faction = originalFaction ?? Find.FactionManager.FirstFactionOfDef(FactionDefOf.OutlanderCivil);
                        joiner.SetFaction(faction);
                        map?.GetComponent<MapComponent_TemporaryVisitors>()?.Remove(joiner);
                        // A despawned or downed pawn gets no exit lord and stays where it is.
                        if (joiner.Spawned && !joiner.Downed)
                        {
                            LordMaker.MakeNewLord(faction, new LordJob_ExitMapBest(LocomotionUrgency.Walk, true, false), map, new List<Pawn>() { joiner });
                        }
                        Messages.Message("StA_VisitorRejected_Msg".Translate(joiner.LabelShort), joiner, MessageTypeDefOf.NeutralEvent);
                        Find.LetterStack.RemoveLetter(this);
                    }
                };

                // The jump-and-postpone option appears only when the letter has a valid look
                // target.
                if (lookTargets.IsValid())
                    yield return Option_JumpToLocationAndPostpone;
                yield return Option_Postpone;
            }
        }
    }

    public override void ExposeData()
    {
        base.ExposeData();
        // Both fields are saved as references, so they resolve to the same pawn and faction after
        // loading.
        Scribe_References.Look(ref joiner, "joiner");
        Scribe_References.Look(ref originalFaction, "originalFaction");
    }
}
