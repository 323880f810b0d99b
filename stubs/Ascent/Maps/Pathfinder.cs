// Stand-in for the game's pathfinder: breadth-first search over the tile grid (8 directions, no corner cutting). Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps.Pathfinder
{
    /// <summary>Where a path may end, relative to its target tile.</summary>
    public enum PathEndBehavior
    {
        /// <summary>On the target tile (the default).</summary>
        ExactPosition,
        /// <summary>On the target tile.</summary>
        ReachTarget,
        /// <summary>On the target tile, which may hold furniture (a bed, a chair) as the last step.</summary>
        CanStandOnTargetPosition,
        /// <summary>On the target tile or one of its 8 neighbours.</summary>
        Adjacent,
        /// <summary>On one of the target's 8 neighbours (or where the agent already stands, if that touches it).</summary>
        AdjacentToTarget,
        /// <summary>Like AdjacentToTarget.</summary>
        StopAdjacent,
        /// <summary>The target tile if it can be reached, else a neighbour.</summary>
        TryAdjacent,
        /// <summary>On the target tile or one of its 4 orthogonal neighbours at the same height.</summary>
        TouchTargetInteractionCellsOnSameLevel,
    }

    /// <summary>The pathfinder of one map.</summary>
    public partial class MapPathfinder
    {
        private readonly Map _map;
        public MapPathfinder(Map map) { _map = map; }

        static readonly (int dx, int dz)[] Dirs = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

        /// <summary>The shortest path from start to a tile allowed by pathEnd; pathMapSpace starts with the start
        /// tile and ends at the goal (null when there is none). The agent, if given, may be standing on furniture.</summary>
        public (bool found, List<Vector3I> pathMapSpace) GetFullPath(Vector3I start, Vector3I target, PathEndBehavior pathEnd, Agent agent)
        {
            start = Flat(start); target = Flat(target);
            var furniture = _map.FurnitureTiles();
            bool Walkable(Vector3I t) => _map.IsWalkable(t, furniture);
            if (pathEnd == PathEndBehavior.TryAdjacent)
            {
                var exact = Search(start, t => t == target && Walkable(t), null, furniture);
                return exact != null ? (true, exact) : GetFullPath(start, target, PathEndBehavior.AdjacentToTarget, agent);
            }
            Func<Vector3I, bool> goal = pathEnd switch
            {
                PathEndBehavior.ExactPosition or PathEndBehavior.ReachTarget => t => t == target && (Walkable(t) || t == start),
                PathEndBehavior.CanStandOnTargetPosition => t => t == target && _map.HasGroundSupportAt(t),
                PathEndBehavior.Adjacent => t => Cheb(t, target) <= 1 && (Walkable(t) || t == start),
                PathEndBehavior.TouchTargetInteractionCellsOnSameLevel => t => Manh(t, target) <= 1 && (Walkable(t) || t == start),
                _ => t => Cheb(t, target) == 1 && (Walkable(t) || t == start), // AdjacentToTarget, StopAdjacent
            };
            var path = Search(start, goal, pathEnd == PathEndBehavior.CanStandOnTargetPosition ? target : null, furniture);
            return (path != null, path);
        }

        /// <summary>Whether target can be walked to (standing on it) from start.</summary>
        public bool Reachable(Vector3I start, Vector3I target)
            => GetFullPath(start, target, PathEndBehavior.ReachTarget, null).found;


        /// <summary>Breadth-first search; every step costs one tick, diagonal or not. Diagonal steps may not cut a
        /// blocked corner. A tile that blocks walking is entered only if it is the allowed last step.</summary>
        internal List<Vector3I> Search(Vector3I start, Func<Vector3I, bool> goal, Vector3I? enterableGoal = null, HashSet<(int, int)> furniture = null)
        {
            furniture ??= _map.FurnitureTiles();
            bool Walkable(Vector3I t) => _map.IsWalkable(t, furniture);
            var prev = new Dictionary<Vector3I, Vector3I> { [start] = start };
            var queue = new Queue<Vector3I>(); queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (goal(t))
                {
                    var path = new List<Vector3I> { t };
                    while (path[^1] != start) path.Add(prev[path[^1]]);
                    path.Reverse();
                    return path;
                }
                if (enterableGoal.HasValue && t == enterableGoal.Value && t != start) continue;
                foreach (var (dx, dz) in Dirs)
                {
                    var n = new Vector3I(t.X + dx, 0, t.Z + dz);
                    if (prev.ContainsKey(n)) continue;
                    bool open = Walkable(n) || (enterableGoal.HasValue && n == enterableGoal.Value && _map.HasGroundSupportAt(n));
                    if (!open) continue;
                    if (dx != 0 && dz != 0 && (!Walkable(new Vector3I(t.X + dx, 0, t.Z)) || !Walkable(new Vector3I(t.X, 0, t.Z + dz))))
                        continue;
                    prev[n] = t;
                    queue.Enqueue(n);
                }
            }
            return null;
        }

        static Vector3I Flat(Vector3I v) => new(v.X, 0, v.Z);
        static int Cheb(Vector3I a, Vector3I b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Z - b.Z));
        static int Manh(Vector3I a, Vector3I b) => Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);
    }

    /// <summary>An agent's view of its map's pathfinder (Agent.PathFinder returns one).</summary>
    public partial class AgentPathFinder
    {
        public readonly Agent Agent;
        public AgentPathFinder(Agent agent) { Agent = agent; }

        /// <summary>The path from the agent's tile to targetWorld, or null.</summary>
        public List<Vector3I> GetPathTo(Vector3 targetWorld, PathEndBehavior pathEnd = PathEndBehavior.ExactPosition)
        {
            var map = Agent?.Map;
            if (map == null) return null;
            return map.Pathfinder.GetFullPath(Agent.PositionWorld.ToMapSpace(), targetWorld.ToMapSpace(), pathEnd, Agent).pathMapSpace;
        }

        public bool IsPathReachable(Vector3 targetWorld, PathEndBehavior pathEnd = PathEndBehavior.ExactPosition)
            => GetPathTo(targetWorld, pathEnd) != null;
    }
}
