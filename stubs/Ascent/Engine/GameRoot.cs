// Stand-in for the game's scene root: the node that game-wide visuals hang under. Nothing is drawn. Not the real game.
using Godot;

namespace Ascent.Engine
{
    public static partial class GameRoot
    {
        public static Node MainNode { get; } = new Node { Name = "Main" };
    }
}
