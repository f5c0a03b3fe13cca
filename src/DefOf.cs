/*
 * Static fields for the mod's letter and job defs, which RimWorld fills from the def database by
 * matching each field name to a def name.
 */
using RimWorld;
using Verse;

namespace StayAwhile;

[DefOf]
public static class StA_DefOf
{
    public static LetterDef StA_VisitorJoinRequest;

    static StA_DefOf()
    {
        // Lets RimWorld warn if a field here is read before the defs have been bound.
        DefOfHelper.EnsureInitializedInCtor(typeof(StA_DefOf));
    }
}

[DefOf]
public static class StA_JobDefOf
{
    public static JobDef StA_InviteVisitorToStay;
    public static JobDef StA_TheftSaboteur;
    public static JobDef StA_ArsonSaboteur;
    public static JobDef StA_NightAttack;
    public static JobDef StA_AskToLeave;

    static StA_JobDefOf()
    {
        DefOfHelper.EnsureInitializedInCtor(typeof(StA_JobDefOf));
    }
}
