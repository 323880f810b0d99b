/*
 * Drives the example through Play's typed commands to check a captive's whole course: the Prisoner
 * tab and panel, recruiting and releasing, execution from a bed or during a carry, blocked kills,
 * bleeding out and starving. Each test starts its own game, captures through dev commands, then
 * checks both the printed log or panel text and the state held by CaptiveState and the pawns. Some
 * tests set record or need values directly between commands to reach states the commands alone
 * would take long to reach. All tests share one mod start in this process and run one at a time.
 */
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using AshChains;
using Xunit;

namespace ChainsOfAsh.Tests
{
    /// <summary>The Prisoner tab, execution, and captives' needs and deaths (jobs 6, 7, 11).</summary>
    public class PrisonerTests
    {
        // Two colonists (Mara, Tomas), a hostile (Ines) and a hostile officer (Jonah), no food.
        const string Field = ",,,,,,,,,,,,\n,,,,C,,,C,,,,\n,,,,,,,,,,,,\n,,,,,H,,,,O,,\n,,,,,,,,,,,,\n";

        /// <summary>
        /// FirstOrDefault gives null when no spawned human has that short name.
        /// </summary>
        static Human Pawn(string name) => World.Active.ActiveMap.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Name.ShortName == name);

        /// <summary>
        /// Downs and captures whichever hostile is nearest, then takes the last entry of
        /// CaptiveState.All as the new captive; a second call therefore returns the second captive,
        /// as the officer test expects.
        /// </summary>
        static Human CaptureNearest()
        {
            Play.Do("dev Down nearest hostile", "dev Capture nearest downed");
            return CaptiveState.All.OfType<Human>().Last();
        }

        [Fact]
        public void PanelRecruitsABrokenCaptiveHealedAndCloses()
        {
            Play.NewGame(Field);
            var ines = CaptureNearest();
            // A colonist has no Prisoner tab; only the captive does.
            Assert.DoesNotContain("Prisoner", Play.Do("tabs Tomas"));
            Assert.Contains("Prisoner  [icon prisoner_chains.png]", Play.Do("tabs Ines"));
            var panel = Play.Do("open Ines Prisoner");
            // A fresh captive shows the default resistance of 20, is not yet broken and lies
            // unconscious from the knockout.
            foreach (var line in new[] { "Resistance: 20", "Trauma]", "Status] Not yet broken", "Health]", "Food] Food: 100%", "Warden]", "Activity] Unconscious" })
                Assert.Contains(line, panel);
            Assert.Contains("Mode_Ransom] Ransom (off) (disabled: Requires a later module)", panel);
            Assert.Contains("[button Apply] Hold — no action (disabled)", panel);
            // With Recruit picked but the captive not yet broken, Apply stays disabled and the
            // click is refused.
            Assert.Contains("cannot click Apply: disabled", Play.Do("click Mode_Recruit", "click Apply"));
            // Two Break commands are needed here before Apply goes through.
            Play.Do("select Ines", "dev Break SELECTED", "dev Break SELECTED");
            var after = Play.Do("click Apply");
            Assert.Contains("(no panel open)", after);
            // A successful recruit closes the panel, logs the release to the colony, clears the
            // captive status, moves her to the player faction and heals her fully.
            Assert.Contains("[release] Ines -> Colony", after);
            Assert.False(CaptiveState.IsCaptive(ines));
            Assert.Equal(FactionDecOf.Player, ines.Faction);
            Assert.Equal(1f, ines.Health.HealthRatio);
        }

        [Fact]
        public void PanelRefusesRecruitingAnOfficerAndReleasesToTheOriginOnlyWhenKnown()
        {
            Play.NewGame(Field);
            // The first capture takes the nearer hostile, Ines; the second takes the officer,
            // Jonah.
            CaptureNearest(); var jonah = CaptureNearest();
            Assert.Equal("Jonah", jonah.Name.ShortName);
            Assert.Contains("recruit refused — an officer", Play.Do("open Jonah Prisoner", "click Mode_Recruit"));
            // A refused recruit leaves the mode at Hold.
            Assert.Equal(PrisonerMode.Hold, CaptiveState.ModeOf(jonah));

            var origin = CaptiveState.RecordOf(jonah).OriginFaction;
            // With the origin faction cleared, Release is offered but disabled, and
            // ReleaseToOrigin returns false and keeps him captive.
            CaptiveState.RecordOf(jonah).OriginFaction = null;
            Assert.Contains("[button Apply] Release (origin unknown) (disabled)", Play.Do("click Mode_Release"));
            Assert.False(CaptiveState.ReleaseToOrigin(jonah));
            Assert.True(CaptiveState.IsCaptive(jonah));

            CaptiveState.RecordOf(jonah).OriginFaction = origin;
            // Release is still the picked mode, so once the origin is restored Apply releases him
            // back to the hostile faction.
            Assert.Contains("(no panel open)", Play.Do("click Apply"));
            Assert.False(CaptiveState.IsCaptive(jonah));
            Assert.Equal(FactionDecOf.Hostiles, jonah.Faction);
        }

        [Fact]
        public void ExecutionFromAPrisonerBedStepsOffSanctionsAndPurges()
        {
            Play.NewGame();
            // Bed#1 is given the Prisoner role first, so the carried captive has a bed to be laid
            // in.
            Play.Do("open Bed#1 Bed", "click Prisoner");
            var lena = CaptureNearest();
            Play.Do("order Mara Lena Carry", "tick 40");
            // Tomas's menu on the captive offers no direct execution; it is reached through the
            // bed.
            Assert.DoesNotContain("Execute Lena", Play.Do("menu Tomas Lena"));
            var bed = Assert.IsType<Bed>(World.Active.ActiveMap.GetSpawnedEntities<Bed>().Single(b => CaptiveState.OccupantOf(b) == lena));
            Play.Do("order Tomas Bed#2 Execute prisoner");
            var log = Play.Do("tick 40");
            Assert.Contains("[execute] Lena — execution sanctioned", log);
            Assert.True(lena.Health.IsDead);
            Assert.False(CaptiveState.AnyCaptives);
            // After the sanctioned execution the bed no longer lists an occupant and no captives
            // remain.
            Assert.Null(CaptiveState.OccupantOf(bed));
        }

        [Fact]
        public void ExecutingACarriedPrisonerCancelsTheCarry()
        {
            Play.NewGame();
            Play.Do("open Bed#1 Bed", "click Prisoner");
            var lena = CaptureNearest();
            // Twelve ticks into the carry Mara is still holding Lena, so the order targets the
            // carrier.
            Play.Do("order Mara Lena Carry", "tick 12");
            Assert.Contains("ordered: Execute carried prisoner", Play.Do("order Tomas Mara Execute carried"));
            Play.Do("tick 10");
            Assert.True(lena.Health.IsDead);
            Assert.False(CaptiveState.AnyCaptives);
        }

        [Fact]
        public void OtherKillsAreBlockedAStaleSanctionLapsesAndABleedOutIsLetThrough()
        {
            Play.NewGame(Field);
            var ines = CaptureNearest();
            // Four 12-point torso cuts pass the torso's 40: the kill is blocked.
            Play.Do("dev Make SELECTED", "dev Make SELECTED", "dev Make SELECTED", "dev Make SELECTED");
            Assert.False(ines.Health.IsDead);
            Assert.True(CaptiveState.IsCaptive(ines));
            // A sanction set with no execution following is dropped as stale on the next tick.
            CaptiveState.PrepareForVanillaExecute(ines);
            Assert.Contains("stale sanction cleared for Ines", Play.Do("tick"));
            Assert.False(CaptiveState.IsSanctioned(ines));
            // Dying of her wounds is not blocked the way a kill is; her death also ends the
            // captive status.
            Assert.Contains("[bleedout] ★ Ines has bled out", Play.Do("hours 5"));
            Assert.True(ines.Health.IsDead);
            Assert.False(CaptiveState.IsCaptive(ines));
        }

        [Fact]
        public void AnEmptyBellyInjuresEverySixHoursFeedingResetsAndAt72HoursTheCaptiveStarves()
        {
            Play.NewGame(Field);
            var ines = CaptureNearest();
            // Healing first means the only new injuries come from hunger.
            Play.Do("dev Heal SELECTED", "dev Empty SELECTED");
            var log = Play.Do("hours 7");
            // One starvation line in seven hours matches one injury per six hours on an empty
            // belly.
            Assert.Single(log.Split('\n'), l => l.Contains("[needs] Ines is starving — malnutrition worsens"));
            Assert.Contains("Food: 0% — STARVING (dies in 66h)", Play.Do("open Ines Prisoner"));
            Assert.True(CaptiveState.RecordOf(ines).Trauma > 0f);
            ines.Needs.SetNormalizedValue(NeedDecOf.Food, 0.5f);
            // The \r is stripped so the check for a line ending in \n holds on Windows line
            // endings as well.
            Assert.Contains("[text Food] Food: 50%\n", Play.Do("tick 60", "panel").Replace("\r", ""));
            // Any food resets the starvation counter to zero.
            Assert.Equal(0.0, CaptiveState.RecordOf(ines).StarveSeconds);

            Play.Do("dev SELECTED captive to brink");
            // From the brink, two more hours end in death by starvation.
            Assert.Contains("★ Ines has starved to death", Play.Do("hours 2"));
            Assert.True(ines.Health.IsDead);
            Assert.False(CaptiveState.IsCaptive(ines));
        }
    }
}
