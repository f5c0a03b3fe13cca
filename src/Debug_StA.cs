/*
 * Adds Dev Mode actions that spawn visitors from a random neutral faction, register them with the
 * map's MapComponent_TemporaryVisitors as invited guests or saboteurs, or fire a registered
 * saboteur's action at once. GetNeutralFaction picks the faction, and SpawnVisitorPawn generates
 * the pawn, spawns it and gives it a visiting lord. The guest and saboteur paths then take the
 * pawn out of that lord, move it to the player's faction and register it with its previous
 * faction, a stay length in ticks, an outcome and a behavior. The trigger actions look up the
 * first matching record in the component's Records and hand it to the component's trigger method.
 */
namespace StayAwhile;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using RimWorld.QuestGen;
using StayAwhile.ExtendedVisit;
using Verse;
using Verse.AI;
using Verse.AI.Group;

/// <summary>
/// Dev Mode debug tools for Stay Awhile.
/// These appear in the Dev Mode (~) menu under the "Stay Awhile" category.
/// </summary>
public static class Debug_StA
{
    // ------------------------------------------------------------------ //
    // SHARED HELPER
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Spawns a visitor pawn of the given faction at a map edge and gives it
    /// a visit-colony lord, then jumps the camera to it.
    /// </summary>
    private static Pawn SpawnVisitorPawn(Map map, Faction faction)
    {
        // forceGenerateNewPawn makes this always a fresh pawn rather than an existing world pawn,
        // and mustBeCapableOfViolence is false, so the visitor may be unable to fight.
        PawnGenerationRequest request = new PawnGenerationRequest(
            faction.RandomPawnKind(),
            faction,
            PawnGenerationContext.NonPlayer,
            tile: map.Tile,
            forceGenerateNewPawn: true,
            canGeneratePawnRelations: true,
            mustBeCapableOfViolence: false,
            colonistRelationChanceFactor: 1f
        );
        Pawn pawn = PawnGenerator.GeneratePawn(request);
        // Any edge cell of the current map may be chosen.
        IntVec3 spawnCell = CellFinder.RandomEdgeCell(map);

        GenSpawn.Spawn(pawn, spawnCell, map);

        IntVec3 spot;
        // If no spot just outside the colony is found, the visit lord gathers at the spawn cell
        // instead, so the lord job always gets a cell.
        if (!RCellFinder.TryFindRandomSpotJustOutsideColony(pawn, out spot))
            spot = spawnCell;

        // Each spawned visitor gets a lord of its own containing only itself.
        LordMaker.MakeNewLord(faction, new LordJob_VisitColony(faction, spot), map, new List<Pawn>() { pawn });
        
        // Pans the camera to the new pawn and selects it.
        CameraJumper.TryJumpAndSelect(pawn, CameraJumper.MovementMode.Pan);
        
        return pawn;
    }

    /// <summary>
    /// Finds a random neutral (non-hostile) faction suitable for spawning
    /// a visitor as cover during saboteur testing.
    /// </summary>
    private static Faction GetNeutralFaction()
    {
        // Only factions that are not the player's, not defeated, not hidden and currently neutral
        // qualify; RandomElementWithFallback returns null when none does.
        Faction neutral = Find.FactionManager.AllFactions
            .Where(x => !x.IsPlayer && !x.defeated && !x.Hidden && x.PlayerRelationKind == FactionRelationKind.Neutral)
            .RandomElementWithFallback();

        // Callers must check for null and stop, as every caller here does.
        if (neutral == null)
            Log.Warning("[Stay Awhile] No neutral faction found.");

        return neutral;
    }

    /// <summary>
    /// Spawns a visitor, moves it to the player faction and registers it
    /// as a saboteur with the given behavior on the map component.
    /// </summary>
    private static void RegisterSaboteurVisitor(Map map, SaboteurBehavior behavior)
    {
        Faction neutral = GetNeutralFaction();
        // Without a neutral faction nothing is spawned; the warning is already logged.
        if (neutral == null) return;

        Pawn pawn = SpawnVisitorPawn(map, neutral);
        // The faction is read before SetFaction so that Register receives the visitor's own
        // faction rather than the player's.
        Faction originalFaction = pawn.Faction;
        Lord lord = pawn.GetLord();
        // The pawn leaves its visit lord before changing faction, so that lord no longer directs
        // it; a lord left with no pawns is removed from the map's lord manager.
        lord?.RemovePawn(pawn);
        if (lord != null && lord.ownedPawns.NullOrEmpty()) map.lordManager.RemoveLord(lord);
        pawn.SetFaction(Faction.OfPlayer);

        // 180000 ticks is three days at 60000 ticks per day, the same day length the invited-guest
        // action uses.
        map.GetComponent<MapComponent_TemporaryVisitors>().Register(
            pawn,
            originalFaction,
            180000,
            TemporaryVisitorOutcome.Saboteur,
            behavior
        );

        Log.Message($"[Stay Awhile] Spawned saboteur ({behavior}): {pawn.LabelShort} (cover: {neutral.Name})");
    }

    // ------------------------------------------------------------------ //
    // NORMAL VISITOR
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Spawns a plain neutral visitor.
    /// No Stay Awhile behavior — useful for baseline testing.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Spawn visitor (normal)
    /// </summary>
    [DebugAction("Stay Awhile", "Spawn visitor (normal)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void SpawnSingleVisitor()
    {
        // allowedGameStates limits these actions to play on a map, so the current map is present.
        Map map = Find.CurrentMap;
        Faction faction = GetNeutralFaction();
        // Stops quietly when GetNeutralFaction found nothing.
        if (faction == null) return;

        Pawn pawn = SpawnVisitorPawn(map, faction);
        Log.Message($"[Stay Awhile] Spawned visitor: {pawn.LabelShort} ({faction.Name})");
    }

    // ------------------------------------------------------------------ //
    // INVITED GUEST
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Spawns a visitor and immediately force-registers them as an invited guest,
    /// bypassing the accept-chance roll. Useful for testing the staying-guest behavior.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Spawn invited guest
    /// </summary>
    [DebugAction("Stay Awhile", "Spawn invited guest",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void SpawnInvitedGuest()
    {
        Map map = Find.CurrentMap;
        Faction faction = GetNeutralFaction();
        if (faction == null) return;

        Pawn pawn = SpawnVisitorPawn(map, faction);
        // Read before the switch to the player's faction; it equals the neutral faction chosen
        // above.
        Faction originalFaction = pawn.Faction;
        Lord lord = pawn.GetLord();
        lord?.RemovePawn(pawn);
        // Same lord cleanup as RegisterSaboteurVisitor: leave the visit lord, then drop it if
        // empty.
        if (lord != null && lord.ownedPawns.NullOrEmpty()) map.lordManager.RemoveLord(lord);

        pawn.SetFaction(Faction.OfPlayer);

        // Both bounds are included, so the stay is 3 to 15 days; 5 days gives 60000 * 5 = 300000
        // ticks.
        int days = Rand.RangeInclusive(3, 15);
        // Registered as EvaluateJoin with no accept roll; the behavior argument is the same value
        // the invite job driver passes for guests that are not saboteurs.
        map.GetComponent<MapComponent_TemporaryVisitors>().Register(
            pawn,
            originalFaction,
            60000 * days,
            TemporaryVisitorOutcome.EvaluateJoin,
            SaboteurBehavior.Theft
        );

        Log.Message($"[Stay Awhile] Spawned invited guest: {pawn.LabelShort} ({faction.Name}), staying {days} days.");
    }

    // ------------------------------------------------------------------ //
    // SABOTEUR — SPAWN BY BEHAVIOR TYPE
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Spawns a saboteur with the Theft behavior.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Spawn saboteur (Theft)
    /// </summary>
    [DebugAction("Stay Awhile", "Spawn saboteur (Theft)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void SpawnSaboteurTheft()
        => RegisterSaboteurVisitor(Find.CurrentMap, SaboteurBehavior.Theft);

    /// <summary>
    /// Spawns a saboteur with the Arson behavior.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Spawn saboteur (Arson)
    /// </summary>
    [DebugAction("Stay Awhile", "Spawn saboteur (Arson)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void SpawnSaboteurArson()
        => RegisterSaboteurVisitor(Find.CurrentMap, SaboteurBehavior.Arson);

    /// <summary>
    /// Spawns a saboteur with the Night Attack behavior.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Spawn saboteur (Night Attack)
    /// </summary>
    [DebugAction("Stay Awhile", "Spawn saboteur (Night Attack)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void SpawnSaboteurNightAttack()
        => RegisterSaboteurVisitor(Find.CurrentMap, SaboteurBehavior.NightAttack);

    // ------------------------------------------------------------------ //
    // SABOTEUR — TRIGGER PLANTED SABOTEUR ON DEMAND
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Immediately triggers the Theft behavior for the first planted saboteur found
    /// with Theft behavior on this map — skipping the leave-tick wait.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Trigger saboteur: Theft (first found)
    /// </summary>
    [DebugAction("Stay Awhile", "Trigger saboteur: Theft (first found)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void TriggerSaboteurTheftNow()
    {
        // Records are searched in their stored order, so with two Theft saboteurs only the first
        // one is triggered.
        MapComponent_TemporaryVisitors comp = Find.CurrentMap.GetComponent<MapComponent_TemporaryVisitors>();
        // A record matches only if its outcome is Saboteur and its behavior is Theft; guests
        // registered to evaluate joining never match.
        MapComponent_TemporaryVisitors.TemporaryVisitorRecord record = comp.Records
            .FirstOrDefault(x => x.outcome == TemporaryVisitorOutcome.Saboteur
                              && x.saboteurBehavior == SaboteurBehavior.Theft);

        if (record == null)
        {
            Log.Warning("[Stay Awhile] No Theft saboteur found.");
            return;
        }

        // The theft runs now instead of waiting for the record's leave tick.
        comp.TriggerTheft(record);
    }

    /// <summary>
    /// Immediately triggers the Arson behavior for the first planted saboteur found
    /// with Arson behavior on this map — skipping the leave-tick wait.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Trigger saboteur: Arson (first found)
    /// </summary>
    [DebugAction("Stay Awhile", "Trigger saboteur: Arson (first found)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void TriggerSaboteurArsonNow()
    {
        MapComponent_TemporaryVisitors comp = Find.CurrentMap.GetComponent<MapComponent_TemporaryVisitors>();
        // Same lookup as the Theft action, but matching the Arson behavior.
        MapComponent_TemporaryVisitors.TemporaryVisitorRecord record = comp.Records
            .FirstOrDefault(x => x.outcome == TemporaryVisitorOutcome.Saboteur
                              && x.saboteurBehavior == SaboteurBehavior.Arson);

        if (record == null)
        {
            Log.Warning("[Stay Awhile] No Arson saboteur found.");
            return;
        }

        // The arson runs now instead of waiting for the record's leave tick.
        comp.TriggerArson(record);
    }

    /// <summary>
    /// Immediately triggers the NightAttack behavior for the first planted saboteur found
    /// with NightAttack behavior — skipping the leave-tick wait.
    /// Targets a sleeping colonist, or any colonist if none is asleep.
    /// In the Dev Mode (~) menu: Actions → Stay Awhile → Trigger saboteur: Night Attack (first found)
    /// </summary>
    [DebugAction("Stay Awhile", "Trigger saboteur: Night Attack (first found)",
        actionType = DebugActionType.Action,
        allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void TriggerSaboteurNightAttackNow()
    {
        MapComponent_TemporaryVisitors comp = Find.CurrentMap.GetComponent<MapComponent_TemporaryVisitors>();
        // Same lookup, matching the NightAttack behavior.
        MapComponent_TemporaryVisitors.TemporaryVisitorRecord record = comp.Records
            .FirstOrDefault(x => x.outcome == TemporaryVisitorOutcome.Saboteur
                              && x.saboteurBehavior == SaboteurBehavior.NightAttack);

        if (record == null)
        {
            Log.Warning("[Stay Awhile] No Night Attack saboteur found.");
            return;
        }

        // Prefer a sleeping colonist; fall back to any colonist for testing
        Pawn preferred = Find.CurrentMap.mapPawns.FreeColonistsSpawned
            .Where(p => p != record.pawn && p.InBed() && !p.Awake())
            .RandomElementWithFallback(null);

        // A colonist counts as sleeping only if it is in bed and not awake;
        // RandomElementWithFallback(null) gives null when there is none.
        if (preferred == null)
        {
            Log.Warning("[Stay Awhile] No sleeping colonist found — forcing attack on random colonist.");
            // Any free spawned colonist but the saboteur may be the target here, whether awake or not.
            preferred = Find.CurrentMap.mapPawns.FreeColonistsSpawned
                .Where(p => p != record.pawn).RandomElementWithFallback();
        }

        // Only reached on a map with no free spawned colonist besides the saboteur.
        if (preferred == null)
        {
            Log.Warning("[Stay Awhile] No colonist found at all.");
            return;
        }

        // The chosen colonist is passed as the attack target along with the saboteur's record.
        comp.TriggerNightAttack(record, preferred);
    }
}
