/*
 * Tests capture from the pawn context menu and the carry that follows. Bed availability gates the
 * menu entries, and the tests then follow the capture through to the bed. They also cover the
 * carry's claim on a bed, its abort rules, and the shoulder pose. Helpers read the active map with
 * First, so the earliest match wins. BedAt looks only along row 3. Rifles counts loose weapons
 * plus armed humans, so a weapon that moves from a captive's hands to the floor leaves the total
 * unchanged. CaptiveOutside gives later tests a shared start: the left room typed as a prison and
 * a hostile captured where it fell.
 */
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Maps;
using Ascent.Worlds;
using AshChains;
using Godot;
using Xunit;

namespace ChainsOfAsh.Tests
{
    /// <summary>Capture, subdue and carry to prison from the context menu, and their looks (jobs 4, 5, 18).</summary>
    public class CaptureTests
    {
        /// <summary>
        /// First rather than Single, so an extra pawn with the same short name does not fail the
        /// lookup.
        /// </summary>
        static Human Pawn(string name) => World.Active.ActiveMap.GetSpawnedEntities<Human>().First(h => h.Name.ShortName == name);
        static Bed BedAt(int x) => World.Active.ActiveMap.GetSpawnedEntities<Bed>().First(b => b.PositionWorld.ToMapSpace() == new Vector3I(x, 0, 3));
        /// <summary>
        /// Counts a weapon in either place, so a weapon that is dropped or picked up leaves the sum
        /// the same.
        /// </summary>
        static int Rifles() => World.Active.ActiveMap.Entities.Count(e => e is Weapon && !e.IsDestroyed)
            + World.Active.ActiveMap.GetSpawnedEntities<Human>().Count(h => h.Inventory.PrimaryWeapon != null);

        /// <summary>The default map with its left room made a prison; a hostile downed and captured where it lies.</summary>
        static Human CaptiveOutside()
        {
            Play.NewGame();
            // The role button is clicked by its Role_ name. The capture happens where the hostile
            // lies, so the later carry still has to bring it to the bed.
            Play.Do("open Bed#1 Bed", "click Role_Prisoner", "dev Down nearest hostile", "dev Capture nearest downed");
            return Pawn("Lena");
        }

        [Fact]
        public void DownedArmedHostileIsCapturedDisarmedCarriedAndLaidInThePrisonerBed()
        {
            Play.NewGame();
            Play.Do("dev Spawn hostile (with weapon)", "dev Down nearest hostile");
            var h = World.Active.ActiveMap.GetSpawnedEntities<Human>().Single(x => x.Health.IsDowned);
            string name = h.Name.ShortName;
            int rifles = Rifles();
            // No prisoner bed exists yet, so the capture entry is shown but disabled with its
            // reason.
            Assert.Contains($"Capture {name} (needs a free prisoner bed) (disabled)", Play.Do($"menu Mara {name}"));
            Assert.DoesNotMatch("(Subdue|Capture) Jonah", Play.Do("menu Mara Jonah"));
            Play.Do("open Bed#1 Bed", "click Role_Prisoner");
            // Clearing the played sounds means the chain-rattle check below only sees sounds made
            // by this capture.
            AudioManager.Played.Clear();
            Play.Do($"order Mara {name} Capture");
            var log = Play.Do("tick 60");
            Assert.Contains($"[capture] Mara reached {name} and took them prisoner", log);
            Assert.Contains($"[bed] {h} laid in", log);
            Assert.Equal(CaptiveFaction.Get(), h.Faction);
            Assert.Null(h.Inventory.PrimaryWeapon);
            // The captive is disarmed, yet the rifle count is unchanged: the weapon still exists
            // and is not destroyed.
            Assert.Equal(rifles, Rifles());
            Assert.Contains(AudioManager.Played, p => p.StartsWith("chain_rattle"));
            // The captive lies in the bed at column 10 of row 3, which Bed#1 typed as a prisoner
            // bed.
            Assert.Same(h, CaptiveState.OccupantOf(BedAt(10)));
            Assert.False(CarryManager.IsCarrying(h));
        }

        [Fact]
        public void ACaptureIntoASmallCellIsCarriedInsideBeforeItIsLaidInTheBed()
        {
            // The door touches the approach tile beside the bed.
            Play.NewGame(",,,,,,,,,,\n,,#####,,,\n,,#B..#,,,\n,,#...#,,,\n,,##+##,,,\n,,,,,,,,,,\n,,,,C,,,,,\n,,,,,,,,,,\n,,,,H,,,,,\n,,,,,,,,,,\n");
            Play.Do("open Bed#1 Bed", "click Prisoner", "dev Down nearest hostile", "order Mara Tomas Capture");
            // Thirty-four ticks is enough for the carry to bring Tomas in through the door and lay
            // him in the bed.
            var log = Play.Do("tick 34");
            Assert.DoesNotContain("refusing to place", log);
            Assert.Contains("[bed] Tomas laid in single bed", log);
            Assert.Same(Pawn("Tomas"), CaptiveState.OccupantOf(World.Active.ActiveMap.GetSpawnedEntities<Bed>().Single()));
        }

        [Fact]
        public void FailedSubdueTurnsTheTargetOnTheColonistAndLocksTheOrder()
        {
            Play.NewGame();
            Play.Do("open Bed#1 Bed", "click Role_Prisoner", "dev Wound nearest hostile");
            var lena = Pawn("Lena");
            Assert.Contains("Subdue Lena", Play.Do("menu Mara Lena"));
            // Seed 8 fixes the random grab roll so that it fails here.
            GD.Seed(8);
            Play.Do("order Mara Lena Subdue");
            string log = "";
            // Ticks at most 20 times until the grab is logged. Only that last tick's log is kept
            // for the checks.
            for (int i = 0; i < 20 && !log.Contains("grabs at"); i++) log = Play.Do("tick");
            // The log gives both sides' scores, the chance as a percent, and the outcome.
            Assert.Matches(@"Mara grabs at Lena: \d+\.\d vs \d+\.\d ⇒ \d+% … FAILED", log);
            Assert.Contains("[carry] aborted (subdue failed", log);
            Assert.False(CaptiveState.IsCaptive(lena));
            // The failed grab turns Lena against the colonist, so the subdue entry stays locked
            // while she fights.
            Assert.IsType<TaskFight>(lena.ActiveTask);
            Assert.Contains("Subdue Lena (they're fighting back — put them down first) (disabled)", Play.Do("menu Mara Lena"));
        }

        [Fact]
        public void CarryToPrisonClaimsTheBedReissuesWhenIdledAndAbortsOnAForeignOrderOrDraft()
        {
            var lena = CaptiveOutside();
            var mara = Pawn("Mara");
            Play.Do("order Mara Lena Carry to prison");
            // The order claims the prisoner bed at once, before the carrier has even reached the
            // captive.
            Assert.False(RoomQuery.IsFree(BedAt(10)));
            Play.Do("tick 12");
            Assert.Same(lena, CarryManager.CarriedBy(mara));
            mara.ClearAllTasks();   // the game idles the carrier
            // The carry job notices its carrier has gone idle and gives the order again on the
            // next tick.
            Assert.Contains("-> re-issue", Play.Do("tick"));
            Assert.True(CarryManager.IsCarrying(lena));
            var log = Play.Do("order Mara Jonah Attack", "tick");
            // An order from the player on another target counts as an override and ends the carry.
            Assert.Contains("ABORT (real override)", log);
            Assert.False(CarryManager.IsCarrying(lena));
            Assert.True(RoomQuery.IsFree(BedAt(10)));
            // After the abort, the captive's visual root is back at the captive's own position,
            // not on the carrier's shoulder.
            Assert.Equal(lena.PositionWorld, CarryVisualPatch.GetCarrierRoot(lena).GlobalTransform.Origin);
            Play.Do("order Mara Lena Carry to prison", "tick 3");
            mara.Combat.IsDrafted = true;
            // Drafting the carrier also ends the carry. Mara is undrafted afterwards so later
            // steps start from a normal state.
            Assert.Contains("carrier reassigned by player", Play.Do("tick"));
            Assert.False(CarryManager.IsCarrying(lena));
            mara.Combat.IsDrafted = false;
        }

        [Fact]
        public void CarriedCaptiveRidesTheShoulderDrapedWobblingWithTheCameraThenLiesDown()
        {
            var lena = CaptiveOutside();
            var mara = Pawn("Mara");
            var dev = Path.Combine(Path.GetTempPath(), "ashchains.capturedev");
            // Each line written to the dev file is run and consumed on the next tick, so the file
            // is rewritten before each command.
            File.WriteAllText(dev, "wobble on"); Play.Do("tick");
            File.WriteAllText(dev, "camfollow 0.5"); Play.Do("tick");
            try
            {
                Play.Do("order Mara Lena Carry to prison", "tick 14");
                Assert.Same(lena, CarryManager.CarriedBy(mara));
                var root = CarryVisualPatch.GetCarrierRoot(mara).GlobalTransform;
                var node = CarryVisualPatch.GetCarrierRoot(lena).GlobalTransform;
                // The expected shoulder spot is the carrier's orthonormalized transform times the
                // default offset. The offset's rotation is converted from degrees to radians by
                // π/180.
                var shoulder = root.Orthonormalized() * new Transform3D(Basis.FromEuler(CarryVisualPatch.DefaultRotDeg * (Mathf.Pi / 180f)), CarryVisualPatch.DefaultPos);
                Assert.True(node.Origin.DistanceTo(shoulder.Origin) < 0.01f);
                Assert.True(node.Basis.Y.DistanceTo(shoulder.Basis.Y) > 0.01f);   // the wobble sways it
                Assert.Equal(root.Origin, CameraManager.Position);
                Assert.Equal(0.5f, CameraManager.Zoom);
                var skel = DrapePosePatch.GetSkeleton(lena);
                Assert.NotEmpty(DrapePosePatch.Pose);
                foreach (var kv in DrapePosePatch.Pose)
                {
                    var q = skel.GetBonePoseRotation(skel.FindBone(kv.Key));
                    // The absolute dot product of two unit quaternions is near 1 when they give
                    // the same rotation. Taking the absolute value accepts q and −q, which are the
                    // same rotation.
                    Assert.True(System.Math.Abs(q.X * kv.Value.X + q.Y * kv.Value.Y + q.Z * kv.Value.Z + q.W * kv.Value.W) > 0.999f, kv.Key);
                }
                Assert.Equal(CaptiveColor.Orange, lena.NamePlate.Modulate);
                Assert.Equal(CaptiveColor.Orange, lena.HealthBar.FillColor);
                // Forty more ticks end the carry. The captive's root then returns to its own
                // position and the captive lies in the bed at column 10.
                Play.Do("tick 40");
                Assert.False(CarryManager.IsCarrying(lena));
                Assert.Equal(lena.PositionWorld, CarryVisualPatch.GetCarrierRoot(lena).GlobalTransform.Origin);
                Assert.Same(lena, CaptiveState.OccupantOf(BedAt(10)));
            }
            finally { CarryWobble.Enabled = false; CarryVisualPatch.CamFollowZoom = 0f; }
        }
    }
}
