// Stand-in for the game's pathfinder names: `Pathfinder.PathEndBehavior.X` as the mod writes it. Not the real game.
using P = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace Ascent.Worlds
{
    /// <summary>The mod names path-end values as <c>Pathfinder.PathEndBehavior.X</c> in files that import Ascent.Maps
    /// (which does not bring in the nested namespace Ascent.Maps.Pathfinder). This short name resolves there: each
    /// value is the Ascent.Maps.Pathfinder.PathEndBehavior one, and <c>default(Pathfinder.PathEndBehavior)</c>
    /// converts to its first value.</summary>
    public static partial class Pathfinder
    {
        public readonly partial struct PathEndBehavior
        {
            public const P ExactPosition = P.ExactPosition;
            public const P ReachTarget = P.ReachTarget;
            public const P CanStandOnTargetPosition = P.CanStandOnTargetPosition;
            public const P Adjacent = P.Adjacent;
            public const P AdjacentToTarget = P.AdjacentToTarget;
            public const P StopAdjacent = P.StopAdjacent;
            public const P TryAdjacent = P.TryAdjacent;
            public const P TouchTargetInteractionCellsOnSameLevel = P.TouchTargetInteractionCellsOnSameLevel;
            public static implicit operator P(PathEndBehavior _) => default;
        }
    }
}
