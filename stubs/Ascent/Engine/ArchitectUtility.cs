// Stand-in for the game's content start-up: creates the game's decs. Not the real game.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Worlds;

namespace Ascent.Engine
{
    public static partial class ArchitectUtility
    {
        /// <summary>Game start: makes every dec of the game's content exist (factions, research, destinations, doors,
        /// entity content, alerts). Safe to call again.
        /// Mods patch it to add their own decs after.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeDecs()
        {
            FactionDecOf.Initialize();
            WorldContent.Initialize();
            _ = Ascent.Maps.Door.DefaultDec;
            Ascent.Entities.Decs.CreateAll();
            Ascent.UI.Alerts.EnsureGameDecs();
            Ascent.AI.AiDecs.EnsureGameDecs();
        }
    }
}
