/*
 * Finds a prisoner for a warden to talk to and wraps the choice in a TaskTalk. NextTask accepts
 * only a Human who has warden priority and is not downed, then asks NextPrisonerToWorkOn for a
 * captive. That method filters spawned humans on the active map, using NeedsAWarden to judge by
 * prisoner mode and IsBeingTalkedTo to keep two player pawns off the same captive. Any exception
 * is logged and reported as no task.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using System;
using System.Linq;

namespace AshChains
{
    /// <summary>
    /// Conversation work for wardens: picks the most resistant reachable prisoner that needs a
    /// warden, nearest first among equals, and starts a talk with them.
    /// </summary>
    internal static class WardenSocial
    {
        public static bool NextTask(Agent agent, out Task task)
        {
            task = null;
            try {
                // Agents that are not Humans never get conversation work.
                if (!(agent is Human warden))
                    return false;
                if (!WardenWork.IsWarden(warden))
                    return false;
                // A null Health counts as downed, so such a warden gets no task.
                if (warden.Health?.IsDowned ?? true)
                    return false;

                Human captive = NextPrisonerToWorkOn(warden);
                if (captive == null)
                    return false;

                task = new TaskTalk(warden, captive);
                return true;
            }
            catch (Exception ex) {
                ChainsMod.Log("[social] NextTask failed: " + ex.Message);
                task = null;
                return false;
            }
        }

        private static Human NextPrisonerToWorkOn(Human warden)
        {
            Map map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null)
                return null;

            // Because && short-circuits, the path reachability test runs only for captives that
            // pass every earlier check. Of two captives with resistance 3, one 4 units away and
            // one 10 units away, the nearer wins; squared distance keeps the same order without a
            // square root. Returns null when nobody qualifies.
            return map.GetSpawnedEntities<Human>()
                .Where(c => c != null
                    && !c.IsDestroyed
                    && CaptiveState.IsCaptive(c)
                    && NeedsAWarden(c)
                    && c.NextInteractionTime < Ascent.Worlds.World.Active.Time.CurrentTime
                    && !CarryManager.IsCarrying(c)
                    && !(c.Health?.IsDowned ?? true)
                    && !FeedManager.IsFeeding(c)
                    && !IsBeingTalkedTo(map, c, warden)
                    && warden.PathFinder.IsPathReachable(c.PositionWorld,
                        Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent))
                .OrderByDescending(c => CaptiveState.ResistanceOf(c))
                .ThenBy(c => c.PositionWorld.DistanceSquaredTo(warden.PositionWorld))
                .FirstOrDefault();
        }

        private static bool NeedsAWarden(Human c)
        {
            // Recruit needs a talk only while resistance is above zero; Hold, Release, Execute,
            // Ransom and Enslave never do.
            switch (CaptiveState.ModeOf(c)) {
                case PrisonerMode.Recruit:
                    return CaptiveState.ResistanceOf(c) > 0f;
                case PrisonerMode.Interrogate:
                    return true;
                case PrisonerMode.Torture:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The calling warden is skipped so that their own talk does not block them, and only
        /// player-faction pawns are considered.
        /// </summary>
        private static bool IsBeingTalkedTo(Map map, Human captive, Human except)
        {
            foreach (Human other in map.GetSpawnedEntities<Human>()) {
                if (other == null || other == except || other.IsDestroyed)
                    continue;
                if (other.Faction != Ascent.Worlds.FactionDecOf.Player)
                    continue;
                // A pawn counts only while TaskTalk is its active task and the talk's target is
                // this exact captive.
                if (other.ActiveTask is TaskTalk talk && Patch_TaskWorkerTalk.TargetOf(talk) == captive)
                    return true;
            }
            return false;
        }
    }
}
