// Stand-in for the game's camera: position, rotation, zoom, and following an entity. Nothing is drawn. Not the real game.
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public static partial class CameraManager
    {
        public static Vector3 Position { get; private set; }
        public static Vector3 Rotation { get; private set; } = new(-0.9f, 0f, 0f);
        public static float Zoom { get; private set; } = 1f;
        /// <summary>The entity the camera follows each tick, or null.</summary>
        public static Entity FollowTarget { get; private set; }

        /// <summary>Moves the camera over position; rotation and zoom change only when given (zoom &lt;= 0 keeps it).
        /// Stops following.</summary>
        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation = null, float zoom = 0f, bool instant = false)
        {
            Position = position;
            if (rotation.HasValue) Rotation = rotation.Value;
            if (zoom > 0f) Zoom = zoom;
            FollowTarget = null;
        }

        /// <summary>Keeps the camera over target each tick (null stops); zoom &lt;= 0 keeps the zoom.</summary>
        public static void Follow(Entity target, float zoom = 0f)
        {
            FollowTarget = target;
            if (zoom > 0f) Zoom = zoom;
            UpdateFollow();
        }

        /// <summary>Called by World.Tick.</summary>
        public static void UpdateFollow()
        {
            if (FollowTarget == null) return;
            if (FollowTarget.IsDestroyed || !FollowTarget.IsSpawned) { FollowTarget = null; return; }
            Position = FollowTarget.PositionWorld;
        }
    }
}
