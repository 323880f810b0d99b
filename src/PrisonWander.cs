using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Generation;
using Ascent.Worlds;
using Godot;
using HarmonyLib;
using System.Collections.Generic;
using RenriMex.NativeKit;

namespace AshChains
{
    /// <summary>
    /// Off-hours wandering for confined captives: picks a random tile of the captive's own
    /// enclosed room that can be reached without the path leaving the room.
    /// </summary>
    internal static class PrisonWander
    {
        /// <summary>
        /// After six rejected candidates NextHop gives up for this call, keeping path searches per
        /// hop bounded.
        /// </summary>
        private const int Candidates = 6; // random room tiles tried per hop

        static readonly System.Random Rng = new();

        /// <summary>
        /// A random walkable tile of the captive's own room whose path stays inside the room,
        /// or null when no usable hop can be made.
        /// </summary>
        public static Vector3I? NextHop(Human captive)
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null || captive == null)
                    return null;
                var here = captive.PositionWorld.ToMapSpace();
                var room = RoomQuery.RoomAt(map, here);
                if (room == null || !RoomQuery.IsEnclosed(room))
                    return null; // outdoor yard: the stock idle behaviour stands
                var tiles = new HashSet<Vector3I>(room.Tiles());
                // A one-tile room has nowhere else to go.
                if (tiles.Count <= 1)
                    return null;
                var candidates = tiles
                    .Where(t => t != here && CarryManager.Walkable(map, t))
                    .ToList();
                if (candidates.Count == 0)
                    return null;
                // Try random candidates: the first whose whole route stays inside the room wins.
                for (int i = 0; i < Candidates && candidates.Count > 0; i++)
                {
                    int pick = Rng.Next(candidates.Count);
                    var target = candidates[pick];
                    // Removed once tried, so the same tile is never tested twice in one call.
                    candidates.RemoveAt(pick);
                    if (PathStaysInside(map, captive, here, target, tiles))
                        return target;
                }
                return null;
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[wander] pick failed: " + ex.Message);
                return null;
            }
        }

        static bool PathStaysInside(Map map, Human captive, Vector3I from, Vector3I to, HashSet<Vector3I> room)
        {
            // Each returned path step must be a room tile; one step outside, through a door for
            // instance, rejects the target.
            var path = map.Pathfinder.GetFullPath(from, to, default(Pathfinder.PathEndBehavior), captive).pathMapSpace;
            // No path or an empty path counts as unreachable.
            if (path == null || path.Count == 0)
                return false;
            foreach (var step in path)
            {
                if (!room.Contains(step))
                    return false;
            }
            return true;
        }
    }
}
