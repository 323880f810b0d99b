/*
 * Checks that a captive's record and the bed roles come back after save and load through a JSON
 * sidecar beside the save, that a sidecar of another version or none at all leaves defaults, that
 * escaping and awake captives carry on correctly, that the runtime decs exist before any load, and
 * that settings last into the next start. Most tests run in this process through Play. Where a
 * fresh mod start is needed, Child runs Example.dll as its own dotnet process with its own TMPDIR,
 * writes the commands to its input and reads all it prints. Save files and settings sit under
 * Path.GetTempPath().
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using AshChains;
using Dec;
using Xunit;

namespace ChainsOfAsh.Tests
{
    public class SaveTests
    {
        // A cell with two beds and a hostile inside it, a colonist outside.
        const string Cell = ",,,,,,,,,,,,\n,#########,,\n,#B..H..B#,,\n,#.......#,,\n,####+####,,\n,,,,,,,,,,,,\n,,,C,,,,,,,,\n,,,,,,,,,,,,\n";

        /// <summary>
        /// The savetests- prefix keeps each test's save files apart in the temp folder.
        /// </summary>
        static string SavePath(string name) => Path.Combine(Path.GetTempPath(), "savetests-" + name);

        /// <summary>
        /// Single throws unless exactly one captive exists, so each test here holds only one.
        /// </summary>
        static Human Captive() => CaptiveState.All.OfType<Human>().Single();

        /// <summary>Runs the example in a child process (the mod starts once per process) with its own temp folder.</summary>
        static string Child(string args, string temp, params string[] lines)
        {
            // The child's temp folder must exist before the child sets up its log and settings in
            // it.
            Directory.CreateDirectory(temp);
            var psi = new ProcessStartInfo("dotnet", "Example.dll " + args)
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["TMPDIR"] = temp;
            using var p = Process.Start(psi)!;
            // quit is appended so the child exits and ReadToEnd can return.
            foreach (var l in lines.Append("quit")) p.StandardInput.WriteLine(l);
            // All output is read before WaitForExit so the child cannot stall on a full output
            // pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>A captive in a prison cell, her record given other values than the defaults; then saved.</summary>
        static (Human, CaptiveRecord) CaptureAndSave(string path)
        {
            Play.NewGame(Cell);
            Play.Do("open Bed#1 Bed", "click Role_Prisoner", "dev Down nearest hostile", "dev Capture nearest downed");
            var h = Captive();
            Play.Do("select " + h.Name.ShortName, "dev Break SELECTED");
            CaptiveState.SetMode(h, PrisonerMode.Interrogate);
            CaptiveState.RecordOf(h)!.Trauma = 12;
            // Twenty ticks pass before saving, and the save must report that the canary appearance
            // check passed.
            string saved = Play.Do("tick 20", "save " + path);
            Assert.Contains("[canary] appearance OK", saved);
            return (h, CaptiveState.RecordOf(h)!);
        }

        [Fact]
        public void SaveAndLoadBringBackTheCaptiveRecordAndTheBedRoles()
        {
            string path = SavePath("roundtrip");
            var (before, rec) = CaptureAndSave(path);
            // The sidecar is the save path with .renrimex.chains.json added, written as version 1.
            Assert.Contains("\"Version\":1", File.ReadAllText(path + ".renrimex.chains.json"));

            string load = Play.Do("load " + path);
            // The pre-load guard makes the runtime decs before the sidecar is handed on.
            Assert.True(load.IndexOf("[decs] (pre-load) runtime decs ready") < load.IndexOf("[load] staged 1 captive record(s)"));
            // The staged records are checked only after some ticks of the loaded game.
            Play.Do("tick 15");

            var after = Captive();
            // The loaded captive is a new object, so the record is compared by its values.
            Assert.NotSame(before, after);
            var back = CaptiveState.RecordOf(after)!;
            Assert.Equal((rec.Resistance, PrisonerMode.Interrogate, "Hostiles", 12f, rec.CapturedAt),
                         (back.Resistance, back.ModeEnum, back.OriginFaction, back.Trauma, back.CapturedAt));
            Assert.Equal(10f, back.Resistance);
            // Every bed on the map comes back with the Prisoner role.
            Assert.All(BedRoles.AllBeds(), b => Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(b)));
        }

        [Fact]
        public void ASidecarOfAnotherVersionOrNoneLeavesDefaults()
        {
            string path = SavePath("version");
            CaptureAndSave(path);
            string side = path + ".renrimex.chains.json";
            // Only the version number is changed, so the rest of the sidecar still parses.
            File.WriteAllText(side, File.ReadAllText(side).Replace("\"Version\":1", "\"Version\":2"));
            string log = Play.Do("load " + path, "tick 15");
            Assert.Contains("[load] sidecar v2 != v1 — ignoring (captives get defaults)", log);
            var rec = CaptiveState.RecordOf(Captive())!;
            // A rejected sidecar gives the defaults: resistance 20, Hold, no trauma, a capture
            // time of zero, and beds back in the Colonist role.
            Assert.Equal((20f, PrisonerMode.Hold, 0f, 0d), (rec.Resistance, rec.ModeEnum, rec.Trauma, rec.CapturedAt));
            Assert.All(BedRoles.AllBeds(), b => Assert.Equal(BedRole.Colonist, BedRoles.RoleOf(b)));

            File.Delete(side);
            log = Play.Do("load " + path, "tick 15");
            // With no sidecar at all the load prints no [load] line, and resistance is still the
            // default 20.
            Assert.DoesNotContain("[load]", log);
            Assert.Equal(20f, CaptiveState.ResistanceOf(Captive()));
        }

        [Fact]
        public void AnEscapeeCarriesOnRunningAfterALoad()
        {
            Play.NewGame();
            Play.Do("dev Down nearest hostile", "dev Capture nearest downed");
            // Healing, skipping the knockout and waking her sets her escaping within three ticks,
            // and the game is saved mid-escape.
            Play.Do("select " + Captive().Name.ShortName, "dev Heal SELECTED", "dev Skip knockout", "dev Wake SELECTED");
            Assert.Contains("ESCAPING", Play.Do("tick 3"));
            string path = SavePath("escape");
            Play.Do("save " + path);
            Assert.Contains("re-adopted", Play.Do("load " + path, "tick"));
        }

        [Fact]
        public void AwakeCaptivesStayInTheirCellAfterALoad()
        {
            Play.NewGame(Cell);
            Play.Do("open Bed#1 Bed", "click Role_Prisoner", "dev Down nearest hostile", "dev Capture nearest downed");
            Play.Do("select " + Captive().Name.ShortName, "dev Heal SELECTED", "dev Wake SELECTED", "tick 30");
            string path = SavePath("awake");
            Play.Do("save " + path, "load " + path);
            Assert.DoesNotContain("ESCAPING", Play.Do("tick 40"));
            // Rows 2 and 3 of Cell are the inside of the cell, so she has stayed put after the
            // load.
            Assert.InRange(Captive().PositionWorld.ToMapSpace().Z, 2, 3);
        }

        [Fact]
        public void RuntimeDecsExistBeforeAnySaveLoads()
        {
            Assert.Contains("[decs] (decs-ready) runtime decs ready", Play.NewGame());
            Assert.NotNull(Database<FactionDec>.Get(CaptiveFaction.DecName));
            Assert.NotNull(Database<FactionDec>.Get(CaptiveDevCommands.HostileDecName));
            Assert.Equal("Warden", Database<WorkCategoryDec>.Get(WardenWork.CategoryName)?.Label);
            Assert.NotNull(Database<TaskDec>.Get(WardenWork.FeedTaskName));
            Assert.NotNull(Database<DamageTypeDec>.Get(TortureDamage.DecName));
            Assert.NotNull(Database<DamageTypeDec>.Get(MalnutritionDamage.DecName));
            // Exactly five alert decs have names starting with Ash.
            Assert.Equal(5, Database<AlertDec>.List.Count(a => a.DecName.StartsWith("Ash")));
        }

        [Fact]
        public void TheKnockoutSettingTakesAtOnceAndIsKeptForTheNextStart()
        {
            Play.NewGame();
            try
            {
                // The new value is in ChainsTunables at once, without a restart.
                Assert.Contains("incap_days = 5", Play.Do("set incap_days 5"));
                Assert.Equal(5, ChainsTunables.IncapDays);
                string temp = Path.Combine(Path.GetTempPath(), "savetests-next");
                Directory.CreateDirectory(temp);
                // The child gets a copy of this process's settings file, so printing 5 shows the
                // setting is read at start.
                File.Copy(Path.Combine(Path.GetTempPath(), "renrimex.chains.settings.json"),
                          Path.Combine(temp, "renrimex.chains.settings.json"), true);
                Assert.Contains("incap_days = 5", Child("", temp, "set"));
            }
            finally { Play.Do("set incap_days 3"); }
        }

        [Fact]
        public void TheLoaderRouteStartsTheModAndTheJobsWork()
        {
            string temp = Path.Combine(Path.GetTempPath(), "savetests-loader");
            string o = Child("--dev --loader", temp, "set incap_days 4", "dev Down nearest hostile", "dev Capture nearest downed",
                             "save " + Path.Combine(temp, "s"), "load " + Path.Combine(temp, "s"), "tick");
            // The child is started with --dev --loader, so this test runs through the loader route
            // rather than the native start.
            Assert.Contains("initialising through the RenriMex loader", o);
            Assert.DoesNotContain("the loader gave no", o);
            Assert.Contains("incap_days = 4", o);
            Assert.Contains("captured", o);
            // Under the loader the sidecar appears as s.loader.renrimex.chains.json.
            Assert.True(File.Exists(Path.Combine(temp, "s.loader.renrimex.chains.json")));
            Assert.Contains("[rehydrate] restored record", o);
        }
    }
}
