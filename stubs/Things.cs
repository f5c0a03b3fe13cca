/*
 * Stand-in for the game's things and cells (the game itself is not on this machine): cells with
 * roofs, things that spawn, stack, split and burn, containers, placement, the finders that the mod
 * asks for exits, weapons and items to steal, and beds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <summary>
        /// Only x and z are printed here, whereas the game's IntVec3 prints all three coordinates.
        /// </summary>
        public override string ToString() => $"({x}, {z})";
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public bool Roofed(Map map) => InBounds(map) && map.roofed[x, z];
        public bool InHorDistOf(IntVec3 other, float radius) => (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z) <= radius * radius;
        /// <summary>Steps between cells are diagonal where they can be, so distance is the larger
        /// of the two axis differences.</summary>
        internal int ChebyshevTo(IntVec3 o) => Math.Max(Math.Abs(x - o.x), Math.Abs(z - o.z));
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(0, 0, 1), new IntVec3(1, 0, 1), new IntVec3(1, 0, 0), new IntVec3(1, 0, -1),
            new IntVec3(0, 0, -1), new IntVec3(-1, 0, -1), new IntVec3(-1, 0, 0), new IntVec3(-1, 0, 1),
        };
    }

    public class Thing : ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        public IntVec3 Position;
        internal Map map;
        internal bool forbidden, destroyed;
        private Faction factionInt;

        public Map Map => Spawned ? map : null;
        public bool Spawned { get; internal set; }
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public virtual string LabelShort => stackCount > 1 ? $"{def.label} x{stackCount}" : def.label;
        public virtual void SetFaction(Faction faction) => factionInt = faction;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public override string ToString() => LabelShort;

        public virtual void DeSpawn()
        {
            Spawned = false;
            map.things.Remove(this);
            map.reservations.RemoveAll(r => r.target == this);
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            destroyed = true;
        }

        /// <summary>Takes count off this stack as a new thing of the same def.</summary>
        public Thing SplitOff(int count)
        {
            // A whole stack comes back as itself without leaving the map, whereas the game's
            // SplitOff despawns it and takes it out of its holder.
            if (count >= stackCount) return this;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }
    }

    public class ThingWithComps : Thing { }
    public class Building : ThingWithComps { }

    public static class ThingUtility
    {
        public static bool DestroyedOrNull(this Thing t) => t == null || t.Destroyed;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = Current.Game.nextThingId++;
            Scribe.Register(thing);
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            // There is no bounds check and no spawn setup here; the game logs an error for a cell
            // outside the map.
            thing.Position = cell;
            thing.map = map;
            thing.Spawned = true;
            map.things.Add(thing);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        /// <summary>Near puts the thing on the closest in-bounds cell that holds no other item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            for (int r = 0; r < Math.Max(map.Size.x, map.Size.z); r++)
                foreach (IntVec3 c in map.AllCells.Where(c => c.ChebyshevTo(center) == r))
                    if (mode == ThingPlaceMode.Direct || !map.things.Any(t => t.Position == c && t.def.category == ThingCategory.Item))
                    {
                        GenSpawn.Spawn(thing, c, map);
                        return true;
                    }
            return false;
        }
    }

    /// <summary>A list of things held by a pawn, out of the map.</summary>
    public class ThingOwner : List<Thing>
    {
        /// <summary>Moves count of the item into other, splitting the stack when count is less.</summary>
        public int TryTransferToContainer(Thing item, ThingOwner other, int count)
        {
            if (!Contains(item)) return 0;
            Thing moved = item.SplitOff(count);
            if (moved == item) Remove(item);
            other.Add(moved);
            return Math.Min(count, moved.stackCount);
        }
    }

    /// <summary>What a pawn or job points at: a thing (followed as it moves) or a cell.</summary>
    public class LookTargets
    {
        /// <summary>
        /// Holds things only, whereas the game's LookTargets also keeps cells and global targets.
        /// </summary>
        public readonly List<Thing> things = new List<Thing>();
        public LookTargets(Thing thing) { if (thing != null) things.Add(thing); }
        public Thing PrimaryThing => things.FirstOrDefault();
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }

    public static class LookTargetsUtility
    {
        public static bool IsValid(this LookTargets targets) => targets != null && targets.things.Any(t => t != null);
    }

    public enum ThingRequestGroup { Weapon }

    public struct ThingRequest
    {
        public ThingRequestGroup group;
        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };
        internal bool Accepts(Thing t) => group == ThingRequestGroup.Weapon && t.def.IsWeapon;
    }

    public enum Danger { None, Some, Deadly }

    public struct TraverseParms
    {
        public Pawn pawn;
        public static TraverseParms For(Pawn pawn) => new TraverseParms { pawn = pawn };
    }

    public static class GenClosest
    {
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode,
            TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null)
            => map.things.Where(t => thingReq.Accepts(t) && t.Position.InHorDistOf(root, maxDistance)
                    && (traverseParams.pawn == null || traverseParams.pawn.CanReach(t, peMode, Danger.Deadly))
                    && (validator == null || validator(t)))
                .OrderBy(t => t.Position.ChebyshevTo(root)).FirstOrDefault();
    }

    public static class CellFinder
    {
        public static IntVec3 RandomEdgeCell(Map map) => map.EdgeCells.RandomElementWithFallback(IntVec3.Invalid);
    }
}

namespace RimWorld
{
    using Verse;

    public class Building_Bed : Building { public Pawn owner; }

    public class Fire : Thing { public float fireSize; }

    public static class FireUtility
    {
        /// <summary>One fire a cell; a cell that already burns takes no second fire.</summary>
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize, Thing instigator)
        {
            if (!c.InBounds(map) || map.things.Any(t => t is Fire && t.Position == c)) return false;
            Fire fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
            fire.fireSize = fireSize;
            GenSpawn.Spawn(fire, c, map);
            return true;
        }

        public static bool IsBurning(this Thing t) => t.Spawned && t.map.things.Any(f => f is Fire && f.Position == t.Position);
    }

    public static class ForbidUtility
    {
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing t, Faction fac) => t.Faction != null && t.Faction.HostileTo(fac);
    }

    public static class StealAIUtility
    {
        /// <summary>The most valuable whole stack of unforbidden items within maxDist that the thief
        /// can reach and reserve.</summary>
        public static bool TryFindBestItemToSteal(IntVec3 root, Map map, float maxDist, out Thing item, Pawn thief)
        {
            item = map.things.Where(t => t.def.category == ThingCategory.Item && !t.forbidden
                    && t.Position.InHorDistOf(root, maxDist) && thief.CanReach(t, PathEndMode.ClosestTouch, Danger.Deadly)
                    && thief.CanReserve(t))
                .OrderByDescending(t => t.def.BaseMarketValue * t.stackCount).FirstOrDefault();
            return item != null;
        }
    }

    public static class RCellFinder
    {
        /// <summary>The edge cell nearest to the pawn.</summary>
        public static bool TryFindBestExitSpot(Pawn pawn, out IntVec3 spot)
        {
            spot = IntVec3.Invalid;
            if (!pawn.Spawned) return false;
            IntVec3 from = pawn.Position;
            spot = pawn.Map.EdgeCells.OrderBy(c => c.ChebyshevTo(from)).First();
            return true;
        }

        /// <summary>A random unroofed cell two to four cells outside the colony's buildings.</summary>
        public static bool TryFindRandomSpotJustOutsideColony(Pawn pawn, out IntVec3 result)
        {
            Map map = pawn.Map;
            List<IntVec3> buildings = map.listerBuildings.allBuildingsColonist.Select(b => b.Position).ToList();
            result = map.AllCells.Where(c => !c.Roofed(map) && buildings.Count > 0
                    && buildings.Min(b => b.ChebyshevTo(c)) is >= 2 and <= 4)
                .RandomElementWithFallback(IntVec3.Invalid);
            return result.IsValid;
        }
    }

    public static class RestUtility
    {
        /// <summary>A spawned bed that nobody else owns.</summary>
        public static Building_Bed FindBedFor(Pawn sleeper, Pawn traveler, bool checkSocialProperness)
            => sleeper.Map?.things.OfType<Building_Bed>().FirstOrDefault(b => b.owner == null || b.owner == sleeper);

        public static bool InBed(this Pawn p) => p.Spawned && p.map.things.Any(t => t is Building_Bed && t.Position == p.Position);

        public static bool Awake(this Pawn p) => !p.asleep;
    }
}
