using System.Collections.Generic;
using Ascent.Entities;
using Godot;

namespace AshChains
{
    /// <summary>
    /// A gentle sway of a carried body, applied by CarryVisualPatch on top of the shoulder offset:
    /// a roll that swings back and forth with each frame of the carry, scaled by Amount.
    /// </summary>
    internal static class CarryWobble
    {
        public static bool Enabled;
        public static float Amount = 1f;

        // Radians of roll at Amount 1, and the phase step of one frame.
        const float Swing = 0.08f, Step = 0.35f;

        static readonly Dictionary<Agent, float> _phase = new();

        /// <summary>The sway for this frame; the identity while the wobble is off.</summary>
        public static Transform3D Sway(Agent body)
        {
            if (!Enabled || body == null) return Transform3D.Identity;
            _phase.TryGetValue(body, out var p);
            _phase[body] = p + Step;
            return new Transform3D(Basis.FromEuler(new Vector3(0f, 0f, Amount * Swing * Mathf.Sin(p))), Vector3.Zero);
        }

        /// <summary>Every body starts its sway from rest again.</summary>
        public static void Clear() => _phase.Clear();
    }
}
