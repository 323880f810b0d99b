// Stand-in for the game's audio: a played clip is recorded (newest last), nothing is heard.
using System.Collections.Generic;
using Godot;

namespace Ascent.Engine
{
    public static partial class AudioManager
    {
        public static readonly List<string> Played = new();

        public static void PlayAt(string clip, Vector3 position, float volume) => Played.Add($"{clip} at {position} vol {volume:0.##}");
    }
}
