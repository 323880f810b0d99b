/*
 * Keeps a bone-rotation pose and writes it onto draped skeletons after each RigRenderer.OnUpdate,
 * overriding the pose that update just set. LoadPose fills Pose from a JSON clip file using the
 * first key of each rotation track. Postfix runs on every update, reads the renderer's private
 * Skeleton field by reflection, and applies the pose only when CarryManager marks that skeleton as
 * draped. When Pose is empty, a fixed 50-degree bend on the first spine-like bone is used instead.
 * Bone names resolve through a cache tied to one skeleton instance, and two one-shot flags limit
 * logging until ResetDiag clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RenriMex.NativeKit;
using Ascent.Entities;
using Godot;

namespace AshChains
{
    /// <summary>
    /// Re-applies the drape pose after RigRenderer.OnUpdate has rebuilt the skeleton pose,
    /// for every draped body, with the normal animation playing underneath.
    /// </summary>
    [GamePatch(typeof(RigRenderer), nameof(RigRenderer.OnUpdate))]
    internal static class DrapePosePatch
    {
        /// <summary>
        /// Turning this off stops Postfix before any skeleton lookup; the loaded pose is kept.
        /// </summary>
        public static bool Enabled = true;
        public static readonly Dictionary<string, Quaternion> Pose = new Dictionary<string, Quaternion>();
        /// <summary>
        /// GetField returns null if the field is absent; the ?. at each read then gives null, and
        /// no pose is applied.
        /// </summary>
        private static readonly FieldInfo SkeletonF = typeof(RigRenderer).GetField("Skeleton", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// These classes mirror the JSON: an array of clips, each holding per-bone tracks whose
        /// keys carry a time and a value array. With default serializer options, property names
        /// must match the file's keys in case.
        /// </summary>
        private class RtKey { public float Time { get; set; } public float[] V { get; set; } }
        private class RtTrack { public string Bone { get; set; } public string Type { get; set; } public RtKey[] Keys { get; set; } }
        private class RtClip { public string Name { get; set; } public float Duration { get; set; } public RtTrack[] Tracks { get; set; } }

        public static void LoadDefaultPose()
        {
            try
            {
                // The Poses folder is looked for one level above the directory that holds this
                // assembly.
                var dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "..", "Poses"));
                LoadPose(System.IO.Path.Combine(dir, "carrydrape.json"), "CarryDrape");
            }
            catch (Exception e) { ChainsMod.Log("[drape] LoadDefaultPose failed: " + e.Message); }
        }

        public static void LoadPose(string path, string clipName)
        {
            // Clearing first means a missing or unreadable file leaves Pose empty, so ApplyPose
            // falls back to the test bend; _mapSkel is reset so the bone cache rebuilds.
            Pose.Clear(); _mapSkel = null;
            if (!System.IO.File.Exists(path)) { ChainsMod.Log("[drape] pose file not found: " + path); return; }
            try
            {
                var clips = JsonSerializer.Deserialize<RtClip[]>(System.IO.File.ReadAllText(path));
                // The clip whose name matches ignoring case is taken, else the first clip; a JSON
                // null array is treated as empty.
                var clip = (clips ?? Array.Empty<RtClip>()).FirstOrDefault(c => string.Equals(c.Name, clipName, StringComparison.OrdinalIgnoreCase))
                        ?? (clips ?? Array.Empty<RtClip>()).FirstOrDefault();
                if (clip?.Tracks == null) { ChainsMod.Log("[drape] no clip/tracks in " + path); return; }
                foreach (var t in clip.Tracks)
                {
                    // Only rotation tracks are used, and only their first key, so the pose is
                    // static even if the clip animates.
                    if (t.Bone == null || !string.Equals(t.Type, "Rotation", StringComparison.OrdinalIgnoreCase)) continue;
                    var k0 = (t.Keys != null && t.Keys.Length > 0) ? t.Keys[0] : null;
                    // A key needs at least four values, read as x, y, z, w and normalized to a
                    // unit quaternion; a later track for the same bone overwrites an earlier one.
                    if (k0?.V != null && k0.V.Length >= 4) Pose[t.Bone] = new Quaternion(k0.V[0], k0.V[1], k0.V[2], k0.V[3]).Normalized();
                }
                ChainsMod.Log($"[drape] loaded pose '{clip.Name}': {Pose.Count} bones");
            }
            catch (Exception e) { ChainsMod.Log("[drape] LoadPose failed: " + e.Message); }
        }

        // bone-name cache — per skeleton instance
        private static Skeleton3D _mapSkel;
        private static Dictionary<string, int> _sanMap;
        /// <summary>
        /// Pose keys are matched against bone names with every '.' replaced by '_', so a bone named
        /// "Spine.001" is found under "Spine_001". The map is rebuilt whenever a different skeleton
        /// instance arrives, and an unknown name gives -1. If two bone names sanitize to the same
        /// key, the later index wins.
        /// </summary>
        private static int MapBone(Skeleton3D skel, string sanitized)
        {
            if (!ReferenceEquals(skel, _mapSkel) || _sanMap == null)
            {
                _mapSkel = skel;
                _sanMap = new Dictionary<string, int>();
                for (int i = 0; i < skel.GetBoneCount(); i++) _sanMap[skel.GetBoneName(i).ToString().Replace('.', '_')] = i;
            }
            return _sanMap.TryGetValue(sanitized, out int idx) ? idx : -1;
        }

        public static Skeleton3D GetSkeleton(Agent a)
        {
            var rr = a?.Renderer as RigRenderer;
            // Gives null when the agent has no RigRenderer or the Skeleton field can't be read.
            return rr == null ? null : SkeletonF?.GetValue(rr) as Skeleton3D;
        }

        /// <summary>
        /// _firedOnce logs the first Postfix call; _appliedOnce logs once, for either the first
        /// apply summary or the first exception, whichever comes first.
        /// </summary>
        private static bool _firedOnce, _appliedOnce;
        public static void ResetDiag() { _firedOnce = false; _appliedOnce = false; }

        private static void Postfix(RigRenderer __instance)
        {
            if (!_firedOnce) { _firedOnce = true; ChainsMod.Log("[drape] RigRenderer.OnUpdate postfix IS firing"); }
            // AnyCarrying is checked before the reflection read, so updates cost little while
            // nobody is carried.
            if (!Enabled || !CarryManager.AnyCarrying) return;
            try
            {
                var skel = SkeletonF?.GetValue(__instance) as Skeleton3D;
                // Renderers of bodies that aren't draped return here, leaving the animation pose
                // untouched.
                if (skel == null || !CarryManager.IsDrapedSkeleton(skel)) return;
                ApplyPose(skel);
            }
            catch (Exception e) { if (!_appliedOnce) { _appliedOnce = true; ChainsMod.Log("[drape] postfix ex: " + e.Message); } }
        }

        private static void ApplyPose(Skeleton3D skel)
        {
            if (Pose.Count == 0) { // TEST pose: straight bend at the spine — proves the seam works
                int sp = FindBoneContaining(skel, "spine", "chest", "torso");
                if (!_appliedOnce) { _appliedOnce = true; ChainsMod.Log($"[drape] applying test bend — bones={skel.GetBoneCount()} spineIdx={sp}" + (sp < 0 ? " (NO spine/chest/torso bone matched!)" : " name=" + skel.GetBoneName(sp))); }
                if (sp < 0) return;
                // Sets 50 degrees about X as that bone's whole pose rotation, replacing its
                // animated rotation.
                skel.SetBonePoseRotation(sp, Quaternion.FromEuler(new Vector3(Mathf.DegToRad(50f), 0, 0)));
                return;
            }
            // authored pose: CarryDrape clip rotations
            int applied = 0, unmapped = 0;
            foreach (var kv in Pose)
            {
                int idx = MapBone(skel, kv.Key);
                // Each mapped bone's rotation is replaced outright rather than blended; unmapped
                // names are only counted for the one-time log.
                if (idx >= 0) { skel.SetBonePoseRotation(idx, kv.Value); applied++; } else unmapped++;
            }
            if (!_appliedOnce) { _appliedOnce = true; ChainsMod.Log($"[drape] applied authored pose — {applied} bones set, {unmapped} unmapped (of {Pose.Count})"); }
        }

        private static int FindBoneContaining(Skeleton3D skel, params string[] needles)
        {
            int n = skel.GetBoneCount();
            // Needles are tried in order, so a bone containing "spine" wins over one containing
            // "chest", and within one needle the lowest index wins. Names are lowercased before
            // matching, so needles must be lowercase.
            foreach (var nd in needles) for (int i = 0; i < n; i++) if (skel.GetBoneName(i).ToString().ToLowerInvariant().Contains(nd)) return i;
            return -1;
        }

        // ---- diagnostics ------------------------------------------------
        public static void DumpSkeleton(Agent a)
        {
            var skel = GetSkeleton(a);
            if (skel == null) { ChainsMod.Log("[skeldump] no skeleton on " + a); return; }
            int n = skel.GetBoneCount();
            var sb = new StringBuilder();
            sb.AppendLine($"# AoA humanoid skeleton — {n} bones (idx, name, parent, restPos, restRotEulerDeg)");
            for (int i = 0; i < n; i++)
            {
                var rest = skel.GetBoneRest(i);
                // Converts the rest rotation to degrees in YXZ order; multiplying by RadToDeg(1)
                // scales all three angles.
                var e = rest.Basis.GetEuler(EulerOrder.Yxz) * Mathf.RadToDeg(1f);
                sb.AppendLine($"{i}\t{skel.GetBoneName(i)}\tparent={skel.GetBoneParent(i)}\t" +
                              $"pos=({rest.Origin.X:0.###},{rest.Origin.Y:0.###},{rest.Origin.Z:0.###})\t" +
                              $"rotDeg=({e.X:0.#},{e.Y:0.#},{e.Z:0.#})");
            }
            // Written to the OS temp folder, replacing any earlier dump there.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aoa_skeleton.txt");
            try { System.IO.File.WriteAllText(path, sb.ToString()); ChainsMod.Log($"[skeldump] {n} bones → {path}"); }
            catch (Exception e) { ChainsMod.Log("[skeldump] write failed: " + e.Message); }
        }
    }
}
