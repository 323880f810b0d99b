/*
 * Tests confinement and escape. Cell, Split and Yard are maps of a closed cell, a cell split by
 * tables, and an open yard with a weapon and ammo. CaptureAndWake captures the hostile where it
 * stands and skips the knockout, so the escape and wander logic runs from the next tick on.
 * Captive uses Single over the captive humans, so each test expects exactly one captive. Tests
 * that damage the captive's limbs check where pain keeps it down and when an escapee can be
 * captured again.
 */
using System.Collections.Generic;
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
    /// <summary>Jobs 10 and 12: confinement in the cell, and escape when the cell is open.</summary>
    public class EscapeTests
    {
        // A walled cell without a door; the colonist is outside.
        const string Cell = ",,,,,,,,,,\n,#######,,\n,#.H...#,C\n,#.....#,,\n,#######,,\n,,,,,,,,,,\n";
        // A cell split by tables: the right half is only reached through the doors and the yard.
        const string Split = ",,,,,,,,,,,,\n,#########,,\n,#.H.T...#,,\n,+...T...+,,\n,#...T...#,,\n,#########,,\n,,,,,,,,,,C,\n";
        // Left outside, with a rifle and its ammo in reach.
        const string Yard = ",,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n,,,,,,H,,W,,A,,,,,\n"
                          + ",,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n";

        /// <summary>
        /// Single throws if there are no captives or more than one.
        /// </summary>
        static Human Captive() => CaptiveState.All.OfType<Human>().Single();
        static Vector3I Tile(Entity e) => e.PositionWorld.ToMapSpace();
        /// <summary>
        /// The cast throws if the pawn's health is not the complex tracker, which the pain checks
        /// need.
        /// </summary>
        static ComplexHealthTracker Hp(Human h) => (ComplexHealthTracker)h.Health;

        /// <summary>Captured standing (the hostile captured where it stands), then woken past the floor.</summary>
        static Human CaptureAndWake(string map)
        {
            Play.NewGame(map);
            // Skipping the knockout lets the captive act on the next tick, with no waiting for the
            // incapacitation days.
            Play.Do("dev Capture nearest downed", "dev Skip knockout");
            return Captive();
        }

        [Fact]
        public void CaptiveStaysDownForTheKnockoutDaysThenComesRoundOnAWalkableTileOfTheCell()
        {
            Play.NewGame(Cell);
            try
            {
                // Shortens the knockout to one day. The finally block sets it back to 3 so other
                // tests see the usual value.
                Play.Do("set incap_days 1", "dev Capture nearest downed", "tick");
                var c = Captive();
                var room = RoomQuery.RoomAt(c.Map, Tile(c));
                Assert.Equal(0f, Hp(c).Pain);
                Assert.True(c.Health.IsDowned);
                // Twenty-three hours is still less than the one-day knockout, so the captive stays
                // down.
                Assert.DoesNotContain("has come round", Play.Do("hours 23"));
                Assert.IsType<TaskIncapacitated>(c.ActiveTask);

                c.Mental.StartMentalState(MentalStateDecOf.Surrendered);
                // Two more hours make 25, past the one day. The captive comes round and the
                // started mental state is cleared.
                var log = Play.Do("hours 2");
                Assert.Contains("cleared a mental state on", log);
                Assert.False(c.Mental.InMentalState);
                Assert.Contains(c.Name.ShortName + " has come round", log);
                Assert.False(c.Health.IsDowned);
                // The captive wakes on a walkable tile of the room it was held in.
                Assert.True(room.Contains(Tile(c)) && CarryManager.Walkable(c.Map, Tile(c)));

                // Past the floor, pain at the recovery line (0.87) holds them down though the game's own rule would not.
                var blunt = Dec.Database<DamageTypeDec>.Get("Blunt");
                foreach (var arm in new[] { "LeftArm", "RightArm" })
                    c.Health.Damage(new DamageData { Amount = 29f, Type = blunt, HitPart = arm });
                Assert.InRange(Hp(c).Pain, ChainsTunables.RecoveredPainBelow, 0.879f);
                Assert.True(c.Health.IsDowned);
            }
            finally { Play.Do("set incap_days 3"); }
        }

        [Fact]
        public void WanderHopsOnlyToTilesWhosePathStaysInsideTheRoom()
        {
            var c = CaptureAndWake(Split);
            var seen = new HashSet<Vector3I>();
            // Over 150 ticks, every tile the captive stands on is recorded.
            for (int i = 0; i < 150; i++)
            {
                Play.Do("tick");
                seen.Add(Tile(c));
            }
            Assert.True(seen.Count > 2, "the captive never wandered");
            // Only the left half (x 2..4): the rest of the room is reached only through a door.
            Assert.All(seen, t => Assert.True(t.X >= 2 && t.X <= 4 && t.Z >= 2 && t.Z <= 4, "left the half-cell at " + t));
            Assert.True(CaptiveState.IsCaptive(c));
        }

        [Fact]
        public void CaptiveLeftOutsideArmsTakesAmmoAndRunsOffTheEdge()
        {
            var c = CaptureAndWake(Yard);
            var map = World.Active.ActiveMap;
            // While held, the captive is one of the fog-of-war vision casters.
            Assert.Contains(c, map.FogOfWar.VisionCasters);
            Assert.Contains("TOTAL: 1", Play.Do("dev Count weapons"));

            var log = Play.Do("tick");
            Assert.Contains("ESCAPING", log);
            Assert.Contains("going for hunting rifle", log);
            // In the yard, the captive escapes on the first tick. It leaves captivity, goes back
            // to the Hostiles faction and stops casting vision.
            Assert.False(CaptiveState.IsCaptive(c));
            Assert.True(Escape.IsEscaping(c));
            Assert.Equal("Hostiles", c.Faction.DecName);
            Assert.DoesNotContain(c, map.FogOfWar.VisionCasters);

            log = Play.Do("tick 4", "dev Count weapons");
            Assert.Contains("grabbing rifle ammo", log);
            Assert.NotNull(c.Inventory.PrimaryWeapon);
            // The rifle is picked up from the ground, so the weapon total is still 1.
            Assert.Contains("TOTAL: 1", log);

            log = Play.Do("tick 20");
            Assert.Contains("GONE FOR GOOD", log);
            // Once it reaches the edge, the escapee is despawned and no escape is active any
            // longer.
            Assert.False(c.IsSpawned);
            Assert.False(Escape.AnyEscaping);
        }

        [Fact]
        public void ColonistInTheWayIsFoughtAndABroughtDownEscapeeCanBeCapturedAgain()
        {
            // The only way out of the room is the corridor at column 4, where Tomas stands. The
            // escapee has to go through him.
            var c = CaptureAndWake("##########\n#........#\n#.H..W.A.#\n#........#\n####.#####\n####C#####\n####.#####\n");
            Play.Do("tick");
            var fight = Assert.IsType<TaskFight>(c.ActiveTask);
            Assert.Equal("Tomas", ((Human)fight.Target).Name.ShortName);

            foreach (var leg in new[] { "LeftLeg", "RightLeg" })
                c.Health.Damage(new DamageData { Amount = 20f, HitPart = leg });
            Assert.Contains("brought down mid-escape", Play.Do("tick"));
            Assert.False(Escape.IsEscaping(c));
            Play.Do("dev Capture nearest downed");
            // A downed escapee can be captured again like any downed hostile.
            Assert.True(CaptiveState.IsCaptive(c));
        }

        [Fact]
        public void WithNoReachableEdgeTheCaptiveStaysPutAndOneWarningIsLogged()
        {
            // Outdoors (the room touches the map edge), but the only edge tile holds a table.
            var c = CaptureAndWake("#####\n#.H.#\n#...#\n##T##\n");
            // Six ticks run in all, yet the unreachable-edge warning must appear exactly once.
            var log = Play.Do("tick", "tick 5");
            Assert.Single(log.Split('\n'), l => l.Contains("cannot reach the map edge"));
            Assert.True(CaptiveState.IsCaptive(c));
            Assert.False(Escape.AnyEscaping);
        }
    }
}
