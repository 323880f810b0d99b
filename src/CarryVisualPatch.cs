using System.Reflection;
using RenriMex.NativeKit;
using Ascent;
using Ascent.Entities;
using Godot;

namespace AshChains
{
    /// <summary>
    /// COSMETIC only: while a captive is being carried, draw THEIR rig on the
    /// CARRIER, posed as a shoulder fireman's-carry. The captive GAME OBJECT
    /// never leaves the carrier's tile (CarryManager keeps moving it there);
    /// only the captive's RigRenderer render node gets a new global transform
    /// each frame, derived from the carrier's rig root plus a fixed offset.
    /// </summary>
    [GamePatch(typeof(RigRenderer), "OnUpdate")]
    static class CarryVisualPatch
    {
        // ---- Tunable offset parameters ---------------------------------------
        //
        // Local offset of the carried body relative to the carrier's ROOT
        // render transform: position in carrier-local units, rotation in
        // degrees (Euler, YXZ order).
        public static readonly Vector3 DefaultPos = new Vector3(-0.2f, +1.06f, 1.08f); // up on the shoulder
        public static readonly Vector3 DefaultRotDeg = new Vector3(-7f, 180f, 26f); // shallow lean across the shoulder
        public static Vector3 OffsetPos = DefaultPos;
        public static Vector3 OffsetRotDeg = DefaultRotDeg;
        // Camera zoom while following a carry; 0 leaves the camera alone.
        public static float CamFollowZoom;

        // ---------------------------------------------------------------------

        // EntityRenderer.Owner and RigRenderer.RenderNode (both non-public).
        static readonly FieldInfo OwnerF =
            typeof(EntityRenderer).GetField("Owner", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo RenderNodeF =
            typeof(RigRenderer).GetField("RenderNode", BindingFlags.Instance | BindingFlags.NonPublic);

        static Transform3D Offset()
        {
            return new Transform3D(
                Basis.FromEuler(new Vector3(
                    OffsetRotDeg.X * Mathf.Pi / 180f,
                    OffsetRotDeg.Y * Mathf.Pi / 180f,
                    OffsetRotDeg.Z * Mathf.Pi / 180f)),
                OffsetPos);
        }

        /// <summary>Carrier's rig render root (null = unknown/invalid).
        /// CarryManager caches this ONCE at pickup, so the hot path never does
        /// this lookup per renderer per frame.</summary>
        public static Node3D GetCarrierRoot(Agent carrier)
        {
            var cr = carrier?.Renderer as RigRenderer;
            if (cr != null) return RenderNodeF?.GetValue(cr) as Node3D;
            return null;
        }

        /// <summary>Put an agent's render node back on the ground: its global
        /// transform is rebuilt from the agent's own rotation and world
        /// position. Used when a carry ends, is aborted or is cancelled.</summary>
        public static void ResetToGround(Agent cap)
        {
            try
            {
                var rr = cap?.Renderer as RigRenderer;
                if (rr == null) return;
                var rn = RenderNodeF?.GetValue(rr) as Node3D;
                if (rn == null || !GodotObject.IsInstanceValid(rn))
                {
                    return;
                }

                // Rebuilt from the agent's own rotation and position, not from the last transform,
                // so leftover shoulder pose or tilt is dropped.
                rn.GlobalTransform = new Transform3D(
                    Basis.FromEuler(cap.Rotation, EulerOrder.Yxz),
                    cap.PositionWorld);
            }
            catch { }
        }

        /// <summary>POSTFIX of RigRenderer.OnUpdate: the engine's own transform
        /// write has already landed, so this is the point where the carried pose
        /// can override it.</summary>
        static void Postfix(RigRenderer __instance)
        {
            // This flag is checked before any reflection, so while nobody is carrying, every rig
            // renderer returns at once.
            if (!CarryManager.AnyCarrying) return;

            // Only the renderer of a captive in an active Phase-1 carry.
            try
            {
                Human captive = OwnerF?.GetValue(__instance) as Human;
                if (captive == null)
                {
                    return;
                }
                if (!CarryManager.TryGetCarrierRoot(captive, out var carrierRoot)
                    || carrierRoot == null)
                {
                    return;
                }
                var rn = RenderNodeF?.GetValue(__instance) as Node3D;
                if (rn == null)
                {
                    return;
                }
                if (!GodotObject.IsInstanceValid(carrierRoot)
                    || !GodotObject.IsInstanceValid(rn))
                    return; // never GlobalTransform a disposed node

                // Orthonormalize so repeated per-frame derivation can't shear or
                // accumulate scale through the chain.
                rn.GlobalTransform = carrierRoot.GlobalTransform.Orthonormalized() * Offset() * CarryWobble.Sway(captive);
                if (CamFollowZoom > 0f)
                    Ascent.Maps.CameraManager.OverridePositionAndRotation(carrierRoot.GlobalTransform.Origin, null, CamFollowZoom, true);
            }
            catch { }
        }
    }
}
