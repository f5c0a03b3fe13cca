/*
 * Does the game's part for the example and the tests: boots the mod from the project's folder, as
 * the game does at startup, and builds a small colony to run its jobs on.
 */
using System;
using System.IO;
using RimWorld;
using StayAwhile;
using Verse;

namespace Example;

public static class Colony
{
    /// <summary>The project's root is the first folder up from the program that holds Defs/.</summary>
    public static void Boot()
    {
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "Defs")))
            dir = dir.Parent;
        if (dir == null) throw new DirectoryNotFoundException("No Defs/ folder above " + AppContext.BaseDirectory);
        PlayDataLoader.LoadAllPlayData(dir.FullName, typeof(StayAwhileMod).Assembly);
    }

    /// <summary>
    /// A 30 by 30 map with a roofed room (cells 10 to 16) of colony buildings: three beds, two of
    /// them owned by the adults, and a table; two adult colonists and a baby; 200 silver and a
    /// knife on the floor; the player, two neutral outlander factions and a pirate gang.
    /// </summary>
    public static Map Build()
    {
        Game game = new Game();
        Faction player = new Faction(FactionDefOf.PlayerColony, "the colony", 0);
        game.factionManager.Add(player);
        game.factionManager.Add(new Faction(FactionDefOf.OutlanderCivil, "Ferndale Union", 20));
        game.factionManager.Add(new Faction(FactionDefOf.OutlanderCivil, "Riverside Traders", 30));
        game.factionManager.Add(new Faction(FactionDefOf.Pirate, "Red Fang Gang", -100));

        Map map = game.MakeMap(30, 30);
        for (int x = 10; x <= 16; x++)
            for (int z = 10; z <= 16; z++)
                map.roofed[x, z] = true;

        Pawn ada = Colonist(map, 30f, new IntVec3(12, 0, 13));
        Pawn bram = Colonist(map, 42f, new IntVec3(13, 0, 13));
        Colonist(map, 0.5f, new IntVec3(14, 0, 12));
        Building(map, ThingDefOf.Bed, new IntVec3(11, 0, 11), ada);
        Building(map, ThingDefOf.Bed, new IntVec3(12, 0, 11), bram);
        Building(map, ThingDefOf.Bed, new IntVec3(13, 0, 11), null);
        Building(map, ThingDefOf.Table, new IntVec3(14, 0, 14), null);

        Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
        silver.stackCount = 200;
        GenSpawn.Spawn(silver, new IntVec3(15, 0, 12), map);
        GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.MeleeWeapon_Knife), new IntVec3(12, 0, 15), map);
        return map;
    }

    private static Pawn Colonist(Map map, float age, IntVec3 cell)
    {
        PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamed("Colonist");
        Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(kind, Faction.OfPlayer,
            PawnGenerationContext.PlayerStarter, fixedBiologicalAge: age));
        GenSpawn.Spawn(pawn, cell, map);
        return pawn;
    }

    private static void Building(Map map, ThingDef def, IntVec3 cell, Pawn owner)
    {
        Thing building = ThingMaker.MakeThing(def);
        building.SetFaction(Faction.OfPlayer);
        if (building is Building_Bed bed) bed.owner = owner;
        GenSpawn.Spawn(building, cell, map);
    }
}
