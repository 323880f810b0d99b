// Stand-in for the game's own dev console tools (section "Game"): build a bed, deconstruct. Not the real game.
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.UI
{
    public static partial class GameDevTools
    {
        /// <summary>A single bed on the first free floor or ground tile beside the selected entity.</summary>
        public static void BuildBedBeside()
        {
            var e = Selection.Entities.FirstOrDefault();
            var map = e?.Map;
            if (map == null) return;
            var at = e.PositionWorld.ToMapSpace();
            foreach (var d in new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) })
            {
                var t = at + d;
                if (!map.IsWalkable(t) || map.GetTileAt(t).Kind == TileKind.Door || map.EntitiesAt(t).Any()) continue;
                EntityDecOf.SingleBed.MakeEntity().Spawn(map, t.ToWorldSpace(), true);
                return;
            }
        }

        /// <summary>Removes the selected buildings (not people).</summary>
        public static void DeconstructSelected()
        {
            foreach (var e in Selection.Entities.Where(x => !(x is Agent)).ToList()) e.Destroy();
            Selection.Clear();
        }
    }
}
