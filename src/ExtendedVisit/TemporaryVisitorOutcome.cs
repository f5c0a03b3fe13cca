/*
 * How a temporary visitor's stay ends, and which action a hidden saboteur takes. The invite job
 * casts Rand.Range(0, 3) to SaboteurBehavior, so the order of its members is part of the rule.
 */
namespace StayAwhile.ExtendedVisit;

public enum TemporaryVisitorOutcome
{
    /// <summary>The guest's satisfaction decides, at expiry, whether it asks to join.</summary>
    EvaluateJoin,
    /// <summary>The guest is a hidden saboteur that acts at expiry.</summary>
    Saboteur,
}

public enum SaboteurBehavior
{
    Theft,
    Arson,
    NightAttack,
}
