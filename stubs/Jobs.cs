/*
 * Stand-in for the game's job system (the game itself is not on this machine): jobs and their
 * targets, the job tracker that starts, ends and searches for jobs, job drivers that run their
 * toils tick by tick, the stock toils that the mod builds on (walking, carrying, chatting), and
 * reservations. The game's own Wait, Goto and AttackMelee drivers are here too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI.Group;

namespace Verse.AI
{
    internal class Reservation
    {
        public Pawn claimant;
        public Thing target;
    }

    public enum TargetIndex { None, A, B, C }
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, Errored }
    public enum ToilCompleteMode { Undefined, Instant, Delay, Never }
    public enum RandomSocialMode { Off, Quiet, Normal }

    /// <summary>The think-tree node that gave a job; the stand-in has no think tree.</summary>
    public class ThinkNode { }

    /// <summary>A job target: a thing, followed as it moves, or a fixed cell.</summary>
    public struct LocalTargetInfo
    {
        private Thing thing;
        private IntVec3? cell;

        public Thing Thing => thing;
        public IntVec3 Cell => thing?.Position ?? cell ?? IntVec3.Invalid;
        public bool IsValid => thing != null || cell != null;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { thing = t };
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo { cell = c.IsValid ? c : null };

        /// <summary>Saves a thing by reference and a cell as "x,z".</summary>
        internal static void Look(ref LocalTargetInfo target, string label)
        {
            Thing t = target.thing;
            string c = target.cell is IntVec3 v ? $"{v.x},{v.z}" : null;
            Scribe_References.Look(ref t, label + "Thing");
            Scribe_Values.Look(ref c, label + "Cell");
            if (Scribe.mode != LoadSaveMode.LoadingVars) return;
            int[] xz = c?.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            target = t != null ? t : xz != null ? new IntVec3(xz[0], 0, xz[1]) : default(LocalTargetInfo);
        }
    }

    public class Job : IExposable
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public int count = -1;
        public int expiryInterval = -1;
        public bool playerForced, exitMapOnArrival;

        public LocalTargetInfo GetTarget(TargetIndex ind) =>
            ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : default;

        public void ExposeData()
        {
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars) def = DefDatabase<JobDef>.GetNamed(defName);
            LocalTargetInfo.Look(ref targetA, "targetA");
            LocalTargetInfo.Look(ref targetB, "targetB");
            Scribe_Values.Look(ref count, "count", -1);
            Scribe_Values.Look(ref expiryInterval, "expiryInterval", -1);
            Scribe_Values.Look(ref playerForced, "playerForced");
            Scribe_Values.Look(ref exitMapOnArrival, "exitMapOnArrival");
        }
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };
        public static Job MakeJob(JobDef def, int expiryInterval) => new Job { def = def, expiryInterval = expiryInterval };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Pawn_JobTracker
    {
        // Non-public and named pawn, as the mod's Harmony prefix reads it by that name.
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        private bool searching;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Ends the current job without a search and starts the new one; a job whose
        /// reservations fail is dropped, and the next tick looks for another.</summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null,
            bool resumeCurJobAfterwards = false)
        {
            CleanupCurrentJob();
            JobDriver driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            if (!driver.TryMakePreToilReservations(false)) return;
            curJob = newJob;
            curDriver = driver;
            driver.SetupToils();
            driver.BeginToil(0);
        }

        /// <summary>Ends the current job and looks for the next one; a search that ends a job
        /// while it runs leaves the pawn idle until its next tick.</summary>
        public void EndCurrentJob(JobCondition condition)
        {
            CleanupCurrentJob();
            if (searching) return;
            searching = true;
            try { TryFindAndStartJob(); }
            finally { searching = false; }
        }

        public void CleanupCurrentJob()
        {
            pawn.map?.reservations.RemoveAll(r => r.claimant == pawn);
            curJob = null;
            curDriver = null;
        }

        /// <summary>Sets a driver read from a save in place of the current job.</summary>
        internal void InstallLoaded(JobDriver driver)
        {
            CleanupCurrentJob();
            driver.pawn = pawn;
            curJob = driver.job;
            curDriver = driver;
            driver.SetupToils();
        }

        /// <summary>The pawn's lord gives its job; a pawn of another faction carrying something
        /// heads off the map with it; anyone else waits a while. Not inlined, so a patch holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryFindAndStartJob()
        {
            if (!pawn.Spawned || pawn.Downed) return;
            Job job = pawn.GetLord()?.LordJob.GiveJob(pawn);
            if (job == null && pawn.carryTracker.CarriedThing != null && pawn.Faction != Faction.OfPlayer
                && RCellFinder.TryFindBestExitSpot(pawn, out IntVec3 exit))
            {
                job = JobMaker.MakeJob(JobDefOf.Goto, exit);
                job.exitMapOnArrival = true;
            }
            StartJob(job ?? JobMaker.MakeJob(JobDefOf.Wait, 120));
        }

        public void JobTrackerTick()
        {
            if (curDriver == null) EndCurrentJob(JobCondition.None);
            else curDriver.DriverTick();
        }
    }

    public class Toil
    {
        public string debugName;
        public Action initAction, tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public RandomSocialMode socialMode = RandomSocialMode.Normal;
        internal JobDriver driver;
        internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = null) => new Toil { debugName = debugName };
    }

    public abstract class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils = new List<Toil>();
        private readonly List<Func<bool>> globalFailConditions = new List<Func<bool>>();
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        private bool toilDone;

        public Map Map => pawn.Map;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddFailCondition(Func<bool> condition) => globalFailConditions.Add(condition);

        /// <summary>Ends the current toil after this init or tick action.</summary>
        public void ReadyForNextToil() => toilDone = true;

        private bool IsCurrent => pawn.jobs.curDriver == this;

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (Toil t in toils) t.driver = this;
        }

        /// <summary>Starts toils from index on, running on through those that end at once; past the
        /// last toil the job has succeeded.</summary>
        internal void BeginToil(int index)
        {
            for (; IsCurrent; index++)
            {
                curToilIndex = index;
                if (index >= toils.Count) { pawn.jobs.EndCurrentJob(JobCondition.Succeeded); return; }
                Toil toil = toils[index];
                ticksLeftThisToil = toil.defaultDuration;
                toilDone = false;
                if (Failed(toil)) return;
                toil.initAction?.Invoke();
                if (!IsCurrent || !(toilDone || toil.defaultCompleteMode == ToilCompleteMode.Instant)) return;
            }
        }

        internal void DriverTick()
        {
            Toil toil = toils[curToilIndex];
            if (Failed(toil)) return;
            toil.tickAction?.Invoke();
            if (!IsCurrent) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) toilDone = true;
            if (toilDone) BeginToil(curToilIndex + 1);
        }

        private bool Failed(Toil toil)
        {
            if (!globalFailConditions.Concat(toil.failConditions).Any(f => f())) return false;
            pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            return true;
        }

        /// <summary>The job is saved with its driver, so a loaded driver carries on where it was.</summary>
        public virtual void ExposeData()
        {
            if (Scribe.EnterNode("job"))
            {
                job ??= new Job();
                job.ExposeData();
                Scribe.ExitNode();
            }
            Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
            Scribe_Values.Look(ref ticksLeftThisToil, "ticksLeftThisToil");
        }
    }

    public static class ToilFailConditions
    {
        public static JobDriver FailOn(this JobDriver driver, Func<bool> condition)
        {
            driver.AddFailCondition(condition);
            return driver;
        }

        public static JobDriver FailOnDespawnedOrNull(this JobDriver driver, TargetIndex ind) =>
            driver.FailOn(() => driver.job.GetTarget(ind).Thing?.Spawned != true);
    }

    public static class Toils_Goto
    {
        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode) => Goto(ind, peMode, "GotoCell");
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode) => Goto(ind, peMode, "GotoThing");

        /// <summary>Steps the pawn one cell a tick, diagonals allowed, and ends on arrival: on the
        /// cell itself for OnCell, else on it or next to it. Walking wakes the pawn.</summary>
        private static Toil Goto(TargetIndex ind, PathEndMode peMode, string name)
        {
            Toil toil = ToilMaker.MakeToil(name);
            toil.defaultCompleteMode = ToilCompleteMode.Never;
            void Step(bool move)
            {
                JobDriver d = toil.driver;
                LocalTargetInfo target = d.job.GetTarget(ind);
                if (!target.IsValid) { d.pawn.jobs.EndCurrentJob(JobCondition.Incompletable); return; }
                IntVec3 dest = target.Cell, pos = d.pawn.Position;
                bool Arrived(IntVec3 p) => peMode == PathEndMode.OnCell ? p == dest : p.ChebyshevTo(dest) <= 1;
                if (move && !Arrived(pos)) StepToward(d.pawn, dest);
                if (Arrived(d.pawn.Position)) d.ReadyForNextToil();
            }
            toil.initAction = () => Step(false);
            toil.tickAction = () => Step(true);
            return toil;
        }

        internal static void StepToward(Pawn pawn, IntVec3 dest)
        {
            IntVec3 pos = pawn.Position;
            pawn.asleep = false;
            pawn.Position = new IntVec3(pos.x + Math.Sign(dest.x - pos.x), 0, pos.z + Math.Sign(dest.z - pos.z));
        }
    }

    public static class Toils_Haul
    {
        public static Toil StartCarryThing(TargetIndex ind)
        {
            Toil toil = ToilMaker.MakeToil("StartCarryThing");
            toil.initAction = () =>
            {
                JobDriver d = toil.driver;
                d.pawn.carryTracker.TryStartCarry(d.job.GetTarget(ind).Thing);
            };
            return toil;
        }
    }

    public static class Toils_Interpersonal
    {
        public static Toil GotoInteractablePosition(TargetIndex target) => Toils_Goto.GotoThing(target, PathEndMode.Touch);

        /// <summary>Nothing keeps a pawn from talking here, so this ends at once.</summary>
        public static Toil WaitToBeAbleToInteract(Pawn pawn) => ToilMaker.MakeToil("WaitToBeAbleToInteract");

        public static Toil Interact(TargetIndex target, InteractionDef interaction)
        {
            Toil toil = ToilMaker.MakeToil("Interact");
            toil.initAction = () =>
            {
                JobDriver d = toil.driver;
                if (d.job.GetTarget(target).Thing is not Pawn other) return;
                d.pawn.rotationTracker.FaceCell(other.Position);
                other.rotationTracker.FaceCell(d.pawn.Position);
            };
            return toil;
        }
    }

    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
            => target.Thing != null && p.Map != null && !p.Map.reservations.Any(r => r.target == target.Thing && r.claimant != p);

        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            if (!p.CanReserve(target))
            {
                if (errorOnFailed) Log.Error($"{p.LabelShort} could not reserve {target.Thing?.LabelShort}.");
                return false;
            }
            p.Map.reservations.Add(new Reservation { claimant = p, target = target.Thing });
            return true;
        }
    }

    public static class ReachabilityUtility
    {
        /// <summary>The map has no walls, so anything spawned on the pawn's map is reachable.</summary>
        public static bool CanReach(this Pawn p, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
            => p.Spawned && (dest.Thing != null ? dest.Thing.Spawned && dest.Thing.Map == p.Map : dest.Cell.InBounds(p.Map));
    }

    public class JobDriver_Wait : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            Toil wait = ToilMaker.MakeToil("Wait");
            wait.defaultCompleteMode = ToilCompleteMode.Delay;
            wait.defaultDuration = job.expiryInterval > 0 ? job.expiryInterval : 120;
            yield return wait;
        }
    }

    public class JobDriver_Goto : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
            Toil arrive = ToilMaker.MakeToil("Arrive");
            arrive.initAction = () => { if (job.exitMapOnArrival) pawn.ExitMap(); };
            yield return arrive;
        }
    }

    /// <summary>Follows the target and hits it every 60 to 100 ticks, harder with a melee weapon,
    /// until it is downed.</summary>
    public class JobDriver_AttackMelee : JobDriver
    {
        private int cooldown;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            Pawn Victim() => job.GetTarget(TargetIndex.A).Thing as Pawn;
            this.FailOn(() => Victim() == null || Victim().Dead || !Victim().Spawned);
            Toil fight = ToilMaker.MakeToil("AttackMelee");
            fight.defaultCompleteMode = ToilCompleteMode.Never;
            fight.tickAction = () =>
            {
                Pawn victim = Victim();
                if (victim.Downed) { ReadyForNextToil(); return; }
                if (pawn.Position.ChebyshevTo(victim.Position) > 1) { Toils_Goto.StepToward(pawn, victim.Position); return; }
                if (--cooldown > 0) return;
                cooldown = Rand.Range(60, 100);
                victim.asleep = false;
                victim.health -= pawn.equipment.Primary?.def.IsMeleeWeapon == true ? 20f : 10f;
                if (!victim.Downed) return;
                victim.jobs.CleanupCurrentJob();
                Messages.Message($"{victim.LabelShort} has been downed by {pawn.LabelShort}.", victim, MessageTypeDefOf.NegativeEvent);
            };
            yield return fight;
        }
    }
}
