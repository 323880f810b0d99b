// Stand-in for the game's content start-up: creates the game's decs and reads a loaded mod's. Not the real game.
using System;
using System.IO;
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

        /// <summary>Loading a mod: its folder's Decs/*.xml join the Dec database, after the game's own content.</summary>
        public static void LoadModDecs(string modFolder)
        {
            Ascent.Entities.Decs.CreateAll();
            var dir = Path.Combine(modFolder, "Decs");
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                Dec.Database.AddXml(File.ReadAllText(file), file);
        }
    }
}
