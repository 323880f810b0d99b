/*
 * Checks that wardens feed captives and work on them, using a cell that holds the captive Mara
 * with Tomas outside. Captive builds each scene and seeds Godot's random numbers with GD.Seed, so
 * chance results repeat from run to run. Tests move time forward with tick and hours, set needs,
 * time, record fields and tunables directly, and read log lines, positions, health and interaction
 * times.
 */
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using AshChains;
using Godot;
using Xunit;

namespace ChainsOfAsh.Tests
{
    /// <summary>Jobs 8 and 9: wardens feed captives and work on them (recruit, interrogate, torture).</summary>
    public class WardenTests
    {
        // A cell (bed, a table with a chair beside it, a door) holding the hostile Mara; Tomas and rations outside.
        const string Map = ",,,,,,,,,\n,#######,\n,#B....#,\n,#.H.Th#,\n,#.....#,\n,###+###,\n,,,,,,,,,\n,,C,,F,,,\n,,,,,,,,,\n";

        /// <summary>
        /// Single throws unless exactly one spawned human has the name.
        /// </summary>
        static Human Pawn(string n) => World.Active.ActiveMap.GetSpawnedEntities<Human>().Single(h => h.Name.ShortName == n);
        static float Food(Human h) => h.Needs.GetNormalizedValue(NeedDecOf.Food);

        /// <summary>A new game with Mara captured in the cell (selected), on her feet when asked.</summary>
        static Human Captive(bool awake)
        {
            Play.NewGame(Map);
            // The seed is set after the new game and before the capture.
            GD.Seed(1);
            Play.Do("dev Down nearest hostile", "dev Capture nearest downed", "select Mara");
            // Five ticks after healing and waking give her time to be on her feet.
            if (awake) Play.Do("dev Heal SELECTED", "dev Wake SELECTED", "tick 5");
            return Pawn("Mara");
        }

        [Fact]
        public void DownedCaptiveIsFedByHandByAWardenAfterAWait()
        {
            var mara = Captive(awake: false);
            Assert.Contains("Warden: 4", Play.Do("open Tomas Jobs"));
            // At priority 0 Tomas claims no feeding in thirty ticks, though the feed census still
            // runs.
            var off = Play.Do("priority Tomas Warden 0", "dev Empty SELECTED", "tick 30");
            Assert.DoesNotContain("claimed feeding", off);
            Assert.Contains("[feed-census]", off);
            // Back at priority 4 he fetches rations but has not finished feeding her within a
            // hundred ticks.
            var fetch = Play.Do("priority Tomas Warden 4", "tick 100");
            Assert.Contains("Tomas picked up 3x", fetch);
            Assert.DoesNotContain("fed Mara", fetch); // 0.9 nutrition: 1350 s at her side
            Assert.Contains("Tomas fed Mara (+0.90 nutrition)", Play.Do("tick 100"));
            // She gains 0.9 from empty, so she ends just under 0.9.
            Assert.InRange(Food(mara), 0.88f, 0.9f);
        }

        [Fact]
        public void WalkingCaptiveGetsTheMealSetDownInTheCellAndEatsItAtTheChair()
        {
            var mara = Captive(awake: true);
            string log = Play.Do("dev Empty SELECTED");
            bool sat = false;
            // Each of sixty single ticks checks that she stays inside the cell, and notes whether
            // she ever eats at the chair at (6,3).
            for (int i = 0; i < 60; i++)
            {
                log += Play.Do("tick");
                var t = mara.PositionWorld.ToMapSpace();
                Assert.True(t.X is >= 2 and <= 6 && t.Z is >= 2 and <= 4, "left the cell: " + t);
                sat |= mara.ActiveTask is TaskEat && t.X == 6 && t.Z == 3;
            }
            Assert.Contains("Tomas put a meal down for Mara", log);
            Assert.True(sat);
            Assert.InRange(Food(mara), 0.88f, 0.9f);
        }

        [Fact]
        public void AWardenWhoGoesToEatGivesTheCaptiveBack()
        {
            Captive(awake: false);
            // An empty captive is claimed by Tomas on the next tick.
            Assert.Contains("Tomas claimed", Play.Do("dev Empty SELECTED", "tick"));
            // Too hungry to claim a feed run (0.42) yet hungry enough to eat: he eats, then feeds.
            Pawn("Tomas").Needs.SetNormalizedValue(NeedDecOf.Food, 0.4f);
            Assert.Contains("aborted (warden went to eat — captive back on the board)", Play.Do("tick 10"));
            // After eating he claims the feeding again, and his food is above the 0.42 claim
            // limit.
            Assert.Contains("Tomas claimed", Play.Do("tick 60"));
            Assert.True(Food(Pawn("Tomas")) > 0.42f);
        }

        [Fact]
        public void CaptivesAreFedUpTo95PercentOnlyInTheEvening()
        {
            var mara = Captive(awake: true);
            // At 0.8 food she is not fed during the day.
            mara.Needs.SetNormalizedValue(NeedDecOf.Food, 0.8f);
            Assert.DoesNotContain("claimed feeding", Play.Do("tick 20"));
            // Total seconds of 17 × 3600 = 61200 put the clock at 17:00, evening, and only then is
            // the feeding claimed.
            World.Active.Time.SetTotalSeconds(17 * 3600);
            Assert.Contains("Tomas claimed feeding of Mara", Play.Do("tick 20"));
        }

        [Fact]
        public void RecruitVisitEveryEightHoursWearsResistanceDown()
        {
            var mara = Captive(awake: true);
            // Recruit mode brings a visit within sixty ticks; the amount is read from the log
            // line.
            var first = Play.Do("open Mara Prisoner", "click Mode_Recruit", "tick 60");
            var m = System.Text.RegularExpressions.Regex.Match(first, @"\[coerce\] Tomas talked to Mara \(-(\d+\.\d\d) resistance\)");
            Assert.True(m.Success, first);
            // Parsing with the invariant culture matches the log's decimal point; resistance must
            // be 20 less that amount, to one decimal place.
            Assert.Equal(20f - float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), CaptiveState.ResistanceOf(mara), 1);
            // Seven hours bring no visit and two more bring one, matching visits every eight
            // hours.
            Assert.DoesNotContain("[coerce]", Play.Do("hours 7"));
            Assert.Contains("[coerce] Tomas talked to Mara", Play.Do("hours 2"));
        }

        [Fact]
        public void TraumaLetsLessOfASessionThroughAndZeroResistanceIsReadyToRecruit()
        {
            var mara = Captive(awake: true);
            var rec = CaptiveState.RecordOf(mara);
            // A trauma of 1 lets only half of a session through, and the 0.3 resistance still
            // reaches zero.
            rec.Trauma = 1f;
            rec.Resistance = 0.3f;
            var log = Play.Do("open Mara Prisoner", "click Mode_Recruit", "tick 60");
            Assert.Contains("(only 50% of", log);
            Assert.Contains("THEY ARE READY TO RECRUIT", log);
            Assert.Equal(0f, CaptiveState.ResistanceOf(mara));
        }

        [Fact]
        public void TortureSessionWoundsTheTorsoHardensAndPaysOutThroughADialog()
        {
            var mara = Captive(awake: true);
            var rec = CaptiveState.RecordOf(mara);
            float chance = ChainsTunables.TortureInfoChance;
            string log;
            try
            {
                // The chance is forced to 1 so the session always pays out, and restored in
                // finally because the tunables are shared by every test in this process.
                ChainsTunables.TortureInfoChance = 1f;
                GD.Seed(7);
                log = Play.Do("open Mara Prisoner", "click Mode_Torture", "tick 60");
            }
            finally { ChainsTunables.TortureInfoChance = chance; }
            Assert.Contains("Tomas tortured Mara (+6 resistance, +1.2 trauma, wounded) — THEY TALKED", log);
            // The session raises resistance from 20 by 6 to 26 and trauma from 0 to 1.2.
            Assert.Equal(26f, rec.Resistance, 1);
            Assert.Equal(1.2f, rec.Trauma, 2);
            var wound = ((ComplexHealthTracker)mara.Health).Injuries.Single();
            Assert.Equal(("Torso", "AshTorture", 6f), (wound.Part, wound.Type.DecName, wound.Severity));
            // After torture her next interaction is twenty-three to twenty-four hours away.
            Assert.InRange(mara.NextInteractionTime.TotalSeconds - World.Active.Time.TotalSeconds, 23 * 3600, 24 * 3600);
            Assert.Contains("They talked", Play.Do("dialogs"));
            Play.Do("confirm");
            // Confirming the dialog pays out either research progress or an expedition
            // destination.
            Assert.True(World.Active.ResearchManager.Progress > 0 || World.Active.ExpeditionManager.AvailableDestinations.Count > 0);
        }

        [Fact]
        public void TortureNeverTakesTheTorsoPastItsLimit()
        {
            var mara = Captive(awake: true);
            var health = (ComplexHealthTracker)mara.Health;
            // A torso injury of 34 plus a session's 6 would reach the torso's limit of 40, so the
            // session is refused and the one injury stays.
            health.Injuries.Add(new Injury { Part = "Torso", Severity = 34f });
            Assert.Contains("too badly hurt to survive more", Play.Do("open Mara Prisoner", "click Mode_Torture", "tick 60"));
            Assert.Single(health.Injuries);
        }

        [Fact]
        public void TheGamesOwnChatsNeverStartWithACaptive()
        {
            Captive(awake: true);
            // Over twenty ticks, no TaskTalk with Mara shows up in the show output.
            for (int i = 0; i < 20; i++)
                Assert.DoesNotContain("TaskTalk Mara", Play.Do("tick", "show"));
        }
    }
}
