using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using AshChains;
using Xunit;

namespace ChainsOfAsh.Tests
{
    public class PrisonerTests
    {
        [Fact]
        public void Scratch()
        {
            Play.NewGame();
            var o = Play.Do("open Bed#1 Bed", "click Prisoner", "dev Down nearest hostile", "dev Capture nearest downed", "order Mara Lena Carry", "tick 40");
            var lena = CaptiveState.All.OfType<Human>().Single();
            var beds = World.Active.ActiveMap.GetSpawnedEntities<Bed>().ToList();
            string s = $"lena {lena.PositionWorld.X},{lena.PositionWorld.Y},{lena.PositionWorld.Z} ";
            foreach (var b in beds) s += $"bed {b.PositionWorld.X},{b.PositionWorld.Y},{b.PositionWorld.Z} role={BedRoles.RoleOf(b)} occ={CaptiveState.OccupantOf(b)} | ";
            Assert.Fail(s);
        }
    }
}
