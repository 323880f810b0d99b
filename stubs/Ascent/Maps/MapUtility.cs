// Stand-in for the game's map helpers: map centre, random tiles, the nearest reachable map edge. Not the real game.
using System;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps
{
    public static partial class MapUtility
    {
        private static readonly Random Rng = new();
        static Map Current => World.Active?.ActiveMap;

        /// <summary>The world position of the middle of the active map, on the ground.</summary>
        public static Vector3 GroundCenter
        {
            get
            {
                var m = Current;
                return m == null ? Vector3.Zero : new Vector3(m.Width / 2, m.GetTerrainHeightAtPosition(m.Width / 2, m.Depth / 2), m.Depth / 2);
            }
        }

        /// <summary>A random tile within range (square) of center, kept on the active map.</summary>
        public static Vector3I GetRandomMapPositionAround(Vector3I center, int range)
        {
            int x = center.X + Rng.Next(-range, range + 1), z = center.Z + Rng.Next(-range, range + 1);
            var m = Current;
            if (m != null) { x = Math.Clamp(x, 0, m.Width - 1); z = Math.Clamp(z, 0, m.Depth - 1); }
            return new Vector3I(x, m?.GetTerrainHeightAtPosition(x, z) ?? 0, z);
        }

        /// <summary>The nearest edge tile of the active map that can be walked to from start; Vector3I.Zero if none.</summary>
        public static Vector3I GetClosestReachableBorderMapPosition(Vector3I start)
        {
            var m = Current;
            if (m == null) return Vector3I.Zero;
            // breadth-first from start: the first edge tile found is the closest by walking. The corner (0, 0)
            // is skipped, as its value means "none".
            var furniture = m.FurnitureTiles();
            var path = m.Pathfinder.Search(new Vector3I(start.X, 0, start.Z), t => m.IsBorder(t) && m.IsWalkable(t, furniture) && t != Vector3I.Zero, null, furniture);
            if (path != null) return path[^1];
            return Vector3I.Zero;
        }
    }
}
