using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace AshChains
{
    /// <summary>
    /// The Warden job and the TaskDec the feed crew attaches.
    ///
    /// The decs are created once and reused; Ensure only registers them again when the database
    /// no longer holds the same instances.
    /// </summary>
    internal static class WardenWork
    {
        /// <summary>
        /// These names are the dec keys that saves refer to; changing them breaks existing
        /// references.
        /// </summary>
        internal const string CategoryName = "AshWarden";
        internal const string FeedTaskName = "AshChainsFeedPrisoner";

        private static WorkCategoryDec _category;
        private static TaskDec _feedTask;

        internal static WorkCategoryDec Category => _category;

        public static void Ensure()
        {
            try {
                // Already registered and still alive — leave it.
                if (_category != null && _feedTask != null
                    && Database<WorkCategoryDec>.Get(CategoryName) == _category
                    && Database<TaskDec>.Get(FeedTaskName) == _feedTask)
                    return;

                // Prefer the live instance so new agents store a stable reference.
                WorkCategoryDec cat = Database<WorkCategoryDec>.Get(CategoryName)
                    ?? Database.Create<WorkCategoryDec>(CategoryName);
                if (cat == null) {
                    ChainsMod.Log("[warden] could not get/create WorkCategoryDec");
                    return;
                }

                cat.Label = "Warden";
                cat.PriorityOrder = 55;
                cat.Skill = null;              // no crafting skill involved

                TaskDec feed = Database<TaskDec>.Get(FeedTaskName)
                    ?? Database.Create<TaskDec>(FeedTaskName);
                if (feed == null) {
                    ChainsMod.Log("[warden] could not get/create feed TaskDec");
                    return;
                }

                // Keeps an existing worker so that state already attached to it is not replaced.
                if (!(feed.TaskWorker is FeedTaskWorker))
                    feed.TaskWorker = new FeedTaskWorker();
                // The worker has to point back at this dec.
                feed.TaskWorker.TaskDec = feed;

                feed.Category = cat;
                feed.AllowDrafted = false;
                feed.CanTargetSelf = false;
                feed.AllowUnknown = false;

                // Replaces the category's task list, so the feed task is its only entry.
                cat.Tasks = new List<TaskDec> { feed };

                // The fields are set only after both decs are ready, so a failure partway leaves
                // them null.
                _category = cat;
                _feedTask = feed;
                ChainsMod.Log("[warden] work category + feed task registered");
            }
            catch (Exception ex) {
                ChainsMod.Log("[warden] Ensure failed: " + ex.Message);
            }
        }

        public static int PriorityOf(Human h)
        {
            try {
                // Before Ensure has run, every pawn reads as priority 0 and so as not a warden.
                if (_category == null || h?.Priorities == null)
                    return 0;
                return h.Priorities.GetPriorityFor(_category);
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// A priority of 0 means the job is disabled.
        /// </summary>
        public static bool IsWarden(Human h) => PriorityOf(h) > 0;

        /// <summary>
        /// True when at least one player pawn on the active map that is not downed has Warden
        /// enabled.
        /// </summary>
        public static bool AnyWardenAssigned()
        {
            try {
                Map map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null || _category == null)
                    return false;
                foreach (Human h in map.GetSpawnedEntities<Human>()) {
                    if (h == null || h.Faction != Ascent.Worlds.FactionDecOf.Player)
                        continue;
                    if (h.Health?.IsDowned ?? true)
                        continue;
                    if (IsWarden(h))
                        return true;
                }
                return false;
            }
            catch {
                return false;
            }
        }
    }

    /// <summary>
    /// Hands a warden the next prisoner job: feeding first, then conversation work.
    /// </summary>
    internal sealed class FeedTaskWorker : TaskWorker
    {
        /// <summary>
        /// The order sets the priority: a hungry prisoner is always fed before any talk is
        /// considered.
        /// </summary>
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            // Feeding first, then conversation work.
            if (FeedManager.NextTask(agent, out task))
                return true;
            if (WardenSocial.NextTask(agent, out task))
                return true;
            task = null;
            return false;
        }
    }

    /// <summary>
    /// Turns Warden on at the lowest enabled priority for every pawn that gets its default
    /// work priorities.
    /// </summary>
    [GamePatch(typeof(Human), "InitializeDefaultWorkPriorities")]
    internal static class Patch_DefaultWorkPriorities
    {
        /// <summary>
        /// Treated as the lowest enabled priority; 0 would disable the job.
        /// </summary>
        private const int LowestEnabled = 4;

        private static void Postfix(Human __instance)
        {
            try {
                WorkCategoryDec warden = WardenWork.Category;
                // Pawns initialised before Ensure runs do not get the Warden priority.
                if (warden != null)
                    __instance.Priorities?.SetPriority(warden, LowestEnabled);
            }
            catch (Exception ex) {
                ChainsMod.Log("[warden] default-priority postfix failed: " + ex.Message);
            }
        }
    }
}
