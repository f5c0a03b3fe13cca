/*
 * Job that walks the pawn onto the cell in target A and then has the map's temporary-visitor
 * component reveal it as an arsonist.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace StayAwhile.ExtendedVisit;

public class JobDriver_StA_ArsonSaboteur : JobDriver
{
    public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // Travel to the target cell
        yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);

        Toil reveal = ToilMaker.MakeToil("StA_ArsonReveal");
        reveal.defaultCompleteMode = ToilCompleteMode.Instant;
        reveal.initAction = delegate
        {
            // If the pawn has no map or the component is absent, the null-conditionals skip the
            // reveal.
            pawn.Map?.GetComponent<MapComponent_TemporaryVisitors>()?.RevealArsonist(pawn);
        };
        yield return reveal;
    }
}
