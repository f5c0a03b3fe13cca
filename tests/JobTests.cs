/*
 * One test a job of ../shared/JOBS.md, run through the mod's own classes on the booted stand-in
 * and the example's colony (adults Ada and Bram, baby Cora), then the rules those jobs rest on.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using RimWorld;
using StayAwhile;
using StayAwhile.ExtendedVisit;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StayAwhile.Tests;

public class JobTests
{
    /// <summary>
    /// Read through Find on every use rather than cached, so after Colony.Build runs again inside a
    /// test it points at whatever map is current then.
    /// </summary>
    private static Map map => Find.CurrentMap;
    private MapComponent_TemporaryVisitors Comp => map.GetComponent<MapComponent_TemporaryVisitors>();

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts from Boot, a built colony and
    /// seed 1; parallel runs are off for the assembly because Current.Game and Messages.received
    /// are static and shared by all tests.
    /// </summary>
    public JobTests()
    {
        Colony.Boot();
        Colony.Build();
        Rand.Seed = 1;
    }

    /// <summary>
    /// First throws when no spawned pawn has that short label, so a missing pawn fails the test at
    /// once instead of passing null along.
    /// </summary>
    private Pawn Named(string name) => map.mapPawns.AllPawnsSpawned.First(p => p.LabelShort == name);

    /// <summary>Runs a Dev Mode action and returns the pawn it spawned, if any.</summary>
    private Pawn Debug(string label)
    {
        // Execute reports whether an action with that label ran; the pawn read back is the last
        // Pawn in map.things, which is the newest one only when the action appended it to the
        // list.
        Assert.True(DebugTools.Execute(label));
        return map.mapPawns.AllPawnsSpawned.Last();
    }

    /// <summary>
    /// Each step adds one to TicksGame and runs every spawned pawn's job tracker and every map
    /// component; a day is 60000 ticks, as the expiry bounds below assume.
    /// </summary>
    private static void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

    /// <summary>
    /// Goodwill has no setter, so the difference is passed instead, e.g. from 20 to -60 the change
    /// is -80; false keeps the goodwill message out of Messages.received so assertions see only the
    /// mod's messages.
    /// </summary>
    private static void SetGoodwill(Faction f, int goodwill) => f.TryAffectGoodwillWith(Faction.OfPlayer, goodwill - f.PlayerGoodwill, false);

    /// <summary>
    /// Gives null once the pawn has no record, which several tests assert after a stay ends.
    /// </summary>
    private MapComponent_TemporaryVisitors.TemporaryVisitorRecord Record(Pawn p) => Comp.Records.FirstOrDefault(r => r.pawn == p);

    /// <summary>
    /// Runs the first option whose label starts with the given word at once, as if the colonist had
    /// picked it; First throws when the menu has no such option.
    /// </summary>
    private void Take(string colonist, Pawn clicked, string labelStart) =>
        FloatMenuMakerMap.GetOptions(Named(colonist), clicked).First(o => o.Label.StartsWith(labelStart)).action();

    /// <summary>
    /// Label of the newest letter on the stack; throws when the stack is empty.
    /// </summary>
    private static string LastLetter => Find.LetterStack.letters.Last().label;

    [Fact]
    public void Startup_binds_defs_keys_and_patch()
    {
        // Every field of both DefOf classes must be bound to a def once Boot has run.
        foreach (var f in typeof(StA_DefOf).GetFields().Concat(typeof(StA_JobDefOf).GetFields()))
            Assert.NotNull(f.GetValue(null));
        Assert.IsType<ChoiceLetter_StA_JoinRequest>(LetterMaker.MakeLetter("l", "t", StA_DefOf.StA_VisitorJoinRequest, null));
        // The source tree is found four folders above the test binary's own folder.
        string src = Path.Combine(Directory.GetParent(typeof(JobTests).Assembly.Location)!.FullName, "../../../../src");
        // Collects every quoted literal starting with StA_ except one passed straight to MakeToil,
        // then requires a translation for each; requiring more than 20 keys catches a pattern that
        // matches nothing.
        var keys = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "(?<!MakeToil\\()\"(StA_\\w+)\"").Select(m => m.Groups[1].Value)).Distinct().ToList();
        Assert.True(keys.Count > 20);
        Assert.All(keys, k => Assert.True(k.CanTranslate(), k));
        // Some Harmony patch must be on a method named TryFindAndStartJob.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "TryFindAndStartJob");
    }

    [Fact]
    public void Invite_accepted_registers_the_visitor_for_three_to_fifteen_days()
    {
        Pawn visitor = Debug("Spawn visitor (normal)");
        Faction cover = visitor.Faction;
        // Goodwill is raised to the top of its range before Ada asks.
        SetGoodwill(cover, 100);
        Take("Ada", visitor, "Invite");
        Tick(100);
        var r = Record(visitor);
        Assert.Equal(Faction.OfPlayer, visitor.Faction);
        Assert.Equal(cover, r.coverFaction);
        // expiryTick is an absolute tick: 3 to 15 days from the moment of the invite, and the
        // extra 100 covers the ticks already run before the record was made.
        Assert.InRange(r.expiryTick, 3 * 60000, 15 * 60000 + 100);
    }

    [Fact]
    public void Invite_refused_records_a_decline_or_reveals_an_attacker()
    {
        bool declined = false, revealed = false;
        for (int seed = 0; seed < 40 && !(declined && revealed); seed++)
        {
            Colony.Build();
            Rand.Seed = seed;
            Pawn visitor = Debug("Spawn visitor (normal)");
            SetGoodwill(visitor.Faction, -60);
            Take("Ada", visitor, "Invite");
            Tick(100);
            Assert.Empty(Comp.Records);
            // A refusal leaves no record either way; the decline list tells the two outcomes
            // apart.
            if (Comp.HasDeclined(visitor))
            {
                declined = true;
                Assert.Contains("declined", Messages.received.Last());
                // After a decline only the option whose first word is Ask remains on the menu.
                Assert.Equal(new[] { "Ask" }, FloatMenuMakerMap.GetOptions(Named("Ada"), visitor).Select(o => o.Label.Split(' ')[0]));
            }
            else
            {
                revealed = true;
                // Without a decline the visitor must be fighting and the newest letter must say it
                // turned hostile.
                Assert.Equal(JobDefOf.AttackMelee, visitor.CurJobDef);
                Assert.Equal("Visitor turns hostile", LastLetter);
            }
        }
        Assert.True(declined && revealed);
    }

    [Fact]
    public void Ask_to_leave_sends_an_honest_visitor_off_and_unmasks_a_saboteur()
    {
        Pawn visitor = Debug("Spawn visitor (normal)");
        int goodwill = visitor.Faction.PlayerGoodwill;
        Take("Ada", visitor, "Ask");
        Tick(400);
        // An honest visitor asked to leave costs its faction exactly 15 goodwill, so g becomes g -
        // 15, and it is off the map within 400 ticks.
        Assert.Equal(goodwill - 15, visitor.Faction.PlayerGoodwill);
        Assert.False(visitor.Spawned);

        Pawn saboteur = Debug("Spawn saboteur (Theft)");
        // The same request turns a saboteur hostile and fighting, with a letter, and drops its
        // record.
        Take("Bram", saboteur, "Ask");
        Tick(300);
        Assert.True(saboteur.HostileTo(Faction.OfPlayer));
        Assert.Equal(JobDefOf.AttackMelee, saboteur.CurJobDef);
        Assert.Equal("Saboteur unmasked", LastLetter);
        Assert.Empty(Comp.Records);
    }

    [Fact]
    public void Content_guest_asks_to_join_and_accepting_keeps_it()
    {
        Pawn guest = Debug("Spawn invited guest");
        // Runs to the tick 2500 past expiry, so the component's periodic check surely falls after
        // the stay is over.
        Tick(Record(guest).expiryTick + 2500 - Find.TickManager.TicksGame);
        // Exactly one letter, the join request, must be on the stack.
        var letter = Assert.IsType<ChoiceLetter_StA_JoinRequest>(Find.LetterStack.letters.Single());
        Assert.True(Record(guest).satisfactionScore >= 50f);
        // The first choice accepts: the record and the letter both go and the guest stays in the
        // player's faction.
        letter.Choices.First().action();
        Assert.Empty(Comp.Records);
        Assert.Empty(Find.LetterStack.letters);
        Assert.Equal(Faction.OfPlayer, guest.Faction);
    }

    [Fact]
    public void Rejected_joiner_goes_home_to_its_faction()
    {
        Pawn guest = Debug("Spawn invited guest");
        Faction home = Record(guest).coverFaction;
        // Expiry 0 makes the stay over at the first check within the next 2500 ticks.
        Record(guest).expiryTick = 0;
        Tick(2500);
        ((ChoiceLetter)Find.LetterStack.letters.Single()).Choices.ElementAt(1).action();
        // The second choice refuses, sending the guest back to the faction it came as, and it is
        // gone from the map within 100 ticks.
        Assert.Equal(home, guest.Faction);
        Tick(100);
        Assert.False(guest.Spawned);
    }

    /// <summary>Each check adds 3 here (average mood, a free bed, fed), so 40 ends at 43.</summary>
    [Theory]
    [InlineData(40f, "enjoyed", 8)]
    [InlineData(25f, "over", 0)]
    [InlineData(10f, "unhappy", -5)]
    public void Discontent_guest_leaves_by_its_satisfaction(float score, string word, int goodwillChange)
    {
        Pawn guest = Debug("Spawn invited guest");
        var r = Record(guest);
        int goodwill = r.coverFaction.PlayerGoodwill, silver = map.things.Where(t => t.def == ThingDefOf.Silver).Sum(t => t.stackCount);
        (r.satisfactionScore, r.expiryTick) = (score, 0);
        Tick(2500);
        // The leaving message starts with the guest's short name and carries the row's word.
        Assert.Contains(word, Messages.received.First(s => s.StartsWith(guest.LabelShort)));
        Assert.Equal(goodwill + goodwillChange, r.coverFaction.PlayerGoodwill);
        // Silver on the map grows just for the row whose goodwill change is positive.
        Assert.Equal(goodwillChange > 0, map.things.Where(t => t.def == ThingDefOf.Silver).Sum(t => t.stackCount) > silver);
        Assert.Equal(r.coverFaction, guest.Faction);
        // The guest ends back in its cover faction with no record left.
        Assert.Null(Record(guest));
    }

    [Fact]
    public void Thief_kidnaps_the_baby_and_is_revealed_outdoors()
    {
        Pawn thief = Debug("Spawn saboteur (Theft)");
        // With baby Cora on the map the triggered thief takes her, turns hostile and a kidnapping
        // letter goes out within 60 ticks.
        Assert.True(DebugTools.Execute("Trigger saboteur: Theft (first found)"));
        Tick(60);
        Assert.Equal("Kidnapping", LastLetter);
        Assert.True(thief.HostileTo(Faction.OfPlayer));
        Assert.DoesNotContain(map.mapPawns.AllPawnsSpawned, p => p.LabelShort == "Cora");
    }

    [Fact]
    public void Thief_without_a_baby_keeps_part_of_the_best_stack_and_drops_the_rest()
    {
        // Without Cora the thief goes for items instead.
        Named("Cora").Destroy();
        Pawn thief = Debug("Spawn saboteur (Theft)");
        Comp.TriggerTheft(Record(thief));
        // Ticks one at a time until the record is dropped, at most 60.
        for (int i = 0; i < 60 && Record(thief) != null; i++) Tick(1);
        Thing kept = thief.inventory.innerContainer.Single();
        Assert.Equal(ThingDefOf.Silver, kept.def);
        // The silver kept plus the silver still on the map sums to 200, so part of one stack went
        // with the thief and the rest stayed behind.
        Assert.Equal(200, kept.stackCount + map.things.Where(t => t.def == ThingDefOf.Silver).Sum(t => t.stackCount));
        Assert.Equal("Thief", LastLetter);
    }

    [Fact]
    public void Thief_with_nothing_to_take_gives_up_at_the_24th_attempt()
    {
        Named("Cora").Destroy();
        // Every item is destroyed so a theft finds nothing to take.
        foreach (Thing t in map.things.Where(t => t.def.category == ThingCategory.Item).ToList()) t.Destroy();
        Pawn thief = Debug("Spawn saboteur (Theft)");
        var r = Record(thief);
        // From 22, one trigger raises the count to 23 and keeps the record; the next one, the
        // 24th, ends the stay with a found-nothing message.
        r.theftAttempts = 22;
        Comp.TriggerTheft(r);
        Assert.Equal(23, r.theftAttempts);
        Comp.TriggerTheft(r);
        Assert.Null(Record(thief));
        Assert.Contains("found nothing", Messages.received.Last());
    }

    [Fact]
    public void Arsonist_lights_fires_over_several_checks_and_leaves()
    {
        Pawn arsonist = Debug("Spawn saboteur (Arson)");
        Assert.True(DebugTools.Execute("Trigger saboteur: Arson (first found)"));
        Tick(60);
        Assert.Equal("Arsonist", LastLetter);
        Assert.True(arsonist.HostileTo(Faction.OfPlayer));
        // After the first fire, 4 are still to be lit at later checks.
        Assert.Equal(4, Record(arsonist).arsonFiresLeft);
        Assert.True(map.things.OfType<Fire>().Any());
        // Five check intervals of 2500 ticks cover the remaining fires and end the record; 100
        // more ticks let the arsonist get off the map.
        Tick(2500 * 5);
        Assert.Null(Record(arsonist));
        Tick(100);
        Assert.False(arsonist.Spawned);
    }

    [Fact]
    public void Arsonist_with_no_roofed_building_leaves_at_once()
    {
        // Clears every roof of the 30 by 30 grid, so no building stands under a roof.
        for (int x = 0; x < 30; x++) for (int z = 0; z < 30; z++) map.roofed[x, z] = false;
        Pawn arsonist = Debug("Spawn saboteur (Arson)");
        Comp.TriggerArson(Record(arsonist));
        Assert.Null(Record(arsonist));
        Assert.Empty(map.things.OfType<Fire>());
        Assert.Contains("found nothing", Messages.received.Last());
    }

    [Fact]
    public void Night_attacker_arms_itself_and_downs_the_sleeper()
    {
        Pawn ada = Named("Ada");
        // Ada lies on her own bed and asleep, making her the one sleeper to go after.
        ada.Position = map.things.OfType<Building_Bed>().First(b => b.owner == ada).Position;
        ada.asleep = true;
        Pawn attacker = Debug("Spawn saboteur (Night Attack)");
        Assert.True(DebugTools.Execute("Trigger saboteur: Night Attack (first found)"));
        Tick(2000);
        Assert.Equal("Night attack", LastLetter);
        // Within 2000 ticks the saboteur must hold a melee weapon and Ada must be downed.
        Assert.True(attacker.equipment.Primary.def.IsMeleeWeapon);
        Assert.True(ada.Downed);
    }

    [Fact]
    public void Night_attacker_with_no_sleeper_gives_up_at_the_24th_check()
    {
        Pawn attacker = Debug("Spawn saboteur (Night Attack)");
        var r = Record(attacker);
        (r.expiryTick, r.nightAttackAttempts) = (0, 22);
        // The attacker, asleep in the free bed, is no victim of its own.
        (attacker.Position, attacker.asleep) = (new IntVec3(13, 0, 11), true);
        // A long wait keeps the saboteur from starting any other job before the checks run.
        attacker.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait, 5000), JobCondition.InterruptForced);
        Tick(2500);
        // The first check makes the 23rd attempt, the second makes the 24th, which ends the
        // record, and the pawn is off the map 100 ticks later.
        Assert.Equal(23, r.nightAttackAttempts);
        Tick(2500);
        Assert.Null(Record(attacker));
        Tick(100);
        Assert.False(attacker.Spawned);
    }

    [Fact]
    public void Lost_saboteur_job_restarts_on_job_search_and_at_the_check()
    {
        Pawn thief = Debug("Spawn saboteur (Theft)");
        Assert.True(DebugTools.Execute("Trigger saboteur: Theft (first found)"));
        // Replaces the theft job with a 5-tick wait; when it ends, the pawn's next job search must
        // bring the theft job back.
        thief.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait, 5), JobCondition.InterruptForced);
        Tick(6);
        Assert.Equal(StA_JobDefOf.StA_TheftSaboteur, thief.CurJobDef);

        // As if launched at expiry: the check relaunches at once only when the stay is over.
        Record(thief).expiryTick = 0;
        thief.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait, 5000), JobCondition.InterruptForced);
        // Runs to tick 2500, where the check finds the stay over, counts one attempt and
        // relaunches the theft job despite the 5000-tick wait.
        Tick(2500 - Find.TickManager.TicksGame);
        Assert.Equal(1, Record(thief).theftAttempts);
        Assert.Equal(StA_JobDefOf.StA_TheftSaboteur, thief.CurJobDef);
    }

    [Fact]
    public void Save_and_load_keep_records_declines_join_letter_and_reveal_flag()
    {
        Pawn guest = Debug("Spawn invited guest");
        Pawn visitor = Debug("Spawn visitor (normal)");
        Comp.AddDeclined(visitor);
        Record(guest).satisfactionScore = 77f;
        Pawn thief = Debug("Spawn saboteur (Theft)");
        Comp.TriggerTheft(Record(thief));
        // Lets the theft run until its first letter appears, at most 100 ticks, so the driver's
        // revealed flag is set before saving.
        for (int i = 0; i < 100 && !Find.LetterStack.letters.Any(); i++) Tick(1);
        // A hand-built join letter checks that references to the guest and to a faction survive
        // the round trip.
        var letter = new ChoiceLetter_StA_JoinRequest { joiner = guest, originalFaction = visitor.Faction, def = StA_DefOf.StA_VisitorJoinRequest };
        Find.LetterStack.ReceiveLetter(letter);
        var driver = (JobDriver_StA_TheftSaboteur)thief.jobs.curDriver;
        string file = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(file);
        // Saves to a temporary file and loads it back into the same running game.
        GameDataSaveLoader.LoadGame(file);

        Assert.Equal(77f, Record(guest).satisfactionScore);
        Assert.True(Comp.HasDeclined(visitor));
        var loaded = Assert.IsType<ChoiceLetter_StA_JoinRequest>(Find.LetterStack.letters.Last());
        // The letter comes back as a new object that still points at the very same pawn and
        // faction.
        Assert.NotSame(letter, loaded);
        Assert.Same(guest, loaded.joiner);
        Assert.Same(visitor.Faction, loaded.originalFaction);
        Assert.NotSame(driver, thief.jobs.curDriver);
        // The job driver is rebuilt by loading yet keeps its revealed flag, read through Traverse.
        Assert.True(Traverse.Create(thief.jobs.curDriver).Field<bool>("revealed").Value);
    }

    [Fact]
    public void Dev_mode_spawns_visitors_and_saboteurs_of_each_kind()
    {
        Assert.NotEqual(Faction.OfPlayer, Debug("Spawn visitor (normal)").Faction);
        Assert.Equal(TemporaryVisitorOutcome.EvaluateJoin, Record(Debug("Spawn invited guest")).outcome);
        Assert.Equal(SaboteurBehavior.Theft, Record(Debug("Spawn saboteur (Theft)")).saboteurBehavior);
        Assert.Equal(SaboteurBehavior.Arson, Record(Debug("Spawn saboteur (Arson)")).saboteurBehavior);
        Assert.Equal(SaboteurBehavior.NightAttack, Record(Debug("Spawn saboteur (Night Attack)")).saboteurBehavior);
        // Eight Dev Mode actions in all: the five spawners above and the three saboteur triggers
        // used by other tests.
        Assert.Equal(8, DebugTools.Labels.Count());
    }

    [Fact]
    public void Accept_chance_rises_with_social_and_goodwill_within_bounds()
    {
        Pawn ada = Named("Ada"), visitor = Debug("Spawn visitor (normal)");
        ada.skills.GetSkill(SkillDefOf.Social).Level = 0;
        SetGoodwill(visitor.Faction, 0);
        // Social 0 and goodwill 0 give 0.25, social 10 with goodwill 40 gives 0.75, goodwill 100
        // reaches the cap of 1, and goodwill -70 with social 0 falls to the floor of 0.
        Assert.Equal(0.25f, FloatMenuOptionProvider_InviteVisitor.AcceptChance(ada, visitor), 3);
        ada.skills.GetSkill(SkillDefOf.Social).Level = 10;
        SetGoodwill(visitor.Faction, 40);
        Assert.Equal(0.75f, FloatMenuOptionProvider_InviteVisitor.AcceptChance(ada, visitor), 3);
        SetGoodwill(visitor.Faction, 100);
        Assert.Equal(1f, FloatMenuOptionProvider_InviteVisitor.AcceptChance(ada, visitor));
        SetGoodwill(visitor.Faction, -70);
        ada.skills.GetSkill(SkillDefOf.Social).Level = 0;
        Assert.Equal(0f, FloatMenuOptionProvider_InviteVisitor.AcceptChance(ada, visitor));
    }

    [Fact]
    public void Menu_offers_nothing_for_colonists_or_hostiles_and_only_leave_for_guests()
    {
        Pawn ada = Named("Ada"), visitor = Debug("Spawn visitor (normal)");
        // A fellow colonist gets no options at all.
        Assert.Empty(FloatMenuMakerMap.GetOptions(ada, Named("Bram")));
        // A visitor gets two options, the first carrying its chance in the label.
        Assert.Equal(2, FloatMenuMakerMap.GetOptions(ada, visitor).Count);
        Assert.Contains("chance", FloatMenuMakerMap.GetOptions(ada, visitor)[0].Label);
        SetGoodwill(visitor.Faction, -80);
        Assert.Empty(FloatMenuMakerMap.GetOptions(ada, visitor));
        Pawn guest = Debug("Spawn invited guest");
        // An invited guest is offered only the request to leave.
        Assert.StartsWith("Ask", FloatMenuMakerMap.GetOptions(ada, guest).Single().Label);
    }
}
