using Ascent.Engine;
using Godot;

namespace AshChains
{
    /// <summary>The mod's sounds, played through the game's audio.</summary>
    internal static class ModSound
    {
        /// <summary>One of the named clips, picked at random, played once at a world position.</summary>
        public static void Shot(Vector3 position, float volume, params string[] clips)
        {
            if (clips == null || clips.Length == 0) return;
            AudioManager.PlayAt(clips[GD.RandRange(0, clips.Length - 1)], position, volume);
        }
    }
}
