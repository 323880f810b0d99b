/*
 * Tests bed roles, which apply to a whole enclosed room at once. They also cover what happens to a
 * role when a bed is built or removed, how colonists are kept out of beds they may not use, and
 * when prison alerts and the room overlay appear. Each test builds a fresh game from a text map
 * with Play.NewGame, then drives it with Play.Do command strings. It checks the text those
 * commands return and the state read back through BedRoles, BedEnforcement and the helpers. The
 * helpers search the home map and use Single, so a missing or duplicated match fails the test at
 * the lookup.
 */
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using AshChains;
using Godot;
using Xunit;

namespace ChainsOfAsh.Tests
{
    public class BedTests
    {
        // Room A: two beds and the colonists; room B: a prison cell and a bed; a bed outdoors; a hostile.
        const string Map =
            ",,,,,,,,,,,,,,,\n" +
            ",######,######,\n" +
            ",#B..B#,#P..B#,\n" +
            ",#....#,#....#,\n" +
            ",#.CC.#,#....#,\n" +
            ",###+##,###+##,\n" +
            ",,,,,,,,,,,,,,,\n" +
            ",,B,,,,,,,H,,,,\n" +
            ",,,,,,,,,,,,,,,\n";

        /// <summary>
        /// The bed on map tile (x, 0, z), where x is the column and z the row of the map string.
        /// For example, At(5, 2) is the second bed of room A on row 2. Single throws if no bed, or
        /// more than one, stands on that tile.
        /// </summary>
        static Bed At(int x, int z) => World.Active.HomeMap.GetSpawnedEntities<Bed>()
            .Single(b => b.PositionWorld.ToMapSpace() == new Vector3I(x, 0, z));

        /// <summary>
        /// Single by short name, so the pawn must be spawned and its name unique on the home map.
        /// </summary>
        static Human Pawn(string name) => World.Active.HomeMap.GetSpawnedEntities<Human>().Single(h => h.Name.ShortName == name);

        [Fact]
        public void PrisonerRoleTypesTheEnclosedRoomOnlyAndCellsStayFixed()
        {
            Play.NewGame(Map);
            // Room A is enclosed, so opening its first bed's tab offers the role for both of its
            // beds.
            var tab = Play.Do("open Bed#1 Bed");
            Assert.Contains("Applies to the whole room — all 2 beds in it.", tab);
            Assert.Contains("Slave (off) (disabled: Slavery is not implemented yet)", tab);
            var after = Play.Do("click Prisoner");
            Assert.Contains("Prisoner applied to 2 bed(s)", after);
            // No captive is held yet, so both beds of the newly typed room count as free cells.
            Assert.Contains("Prisoner room — 2 beds, 2 of 2 cells free", after);
            Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(At(5, 2)));
            // The outdoor bed at (2, 7) lies outside room A and keeps the colonist role.
            Assert.Equal(BedRole.Colonist, BedRoles.RoleOf(At(2, 7)));

            // Outdoors: the bed alone. The cell: no selector.
            Assert.Contains("Not enclosed — this affects only this bed.", Play.Do("open Bed#5 Bed"));
            // With the outdoor bed's tab open, the same click types only that one bed.
            Assert.Contains("Prisoner applied to 1 bed(s)", Play.Do("click Prisoner"));
            var cell = Play.Do("open Bed#3 Bed");
            Assert.Contains("A Prison Cell is always a prisoner bed.", cell);
            // A prison cell gets no role buttons, whose names start with Role_.
            Assert.DoesNotContain("Role_", cell);
        }

        [Fact]
        public void BedBuiltInATypedRoomTakesItsRoleAndARemovedBedsRoleIsDropped()
        {
            Play.NewGame(Map);
            Play.Do("open Bed#1 Bed", "click Prisoner", "tick 30");
            // The new bed stands at (3, 2), between room A's two typed beds, and takes their role
            // when it is built.
            Assert.Contains("built inside a prisoner room → Prisoner", Play.Do("select Bed#1", "dev Build bed", "tick 30"));
            Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(At(3, 2)));
            // Bed#2 is at (5, 2). After deconstruction its key "5,0,2" must leave the raw role
            // table, so no stale role stays behind.
            Play.Do("select Bed#2", "dev Deconstruct", "tick 120");
            Assert.DoesNotContain("5,0,2", BedRoles.Raw.Keys);
        }

        [Fact]
        public void ABedRebuiltWhereAPrunedBedStoodIsNewAndTakesTheRoomsRole()
        {
            // Beds stand at columns 4 and 7 of row 2, beside a table at column 3. Deconstructing
            // Bed#1 frees tile (4, 0, 2) for the rebuild.
            Play.NewGame(",,,,,,,,,,,,,,,,,,\n,,########,,,,,,,,\n,,#TB..B.#,,,,,,,,\n,,#......#,,,,,,,,\n,,#..C...#,,,,,,,,\n,,####+###,,,,,,,,\n,,,,,,,,,,,,,,,,,,\n");
            Play.Do("tick 20", "open Bed#1 Bed", "click Prisoner", "select Bed#1", "dev Deconstruct", "tick 120");
            // The rebuilt bed lands on the pruned bed's tile. It is reported as a new bed and
            // takes its role from the room.
            Assert.Contains("new bed @ (4, 0, 2) built inside a prisoner room → Prisoner", Play.Do("select Table#1", "dev Build bed beside", "tick 15"));
            Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(At(4, 2)));
            // The rebuilt bed counts as a prisoner bed, so no colonist-bed alert is raised for
            // this room.
            Assert.DoesNotContain("Colonist beds in a prisoner room", Play.Do("alerts"));
        }

        [Fact]
        public void ColonistsSleepOnlyInBedsTheyMayUse()
        {
            // Room B holds the one bed left to colonists once room A is typed.
            Play.NewGame(Map.Replace("#P..B#", "#B...#").Replace(",,B,", ",,,,"));
            // Fourteen hours in, the colonists are asleep, and Mara's bed is the one at (2, 2) in
            // room A.
            Play.Do("hours 14");
            Assert.Equal(At(2, 2), BedEnforcement.BedOf(Pawn("Mara").ActiveTask));
            Assert.DoesNotContain("Need beds", Play.Do("alerts"));
            // Typing room A stops both sleepers; the next pick goes to room B's bed, or is dropped.
            var typed = Play.Do("open Bed#1 Bed", "click Prisoner", "tick");
            Assert.Contains("evicted Mara", typed);
            Assert.Contains("evicted Tomas", typed);
            Assert.Equal(At(9, 2), BedEnforcement.BedOf(Pawn("Mara").ActiveTask));
            // Only one colonist bed is left, so Mara takes it and Tomas is left without one.
            Assert.Null(BedEnforcement.BedOf(Pawn("Tomas").ActiveTask));
            Assert.Contains("(no orders)", Play.Do("menu Tomas Bed#1"));
            Assert.Contains("Sleep in", Play.Do("menu Tomas Bed#3"));
            // Tomas has no bed he may use, so the bed alert returns.
            Assert.Contains("Need beds", Play.Do("alerts"));
        }

        [Fact]
        public void EachPrisonAlertShowsExactlyWhileItsConditionHolds()
        {
            Play.NewGame(Map);
            // Fixes the random seed so the capture and health steps below play out the same way on
            // every run.
            GD.Seed(1);
            // The cell types room B, so its plain bed is stranded; clicking the alert shows it.
            Assert.Contains("Colonist beds in a prisoner room", Play.Do("alerts"));
            Play.Do("alert Colonist beds");
            // Clicking the alert selects the stranded bed at (12, 2) and moves the camera onto it.
            Assert.Equal(At(12, 2), Ascent.UI.Selection.Entities.Single());
            Assert.Equal(At(12, 2).PositionWorld, CameraManager.Position);
            // Typing that bed as a prisoner bed removes the mismatch, so the alert clears.
            Assert.DoesNotContain("Colonist beds", Play.Do("open Bed#4 Bed", "click Prisoner", "alerts"));

            var held = Play.Do("dev Down nearest hostile", "dev Capture nearest downed", "dev Heal SELECTED", "tick", "alerts");
            // A healed captive held in a bed raises none of the prison alerts.
            Assert.Contains("(no alerts)", held);
            Assert.Contains("Prisoner bleeding out", Play.Do("dev Make SELECTED", "tick", "alerts"));
            Assert.Contains("selected: Ines", Play.Do("alert Prisoner bleeding"));
            Assert.Equal(Pawn("Ines").PositionWorld, CameraManager.Position);
            Assert.DoesNotContain("Prisoner bleeding", Play.Do("dev Heal SELECTED", "tick", "alerts"));

            // With both colonists' Warden priority at 0, no one does warden work. Raising one of
            // them to 1 is enough to clear the alert.
            Assert.Contains("Need Warden", Play.Do("priority Mara Warden 0", "priority Tomas Warden 0", "alerts"));
            Assert.DoesNotContain("Need Warden", Play.Do("priority Mara Warden 1", "alerts"));

            Assert.Contains("Prisoner starving", Play.Do("dev SELECTED captive to brink", "tick", "alerts"));
            Pawn("Ines").Needs.SetNormalizedValue(NeedDecOf.Food, 1f);
            // Food is restored to full, and after 120 ticks the starving alert has cleared.
            Assert.DoesNotContain("Prisoner starving", Play.Do("tick 120", "alerts"));

            // Removing both of room B's prisoner beds leaves no prisoner bed anywhere on the map.
            Assert.Contains("No prisoner bed", Play.Do("select Bed#3", "dev Deconstruct", "select Bed#4", "dev Deconstruct", "alerts"));
            Assert.DoesNotContain("No prisoner bed", Play.Do("open Bed#1 Bed", "click Prisoner", "alerts"));
        }

        [Fact]
        public void OverlayCoversATypedRoomAndGoesWithTheRole()
        {
            // Room B's cell becomes a plain bed, so only room A is typed and gets overlay tiles.
            Play.NewGame(Map.Replace("#P..B#", "#B...#"));
            Play.Do("open Bed#1 Bed", "click Prisoner", "tick 15");
            // The overlay is found by node name among the main node's children, and Single
            // requires exactly one such layer.
            Node Overlay() => Enumerable.Range(0, GameRoot.MainNode.GetChildCount()).Select(GameRoot.MainNode.GetChild)
                .Single(n => n.Name == "AshChainsPrisonOverlay");
            Overlay().QueueFree(); // a scene change frees the layer with its tiles; the next refresh lays them again
            Play.Do("tick 15");
            var overlay = Overlay();
            // Room A's floor inside the walls is columns 2 to 5 across rows 2 to 4, which gives 4
            // × 3 = 12 tiles.
            Assert.Equal(12, overlay.GetChildCount());
            Assert.Equal(new Color(0.95f, 0.45f, 0.08f, 0.16f), ((Sprite3D)overlay.GetChild(0)).Modulate);
            Assert.Contains("layer AshChainsPrisonOverlay: 12 tiles", Play.Do("show"));
            Play.Do("click Colonist", "tick 15");
            // Giving the room back the colonist role empties the same layer node rather than
            // leaving tinted tiles behind.
            Assert.Equal(0, overlay.GetChildCount());
            Assert.DoesNotContain("layer Ash", Play.Do("show"));
        }
    }
}
