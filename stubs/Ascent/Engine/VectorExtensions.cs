// Stand-in for the game's vector helpers: world position <-> map tile. Not the real game.
using System;
using Godot;

namespace Ascent.Engine
{
    public static partial class VectorExtensions
    {
        /// <summary>The tile holding a world position (each coordinate rounded).</summary>
        public static Vector3I ToMapSpace(this Vector3 world)
            => new((int)MathF.Round(world.X, MidpointRounding.AwayFromZero), (int)MathF.Round(world.Y, MidpointRounding.AwayFromZero), (int)MathF.Round(world.Z, MidpointRounding.AwayFromZero));

        /// <summary>The world position of a tile (its integer coordinates).</summary>
        public static Vector3 ToWorldSpace(this Vector3I tile) => new(tile.X, tile.Y, tile.Z);
    }
}
