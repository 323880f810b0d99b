/*
 * Tests the dev commands. They cover which captive the chains commands act on, where a hold carry
 * stands, which pawn capture picks, the drape nudges and panel card, the diagnosis copy, and the
 * dev file read on each tick. Most tests start from the default map through Play.NewGame. The hold
 * test uses its own small map with a single prisoner bed. Pawn uses Single, so the name must be
 * unique among spawned humans.
 */
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Worlds;
using AshChains;
using Godot;
using Xunit;

namespace ChainsOfAsh.Tests
{
    public class DevTests
    {
        static Human Pawn(string name) => World.Active.ActiveMap.GetSpawnedEntities<Human>().Single(h => h.Name.ShortName == name);

        [Fact]
        public void ChainsCommandsActOnTheSelectedCaptiveAndSaySoWhenThereIsNone()
        {
            Play.NewGame();
            // With no captive yet, the break command reports that it has nothing to act on.
            Assert.Contains("[dev] no captive to break", Play.Do("dev Break"));
            Assert.Contains("weapons CARRIED by pawns: 1", Play.Do("dev Spawn hostile (with weapon)", "dev Count weapons"));
            // Downing and capturing twice takes two hostiles, Lena and the armed one just spawned.
            Play.Do("dev Down nearest", "dev Capture nearest", "dev Down nearest", "dev Capture nearest");
            var lena = Pawn("Lena");
            var other = CaptiveState.All.Single(c => c != lena);
            // Selection wins over nearness: the far captive is broken twice and recruited, healed.
            Assert.Contains("Lena broken — ready to recruit", Play.Do("select Lena", "dev Break", "dev Break"));
            // Lena was selected, so both breaks went to her. The other captive's resistance is
            // still 20.
            Assert.Equal(20f, CaptiveState.ResistanceOf(other));
            Play.Do("dev Make SELECTED", "dev Recruit");
            Assert.Equal(FactionDecOf.Player, lena.Faction);
            // The recruited captive joins the player faction and is no longer downed.
            Assert.False(lena.Health.IsDowned);
            // The rest act on the captive nearest the colonists.
            Play.Do("dev Empty", "dev Place 10");
            // With nothing selected, Empty acts on the nearest captive and drops its food to 0.
            // Place 10 puts down a stack of 10 medicine.
            Assert.Equal(0f, ((Human)other).Needs.GetNormalizedValue(NeedDecOf.Food));
            Assert.Equal(10, World.Active.ActiveMap.GetSpawnedEntities<Item>().Single(i => i.Dec.DecName == "Medicine").StackCount);
            Assert.Contains("knockout floor lifted", Play.Do("dev Wake"));
            Assert.False(CaptiveState.StillIncapacitated(other, (ComplexHealthTracker)other.Health));
            Play.Do("dev Hold", "tick 3");
            Assert.True(CarryManager.IsCarrying(other));
            Play.Do("dev Clear carry");
            // Hold starts a carry of that captive, and Clear carry ends it.
            Assert.False(CarryManager.IsCarrying(other));
            Assert.Contains("bones → ", Play.Do("dev Skeleton"));
            // The skeleton command also writes aoa_skeleton.txt to the temp folder.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "aoa_skeleton.txt")));
        }

        [Fact]
        public void AHoldCarryWalksToTheTileBesideTheBedAndStandsThere()
        {
            // A walled cell with its prisoner bed at (3, 2) and a door at (3, 4). The colonist
            // stands below the door and the hostile further down.
            Play.NewGame(",,,,,,,\n,#####,\n,#.P.#,\n,#...#,\n,##+##,\n,,,C,,,\n,,,,,,,\n,H,,,,,\n");
            Play.Do("dev Down nearest hostile", "order Mara Tomas Capture", "tick 80");
            var mara = Pawn("Mara");
            mara.MoveTo(new Vector3I(3, 0, 3).ToWorldSpace()); // beside the bed, not on the tile the carry approaches from
            Play.Do("dev Hold", "tick 10");
            Assert.True(CarryManager.IsCarrying(Pawn("Tomas")));
            // The carrier ends up on (2, 2), beside the bed, and not on the tile she was moved to.
            Assert.Equal(new Vector3I(2, 0, 2), mara.PositionWorld.ToMapSpace());
        }

        [Fact]
        public void CaptureTakesTheDownedPawnBeforeANearerStandingOne()
        {
            Play.NewGame();
            // Only Lena is downed. The unarmed hostile spawned afterwards is still standing and is
            // not taken.
            Play.Do("dev Down nearest", "dev Spawn hostile (unarmed)", "dev Capture nearest");
            Assert.Equal(new Agent[] { Pawn("Lena") }, CaptiveState.All.ToArray());
        }

        [Fact]
        public void DrapeNudgesStepResetAndThePanelCardToggles()
        {
            Play.NewGame();
            Play.Do("dev Reset");
            while (CaptiveDevCommands.DrapeStepLabel() != "normal") Play.Do("dev Step");
            // At the normal step of 0.1 m, X moves from −0.2 to −0.1.
            Assert.Contains("pos=(-0.1, 1.06, 1.08)", Play.Do("dev Pos X +"));
            Assert.Contains("rotDeg=(-7, 180, 36)", Play.Do("dev Pos X -", "dev Rot Z (roll) +"));
            Assert.Contains("step = 0.5 m / 30°  (coarse)", Play.Do("dev Step"));
            // The tuple runs Reset first and only then reads the rotation offset.
            Assert.Equal(CarryVisualPatch.DefaultRotDeg, (Play.Do("dev Reset"), CarryVisualPatch.OffsetRotDeg).Item2);
            string a = Play.Do("dev ◈", "panel"), b = Play.Do("dev ◈", "panel");
            // Toggling twice shows the card after exactly one of the two toggles.
            Assert.NotEqual(a.Contains("== DrapeCard =="), b.Contains("== DrapeCard =="));
            // If the card was open after the first toggle, it is closed now, so it is toggled open
            // again before the click.
            if (a.Contains("== DrapeCard ==")) Play.Do("dev ◈");
            // The step is still coarse after Reset, so Y+ moves 1.06 up by 0.5 to 1.56.
            Assert.Contains("pos (-0.2, 1.56, 1.08)", Play.Do("click Y+"));
            // Resets the offsets so later tests start from the defaults.
            Play.Do("dev Reset");
        }

        [Fact]
        public void DiagnosisPutsEverySectionOnTheClipboard()
        {
            Play.NewGame();
            Play.Do("dev Down nearest", "dev Capture nearest", "cmd Copy prison diagnosis");
            string c = Play.Do("clipboard");
            foreach (var s in new[] { "Captives held --", "captives held: 1", "Wardens + hunger --", "captive Lena: Food", "Beds + rooms --",
                                      "health --", "Lena: pain=", "containment --", "escape gates --", "escape check for Lena" })
                Assert.Contains(s, c);
            // The clipboard holds only the diagnosis, without any dev log lines.
            Assert.DoesNotContain("[dev]", c);
        }

        [Fact]
        public void DevFileLineRunsOnTheNextTickAndIsConsumed()
        {
            Play.NewGame();
            string file = Path.Combine(Path.GetTempPath(), "ashchains.capturedev");
            File.WriteAllText(file, "cell\n");
            // The cell command types room A: the prisoner room with two beds.
            Assert.Contains("[capdev] prisoner bed: Prisoner room — 2 beds", Play.Do("tick"));
            // The line is consumed: the file is deleted once it has run.
            Assert.False(File.Exists(file));
            Assert.Equal(2, BedRoles.AllBeds().Count(b => BedRoles.RoleOf(b) == BedRole.Prisoner));
            File.WriteAllText(file, "capture Mara");
            // An unknown line prints the accepted words.
            Assert.Contains("[capdev] want \"cell\" or \"capture", Play.Do("tick"));
        }
    }
}
