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

        static Bed At(int x, int z) => World.Active.HomeMap.GetSpawnedEntities<Bed>()
            .Single(b => b.PositionWorld.ToMapSpace() == new Vector3I(x, 0, z));

        static Human Pawn(string name) => World.Active.HomeMap.GetSpawnedEntities<Human>().Single(h => h.Name.ShortName == name);

        [Fact]
        public void PrisonerRoleTypesTheEnclosedRoomOnlyAndCellsStayFixed()
        {
            Play.NewGame(Map);
            var tab = Play.Do("open Bed#1 Bed");
            Assert.Contains("Applies to the whole room — all 2 beds in it.", tab);
            Assert.Contains("Slave (off) (disabled: Slavery is not implemented yet)", tab);
            var after = Play.Do("click Prisoner");
            Assert.Contains("Prisoner applied to 2 bed(s)", after);
            Assert.Contains("Prisoner room — 2 beds, 2 of 2 cells free", after);
            Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(At(5, 2)));
            Assert.Equal(BedRole.Colonist, BedRoles.RoleOf(At(2, 7)));

            // Outdoors: the bed alone. The cell: no selector.
            Assert.Contains("Not enclosed — this affects only this bed.", Play.Do("open Bed#5 Bed"));
            Assert.Contains("Prisoner applied to 1 bed(s)", Play.Do("click Prisoner"));
            var cell = Play.Do("open Bed#3 Bed");
            Assert.Contains("A Prison Cell is always a prisoner bed.", cell);
            Assert.DoesNotContain("Role_", cell);
        }

        [Fact]
        public void BedBuiltInATypedRoomTakesItsRoleAndARemovedBedsRoleIsDropped()
        {
            Play.NewGame(Map);
            Play.Do("open Bed#1 Bed", "click Prisoner", "tick 30");
            Assert.Contains("built inside a prisoner room → Prisoner", Play.Do("select Bed#1", "dev Build bed", "tick 30"));
            Assert.Equal(BedRole.Prisoner, BedRoles.RoleOf(At(3, 2)));
            Play.Do("select Bed#2", "dev Deconstruct", "tick 120");
            Assert.DoesNotContain("5,0,2", BedRoles.Raw.Keys);
        }

        [Fact]
        public void ColonistsSleepOnlyInBedsTheyMayUse()
        {
            // Room B holds the one bed left to colonists once room A is typed.
            Play.NewGame(Map.Replace("#P..B#", "#B...#").Replace(",,B,", ",,,,"));
            Play.Do("hours 14");
            Assert.Equal(At(2, 2), BedEnforcement.BedOf(Pawn("Mara").ActiveTask));
            Assert.DoesNotContain("Need beds", Play.Do("alerts"));
            // Typing room A stops both sleepers; the next pick goes to room B's bed, or is dropped.
            var typed = Play.Do("open Bed#1 Bed", "click Prisoner", "tick");
            Assert.Contains("evicted Mara", typed);
            Assert.Contains("evicted Tomas", typed);
            Assert.Equal(At(9, 2), BedEnforcement.BedOf(Pawn("Mara").ActiveTask));
            Assert.Null(BedEnforcement.BedOf(Pawn("Tomas").ActiveTask));
            Assert.Contains("(no orders)", Play.Do("menu Tomas Bed#1"));
            Assert.Contains("Sleep in", Play.Do("menu Tomas Bed#3"));
            Assert.Contains("Need beds", Play.Do("alerts"));
        }
    }
}
