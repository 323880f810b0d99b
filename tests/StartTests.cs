/*
 * Checks the native start in one test: the NamePlate patch colours a captive's plate orange, the
 * Chains and Drape dev commands are registered, and a second PostLoad on a new Bootstrap adds no
 * commands.
 */
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using AshChains;
using Xunit;

namespace ChainsOfAsh.Tests
{
    public class StartTests
    {
        [Fact]
        public void NativeStartPatchesTheGameRegistersCommandsAndStandsDownTheSecondTime()
        {
            Play.NewGame();
            // The NamePlate patch is in force: a captive's plate reads orange.
            Play.Do("dev Down nearest hostile", "dev Capture nearest downed", "tick");
            var captive = CaptiveState.All.OfType<Human>().Single();
            Assert.Equal(CaptiveColor.Orange, captive.NamePlate.Modulate);
            Assert.Contains(DevConsole.Commands, c => c.Section == "Chains" && c.Label.StartsWith("Spawn hostile"));
            Assert.Contains(DevConsole.Commands, c => c.Section == "Drape");
            // The count before the second start is kept so a repeat registration would show as a
            // larger count.
            int commands = DevConsole.Commands.Count;
            new AshChains.Native.Bootstrap().PostLoad(_ => { });
            Assert.Equal(commands, DevConsole.Commands.Count);
        }
    }
}
