// AshChains — captive confinement: a taken colonist stays in the cell.
//
// This owns the decide step for captives (and escapees) in the native
// BehaviorTreeDec prefix, so no other code decides for them. Per decide:
//
//   not a captive    →  whatever is queued for them (escapees).
//   sanctioned or carried  →  nothing.
//   downed           →  TaskIncapacitated.
//   awake            →  a queued task first; otherwise an idle at the next
//                       wander hop inside their cell, or where they stand.
//
// The tick keeps the set of inert (downed or carried) captives, clears a
// mental state a captive falls into, and sets a captive who comes round
// back on a walkable cell with a fresh task list.

using System;
using System.Collections.Generic;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace AshChains
{
    internal static class Confinement
    {
        /// <summary>
        /// Captives seen downed or carried on the last tick; a captive leaving this set is the
        /// signal that they have come round.
        /// </summary>
        private static readonly HashSet<Agent> _inert = new HashSet<Agent>();

        public static bool IsAwake(Agent a)
        {
            try
            {
                // Any exception or missing state counts as not awake, so callers treat a
                // half-built agent as inert.
                if (a == null || a.IsDestroyed || !a.IsSpawned) return false;
                if (CarryManager.IsCarrying(a)) return false;
                if (CaptiveState.IsSanctioned(a)) return false;
                // Missing Health is read as downed, never as awake.
                return !(a.Health?.IsDowned ?? true);
            }
            catch { return false; }
        }

        public static bool IsInert(Agent a) => a != null && _inert.Contains(a);

        /// <summary>
        /// Escapees are owned too, so their decide step also bypasses the native tree and only ever
        /// runs queued tasks.
        /// </summary>
        internal static bool Owns(Agent a) => a != null && (CaptiveState.IsCaptive(a) || Escape.IsEscaping(a));

        internal static bool Decide(Agent a, out Task task)
        {
            task = null;
            try
            {
                // Non-captives reaching here are escapees: they get only what is queued, and an
                // empty queue yields no task.
                if (!CaptiveState.IsCaptive(a))
                    return a.Tasks != null && a.Tasks.TryDequeue(ref task);

                // Returning false with a null task leaves the agent without a new task while
                // sanctioned or being carried.
                if (CaptiveState.IsSanctioned(a) || CarryManager.IsCarrying(a)) return false;

                // Missing Health counts as downed, matching IsAwake.
                if (a.Health?.IsDowned ?? true)
                {
                    task = new TaskIncapacitated(a);
                    return true;
                }

                if (a.Tasks != null && a.Tasks.TryDequeue(ref task)) return true;

                Vector3I here = a.PositionWorld.ToMapSpace();
                var human = a as Human;
                // Only a Human can wander; any other agent, or a null hop, idles on its own cell.
                Vector3I? hop = human == null ? null : PrisonWander.NextHop(human);
                task = new TaskIdle(a, hop ?? here, 0);
                return true;
            }
            catch (Exception e)
            {
                ChainsMod.Log("[confine] brain failed: " + e.Message);
                task = null;
                return false;
            }
        }

        public static void OnTick()
        {
            if (!CaptiveState.AnyCaptives)
            {
                if (_inert.Count > 0) _inert.Clear();
                return;
            }

            // Drop agents that stopped being captives so a later recapture re-runs the inert
            // transition.
            _inert.RemoveWhere(a => a == null || !CaptiveState.IsCaptive(a));

            foreach (var c in CaptiveState.All)
            {
                try
                {
                    if (c == null || c.IsDestroyed || !c.IsSpawned) continue;
                    if (CaptiveState.IsSanctioned(c)) continue;

                    // Runs before the inert check, so a downed or carried captive also loses its
                    // mental state.
                    if (c.Mental != null && c.Mental.InMentalState)
                    {
                        // A failing EndMentalState is swallowed; the log line below is still
                        // written.
                        try { c.Mental.EndMentalState(); } catch { }
                        ChainsMod.Log("[confine] cleared a mental state on " + Name(c) + " — a prisoner does not get to have one");
                    }

                    bool inert = CarryManager.IsCarrying(c) || (c.Health?.IsDowned ?? true);
                    if (inert)
                    {
                        // Add returns true only on the transition into inert, so tasks are cleared
                        // once rather than every tick.
                        if (_inert.Add(c))
                        {
                            c.ClearAllTasks();
                            // A carried body is left without a refreshed task so nothing starts
                            // moving it against the carry.
                            if (!CarryManager.IsCarrying(c)) c.RefreshActiveTask();
                        }
                        continue;
                    }

                    // Remove returns true only on the first awake tick after being inert.
                    if (_inert.Remove(c))
                    {
                        try
                        {
                            Vector3I cell = CarryManager.NearestWalkable(c.PositionWorld.ToMapSpace());
                            // If the walkable lookup or move throws, the captive stays where they
                            // are but still gets a fresh task list.
                            c.MoveTo(cell.ToWorldSpace());
                        }
                        catch { }
                        c.ClearAllTasks();
                        c.RefreshActiveTask();
                        ChainsMod.Log("[confine] " + Name(c) + " has come round — awake, on their feet, confined to the cell");
                    }
                }
                catch (Exception e)
                {
                    ChainsMod.Log("[confine] tick failed for a captive: " + e.Message);
                }
            }
        }

        public static void Clear() => _inert.Clear();

        private static string Name(Agent a) => a?.Name?.ShortName ?? "captive";
    }

    [GamePatch(typeof(BehaviorTreeDec), "TryGetTaskFor")]
    internal static class Patch_CaptiveBrain
    {
        private static bool Prefix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                // Fast path: with no captives or escapees every agent goes to the native tree.
                if (!CaptiveState.AnyCaptives && !Escape.AnyEscaping) return true;
                if (!Confinement.Owns(agent)) return true;
                // Skipping the original means the result of Decide, even false, is final for owned
                // agents.
                __result = Confinement.Decide(agent, out task);
                return false;
            }
            catch (Exception e)
            {
                ChainsMod.Log("[confine] brain prefix failed: " + e.Message);
                // On failure the native tree decides, so an error never leaves the agent without a
                // decision step.
                return true;
            }
        }
    }
}
