using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AshChains
{
  // Bed / cell-block enforcement.
    //
    //     Three levers:
    //       1. Patch_SleepAutoPick  — need-driven: never pick a bed colonists may not use.
    //       2. Patch_SleepContextAction — player right-click "Sleep in this bed": hidden
    //          for a bed colonists may not use.
    //       3. BedEnforcement.EvictIllegalSleepers — stop any player colonist who is
    //          sleeping in a bed colonists may not use.
    // ============================================================================
    //  BedEnforcement
    //
    //  Read-only against game state except for the one corrective act this mod
    //  makes: stopping a colonist's current task.
    internal static class BedEnforcement
    {
        /// <summary>
        /// Looked up once. If the field is missing, BedOf returns null for every task, so no sleep
        /// is ever treated as aimed at a bed.
        /// </summary>
        private static readonly FieldInfo _bedField =
            AccessTools.Field(typeof(TaskSleep), "bed");

        /// <summary>
        /// Type.EmptyTypes selects the parameterless overload. A null handle sends StopCurrentTask
        /// straight to ClearAllTasks.
        /// </summary>
        private static readonly MethodInfo _stopCurrentTask =
            AccessTools.Method(typeof(Agent), "StopCurrentTask", Type.EmptyTypes);

        private static int _tick;

        /// <summary>The bed a SLEEP task is aimed at, or null for any other task.</summary>
        internal static Bed BedOf(Task t)
        {
            // The type test comes first so that other tasks never reach the reflection read.
            if (!(t is TaskSleep))
                return null;

            try
            {
                return _bedField?.GetValue(t) as Bed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The player colonist currently sleeping in a given bed, if any.</summary>
        public static Human SleeperIn(Bed bed)
        {
            if (bed == null)
                return null;

            try
            {
                Map map = World.Active?.HomeMap;
                if (map == null)
                    return null;

                // Matches on the task's target, so a colonist still walking to the bed counts too.
                // If two colonists aim at one bed, only the first found is returned.
                return map.GetSpawnedEntities<Human>()
                          .FirstOrDefault(h =>
                              h != null
                              && !h.IsDestroyed
                              && h.Faction == FactionDecOf.Player
                              && BedOf(h.ActiveTask) == bed);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stops any player colonist whose current SLEEP lands in a bed colonists may not use.
        /// Covers both the auto pick and a player right-clicking a foreign bed.
        /// </summary>
        public static void EvictIllegalSleepers()
        {
            try
            {
                Map map = World.Active?.HomeMap;
                if (map == null)
                    return;

                // ToList gives a fixed copy, so stopping tasks inside the loop works on a list
                // that does not change.
                foreach (Human h in map.GetSpawnedEntities<Human>().ToList())
                {
                    if (h == null || h.IsDestroyed || h.Faction != FactionDecOf.Player)
                        continue;

                    // A colonist still on the way to the bed is also stopped, not only one already
                    // lying in it.
                    Bed bed = BedOf(h.ActiveTask);
                    if (bed == null)
                        continue;

                    if (RoomQuery.ColonistMayUse(bed))
                        continue;

                    StopCurrentTask(h);
                    ChainsMod.Log(
                        $"[bed] evicted {h.Name?.ShortName} from {bed.ShortNameOrLabel} — not a colonist bed");
                }
            }
            catch (Exception ex)
            {
                // One exception ends the whole pass. Colonists not yet checked wait for the next
                // 120-tick run.
                ChainsMod.Log("[bed] eviction sweep failed: " + ex.Message);
            }
        }

        // ---- recall ----------------------------------------------------------

        private static void StopCurrentTask(Agent a)
        {
            try
            {
                // If the invoke throws, control falls through to ClearAllTasks, which drops more
                // than the current task.
                if (_stopCurrentTask != null)
                {
                    _stopCurrentTask.Invoke(a, null);
                    return;
                }
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[bed] StopCurrentTask via reflection failed: " + ex.Message);
            }

            // Last-resort fallback should the reflection handle ever be unavailable.
            a.ClearAllTasks();
        }


        /// <summary>
        /// Runs once per tick. Keeps the bed roles in step and, on a slower cadence,
        /// stops anyone sleeping in a bed colonists may not use.
        /// </summary>
        public static void OnTick()
        {
            _tick++;

            // 120 is a multiple of 15, so every eviction pass runs right after a Reconcile in the
            // same call. At tick 120 both blocks run, in this order.
            if (_tick % 15 == 0)
            {
                BedRoles.Reconcile();
                BedRoles.AdoptNewBeds();
            }

            if (_tick % 120 != 0)
                return;

            // Prune runs every 120 ticks whether or not any prisoner bed exists.
            BedRoles.Prune();

            // Nothing to evict without a prisoner bed.
            if (!RoomQuery.AnyPrisonerBed())
                return;

            EvictIllegalSleepers();
        }

        // ---- legal bed -----------------------------------------------------------

        internal static Bed LegalBedFor(Agent agent)
        {
            // The best reachable, unreserved bed colonists may use.
            return EntitySelector.GetSpawned<Bed>(b => RoomQuery.ColonistMayUse(b)
                                    && !ReservationManager.IsReservedBySomeoneElse(b, agent)
                                    && agent.PathFinder.IsPathReachable(b.PositionWorld,
                                            Ascent.Maps.Pathfinder.PathEndBehavior.CanStandOnTargetPosition))
                        .OrderByDescending(b => b.Stats.GetValue(StatDecOf.RestQuality))
                        .FirstOrDefault();
        }
    }

    // ---- auto pick -------------------------------------------------------------
    [GamePatch(typeof(TaskWorker_Sleep), nameof(TaskWorker_Sleep.TryGetTaskFor))]
    internal static class Patch_SleepAutoPick
    {
        private static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                // If the game found no task, there is nothing to redirect.
                if (!__result)
                    return;

                Bed bed = BedEnforcement.BedOf(task);
                // A null bed means this is not a sleep task or the field could not be read. Such a
                // task is left alone.
                if (bed == null || RoomQuery.ColonistMayUse(bed))
                    return;

                Bed legal = BedEnforcement.LegalBedFor(agent);
                // With no usable bed, the sleep task is cancelled rather than left pointing at the
                // forbidden bed.
                if (legal == null)
                {
                    task = null;
                    __result = false;
                }
                else
                {
                    // The replacement goes to the reachable bed with the highest RestQuality that
                    // no one else has reserved.
                    task = new TaskSleep(agent, legal);
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves the game's own choice in place. The periodic eviction
                // sweep may stop it later.
                ChainsMod.Log("[bed] sleep auto-pick guard failed: " + ex.Message);
            }
        }
    }

    // ---- context menu ----------------------------------------------------------
    //
    // Emptying the result of GetContextActionsFor removes the "Sleep" entry.
    [GamePatch(typeof(TaskWorker_Sleep), nameof(TaskWorker_Sleep.GetContextActionsFor))]
    internal static class Patch_SleepContextAction
    {
        private static void Postfix(Agent agent, Entity target,
                                    ref IEnumerable<ButtonData> __result)
        {
            try
            {
                // A null list has nothing to hide, and targets that are not beds keep their
                // actions.
                if (__result == null || !(target is Bed bed))
                    return;

                if (RoomQuery.ColonistMayUse(bed))
                    return;

                // This replaces the whole list, so every action this worker offers for that bed
                // goes, not just Sleep.
                __result = Enumerable.Empty<ButtonData>();
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[bed] sleep context guard failed: " + ex.Message);
            }
        }
    }
    // ============================================================================
    //  BED ALERT
    //
    //  AlertWorker_Beds.ShouldDisplay fires when humans outnumber beds. Counting beds
    //  that no human may legally use hides the alert whenever the real shortage is
    //  covered by beds sitting in cell blocks. Tighten that one comparison; no game
    //  source is touched and no state is written.
    // ============================================================================

    [GamePatch(typeof(AlertWorker_Beds), nameof(AlertWorker_Beds.ShouldDisplay))]
    internal static class Patch_BedAlertCount
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                // No captivity bed means no cell block: the game's count stands.
                if (!RoomQuery.AnyCaptivityBed())
                    return;

                World w = World.Active;
                // Only the home map is recounted. On any other map the game's result stands.
                if (w?.ActiveMap == null || w.ActiveMap != w.HomeMap)
                    return;

                int humans = w.ActiveMap.GetSpawnedEntities<Human>()
                              .Count(h => h != null && h.Faction == FactionDecOf.Player);
                int usableBeds = w.ActiveMap.GetSpawnedEntities<Bed>()
                                  .Count(RoomQuery.ColonistMayUse);

                // Overwritten both ways, so the alert can also clear. Example: 5 colonists, 6
                // beds, 2 of them in a cell block, gives 4 usable beds and 5 > 4, so the alert
                // shows.
                __result = humans > usableBeds;
            }
            catch
            {
                // On failure the game's own result is left alone.
            }
        }
    }
}
