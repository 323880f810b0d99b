/*
 * Runs the warden side of prisoner feeding as small state machines, with jobs kept in a static
 * list and looked up by warden. NextTask is asked for each warden's next task: it claims a hungry
 * captive and reachable food, then moves the job through its phases. Phase 0 walks to the food and
 * picks up a portion, phase 1 carries it to the captive, and phase 2 waits out a feed timer before
 * the nutrition is applied. Captives who are not downed instead get the meal set down in their
 * cell and an order to eat it, and the meal stays reserved until ReleaseFinishedMeals sees it
 * gone. OnTick must run regularly to drop invalid jobs, time jobs out and renew food reservations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using HarmonyLib;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.AI;

namespace AshChains;

internal static class FeedManager
{
    /// <summary>
    /// Phase 0 means heading for the food, 1 means carrying it, and 2 means the feed timer is
    /// running. Food starts as the chosen stack and is replaced by whatever the haul tracker holds
    /// after pickup. FeedDoneAt is in game seconds.
    /// </summary>
    private sealed class Job
    {
        public Human Warden;
        public Human Captive;
        public Item? Food;

        public int Phase;
        public int Ticks;
        public double FeedDoneAt;
    }

    /// <summary>
    /// A job is aborted once it exceeds this many OnTick calls counted while the game is unpaused.
    /// </summary>
    private const int MaxTicks = 9000;

    /// <summary>
    /// Normalized food need below this makes a captive a candidate. For example, 0.50 qualifies and
    /// 0.60 does not.
    /// </summary>
    private const float HungryBelow = 0.55f;

    private static readonly List<Job> _jobs = new();

    /// <summary>
    /// Each meal set down for a self-feeding captive is paired with the warden holding its
    /// reservation, so the reservation can be cleared later.
    /// </summary>
    private static readonly List<(Item Food, Human Handled)> _mealsHeldForCaptives = new();

    /// <summary>
    /// Handle to HaulTracker's private hauledItem field. When the field is not found it is null,
    /// and ClearHauledWithoutDropping falls back to StopHauling.
    /// </summary>
    private static readonly FieldInfo? _hauledItemField = AccessTools.Field(typeof(HaulTracker), "hauledItem");

    /// <summary>
    /// Returns 0 when there is no active world or time, or when reading the time throws.
    /// </summary>
    private static double Now()
    {
        try
        {
            return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Total nutrition of the stack times 1500 seconds, with a floor of 1. For example, 0.3 per
    /// unit × 2 units = 0.6, which gives 900 s. Null food gives a total of 0 and so 1 s. Any
    /// exception gives 1000 s.
    /// </summary>
    private static double FeedDuration(Item? food)
    {
        try
        {
            float total = NutritionOf(food) * (food?.StackCount ?? 0);
            return Math.Max(1.0, total * 15.0 * 100.0);
        }
        catch
        {
            return 1000.0;
        }
    }

    /// <summary>
    /// Per-unit nutrition. Returns 0 for null, for items that are not edible, for missing props and
    /// on exceptions.
    /// </summary>
    internal static float NutritionOf(Item? item)
    {
        try
        {
            if (item != null && item.TryGetComponent<EdibleComponent>(out var edible))
            {
                if (edible?.EdibleProps != null)
                {
                    return edible.EdibleProps.Nutrition;
                }
            }
        }
        catch
        {
        }

        return 0f;
    }

    /// <summary>
    /// Missing world or time counts as paused, because the null scale becomes 0. An exception
    /// counts as running.
    /// </summary>
    private static bool Running()
    {
        try
        {
            var ts = World.Active?.Time?.TimeScale;
            return (ts ?? 0f) > 0f;
        }
        catch
        {
            return true;
        }
    }

    public static bool IsFeeding(Agent? captive)
    {
        return _jobs.Any(j => j.Captive == captive);
    }

    /// <summary>
    /// Returns true with a task to do now, or false with a null task. Repeated calls advance the
    /// job one step at a time.
    /// </summary>
    public static bool NextTask(Agent? agent, out Task? task)
    {
        task = null;
        try
        {
            if (agent is not Human warden)
            {
                return false;
            }

            if (!CaptiveState.AnyCaptives)
            {
                return false;
            }

            // Only an existing job is validated here. A fresh claim from TryClaim has just been
            // built from checked inputs.
            Job? job = _jobs.FirstOrDefault(j => j.Warden == warden);
            if (job == null)
            {
                job = TryClaim(warden);
                if (job == null)
                {
                    return false;
                }
            }
            else if (!Valid(job))
            {
                Abort(job, "job no longer valid");
                return false;
            }

            Vector3I wardenTile = warden.PositionWorld.ToMapSpace();
            if (job.Phase == 0)
            {
                Vector3I foodTile = job.Food!.PositionWorld.ToMapSpace();
                Vector3I approach = Approach(warden, foodTile);
                if (!Arrived(wardenTile, approach))
                {
                    if (!Issue(job, warden, approach, out task))
                    {
                        return false;
                    }

                    return true;
                }

                // The portion is sized to the captive's hunger. Phase is set to 1 before the null
                // check, so an abort here takes Abort's phase 1 branch.
                int portion = Portion(job.Captive, job.Food!);
                warden.Haul.StartHauling(job.Food!, portion);
                job.Food = warden.Haul.HauledItem;
                job.Phase = 1;
                if (job.Food == null)
                {
                    Abort(job, "pick-up produced nothing");
                    return false;
                }

                ChainsMod.Log($"[feed] {Name(warden)} picked up {portion}x {job.Food!.ShortNameOrLabel} for {Name(job.Captive)}");
            }

            // Checked for phases 1 and 2, including right after a pickup in the same call.
            if (warden.Haul.HauledItem == null)
            {
                Abort(job, "meal is gone");
                return false;
            }

            if (job.Phase == 1)
            {
                Vector3I capTile = job.Captive!.PositionWorld.ToMapSpace();
                if (SelfFeeds(job.Captive!))
                {
                    // Non-downed captives feed themselves, so the warden only needs a spot inside
                    // the cell.
                    Vector3I? seat = DropTile(job.Captive!, warden);
                    if (seat == null)
                    {
                        Abort(job, "nowhere inside the cell to put the meal down");
                        return false;
                    }

                    // The warden walks toward the seat until standing somewhere the captive can
                    // reach without leaving the room. The meal is then dropped where the warden
                    // stands, which is not necessarily the seat.
                    if (!Patch_TaskEat_GetToils.ReachableWithoutLeavingRoom(job.Captive!, wardenTile))
                    {
                        if (!Issue(job, warden, seat.Value, out task))
                        {
                            return false;
                        }

                        return true;
                    }

                    // DropForCaptive removes the job, so no task is returned.
                    DropForCaptive(job, warden);
                    return false;
                }

                // The cell tiles limit the approach to the inside of the captive's enclosed room.
                // A null set means the captive is not in an enclosed room, so any adjacent spot
                // will do.
                var cell = CellTilesOf(job.Captive!);
                Vector3I approach = Approach(warden, capTile, cell);
                // The timer is set once, on entry to phase 2. Later calls skip this block and go
                // straight to the wait below.
                if ((cell == null || cell.Contains(wardenTile)) && Arrived(wardenTile, approach))
                {
                    job.Phase = 2;
                    job.FeedDoneAt = Now() + FeedDuration(job.Food);
                }
                else
                {
                    if (!Issue(job, warden, approach, out task))
                    {
                        return false;
                    }

                    return true;
                }
            }

            // Phase 2: the warden idles in place until the timer expires, and is then fed on the
            // first call past FeedDoneAt.
            if (Now() < job.FeedDoneAt)
            {
                task = new TaskIdle(warden, wardenTile, 0);
                return true;
            }

            Feed(job);
            return false;
        }
        catch (Exception ex)
        {
            // The job is left in the list here. It is still subject to OnTick's validity check and
            // timeout.
            ChainsMod.Log("[feed] NextTask failed: " + ex.Message);
            task = null;
            return false;
        }
    }

    /// <summary>
    /// Being next to the approach tile counts as arrived, not only standing on it.
    /// </summary>
    private static bool Arrived(Vector3I wardenTile, Vector3I approach)
    {
        return TaskUtility.IsNextTo(wardenTile, approach);
    }

    /// <summary>
    /// Tries, in order: the target itself, then its four horizontal neighbours, then the nearest
    /// allowed tile by X/Z Manhattan distance. A tile is usable only if it is inside the allowed
    /// set, supported, unobstructed and reachable by the warden. With no allowed set, the last
    /// resort is the nearest walkable tile, but only if the warden can reach it.
    /// </summary>
    private static Vector3I Approach(Human warden, Vector3I target, HashSet<Vector3I>? allowed = null)
    {
        var map = World.Active?.ActiveMap;
        if (map == null)
        {
            return target;
        }

        bool onTarget(Vector3I t) => allowed == null || allowed.Contains(t);
        bool standable(Vector3I t) => map.HasGroundSupportAt(t) && !map.HasNavigationObstructionAt(t);
        bool reaches(Vector3I t) => warden.PathFinder.IsPathReachable(t.ToWorldSpace(), Pathfinder.PathEndBehavior.OnTarget);
        bool usable(Vector3I t) => onTarget(t) && standable(t) && reaches(t);

        if (usable(target))
        {
            return target;
        }

        foreach (var offset in new[]
                 {
                     new Vector3I( 1, 0,  0),
                     new Vector3I(-1, 0,  0),
                     new Vector3I( 0, 0,  1),
                     new Vector3I( 0, 0, -1),
                 })
        {
            var tile = new Vector3I(target.X + offset.X, target.Y, target.Z + offset.Z);
            // The neighbour's Y is reset to the terrain height so tiles on slopes are tested at
            // ground level.
            tile.Y = map.GetTerrainHeightAtPosition(tile.X, tile.Z);
            if (usable(tile))
            {
                return tile;
            }
        }

        if (allowed != null)
        {
            // Returns the first, i.e. the closest usable allowed tile. When none exists the target
            // is returned unchanged.
            foreach (var tile in allowed.Where(usable).OrderBy(t => Math.Abs(t.X - target.X) + Math.Abs(t.Z - target.Z)))
            {
                return tile;
            }

            return target;
        }

        var fallback = CarryManager.NearestWalkable(target);
        return reaches(fallback) ? fallback : target;
    }

    /// <summary>
    /// Returns null when there is no map, no captive, no room, the room is not enclosed, or an
    /// exception is thrown.
    /// </summary>
    private static HashSet<Vector3I>? CellTilesOf(Human captive)
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null || captive == null)
            {
                return null;
            }

            var room = RoomQuery.RoomAt(map, captive.PositionWorld.ToMapSpace());
            if (room == null || !room.IsEnclosed())
            {
                return null;
            }

            return new HashSet<Vector3I>(room.Tiles());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An unreachable destination aborts the whole job, and callers then return no task.
    /// </summary>
    private static bool Issue(Job job, Human warden, Vector3I dest, out Task? task)
    {
        var move = new TaskMove(warden, dest.ToWorldSpace(), false, false);
        if (!move.CanComplete())
        {
            Abort(job, "cannot reach the target");
            task = null;
            return false;
        }

        task = move;
        return true;
    }

    /// <summary>
    /// Runs backwards so RemoveAt does not skip entries. An entry is dropped when either side is
    /// null or destroyed, or when the meal is no longer spawned. Cleanup errors are swallowed so
    /// the entry is still removed.
    /// </summary>
    private static void ReleaseFinishedMeals()
    {
        for (int i = _mealsHeldForCaptives.Count - 1; i >= 0; i--)
        {
            var (food, handled) = _mealsHeldForCaptives[i];
            if (food == null || food.IsDestroyed || handled == null || handled.IsDestroyed || !food.IsSpawned)
            {
                try
                {
                    if (food != null && handled != null)
                    {
                        ReservationManager.CleanReservationForAgent(food, handled);
                    }
                }
                catch
                {
                }

                _mealsHeldForCaptives.RemoveAt(i);
            }
        }
    }

    private static bool SelfFeeds(Human captive)
    {
        // Null captive or missing health gives false, so the warden feeds that captive directly.
        return captive?.Health?.IsDowned == false;
    }

    private static bool IsEatingSelf(Agent? captive)
    {
        // Captives already running TaskEat are skipped when choosing whom to feed.
        return captive?.ActiveTask is TaskEat;
    }

    /// <summary>
    /// Outside an enclosed room, returns the walkable tile nearest the captive. Inside one, returns
    /// the room's walkable tile nearest the captive that the warden can path to and the captive can
    /// reach without leaving the room. Returns null if no such tile exists.
    /// </summary>
    private static Vector3I? DropTile(Human captive, Human warden)
    {
        var map = World.Active?.ActiveMap;
        if (map == null)
        {
            return null;
        }

        var capTile = captive.PositionWorld.ToMapSpace();
        var room = RoomQuery.RoomAt(map, capTile);
        if (room == null || !room.IsEnclosed())
        {
            return CarryManager.NearestWalkable(capTile);
        }

        foreach (var tile in room.Tiles()
                     .Where(t => CarryManager.Walkable(map, t))
                     .OrderBy(t => Math.Abs(t.X - capTile.X) + Math.Abs(t.Z - capTile.Z)))
        {
            if (warden.PathFinder.IsPathReachable(tile.ToWorldSpace(), Pathfinder.PathEndBehavior.OnTarget) &&
                Patch_TaskEat_GetToils.ReachableWithoutLeavingRoom(captive, tile))
            {
                return tile;
            }
        }

        return null;
    }

    private static void DropForCaptive(Job job, Human warden)
    {
        var food = warden.Haul?.HauledItem;
        if (food == null || food.IsDestroyed)
        {
            Abort(job, "meal is gone");
            return;
        }

        // Destruction is checked both before and after releasing the haul.
        warden.Haul.StopHauling();
        if (food.IsDestroyed)
        {
            Abort(job, "meal is gone");
            return;
        }

        // The meal stays reserved under the warden's name until ReleaseFinishedMeals clears it.
        // The eat order goes through Orders.Give, so the enqueue watch does not treat it as a
        // foreign order.
        ReservationManager.ReserveFor(food, warden);
        _mealsHeldForCaptives.Add((food, warden));
        Orders.Give(job.Captive!, new TaskEat(job.Captive!, food));
        ChainsMod.Log($"[feed] {Name(warden)} put a meal down for {Name(job.Captive)} — they will eat it themselves " +
                      $"(healthy prisoners are not spoon-fed)");
        // The job is removed directly rather than through Abort, which would undo the reservation
        // just made.
        _jobs.Remove(job);
    }

    /// <summary>
    /// Units = round(hunger / per-unit nutrition), clamped to the range 1 to the stack size. For
    /// example, food need 0.2 gives hunger 0.8; at 0.3 per unit that is 2.67, rounded to 3, then
    /// clamped to 2 for a stack of 2. Zero nutrition gives 1 unit.
    /// </summary>
    private static int Portion(Human captive, Item food)
    {
        float hunger = 1f - captive.Needs.GetNormalizedValue(NeedDecOf.Food);
        float per = NutritionOf(food);
        return Mathf.Clamp(per > 0f ? Mathf.RoundToInt(hunger / per) : 1, 1, food.StackCount);
    }

    /// <summary>
    /// Nulls the tracker's private slot so it forgets the item without a StopHauling call.
    /// StopHauling is used instead when the field is missing or setting it throws.
    /// </summary>
    private static void ClearHauledWithoutDropping(Human warden)
    {
        try
        {
            if (_hauledItemField != null)
            {
                _hauledItemField.SetValue(warden.Haul, null);
            }
            else
            {
                warden.Haul.StopHauling();
            }
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[feed] could not clear the haul slot cleanly: " + ex.Message);
            try
            {
                warden.Haul.StopHauling();
            }
            catch
            {
            }
        }
    }

    private static void Feed(Job job)
    {
        var warden = job.Warden;
        var captive = job.Captive;
        var food = warden.Haul.HauledItem;
        // Nutrition is read before the item is destroyed. For example, 0.3 per unit × 2 units adds
        // 0.6.
        float nutrition = NutritionOf(food) * food.StackCount;

        EntitySpawner.DestroyDeferred(food);
        ClearHauledWithoutDropping(warden);

        captive.Needs.AddValue(NeedDecOf.Food, nutrition);
        PrisonerNeeds.OnFed(captive);
        _jobs.Remove(job);
        ChainsMod.Log($"[feed] {Name(warden)} fed {Name(captive)} (+{nutrition:0.00} nutrition)");
    }

    /// <summary>
    /// A warden already hauling something with no nutrition makes no claim. A carried edible is set
    /// down first and the claim continues. The chosen food is reserved for the warden right away.
    /// </summary>
    private static Job? TryClaim(Human warden)
    {
        if (!WardenWork.IsWarden(warden))
        {
            return null;
        }

        var carried = warden.Haul?.HauledItem;
        if (carried != null)
        {
            if (NutritionOf(carried) <= 0f)
            {
                return null;
            }

            warden.Haul.StopHauling();
            ChainsMod.Log("[feed] " + Name(warden) + " was holding an orphaned meal (save taken mid-delivery) — set down");
        }

        var captive = HungriestUnclaimedCaptive(warden);
        if (captive == null)
        {
            return null;
        }

        var food = FindFood(warden);
        if (food == null)
        {
            return null;
        }

        var job = new Job
        {
            Warden = warden,
            Captive = captive,
            Food = food,
            Phase = 0,
        };
        ReservationManager.ReserveFor(food, warden);

        _jobs.Add(job);
        ChainsMod.Log("[feed] " + Name(warden) + " claimed feeding of " + Name(captive));
        return job;
    }

    private static Human? HungriestUnclaimedCaptive(Human warden)
    {
        var map = World.Active?.ActiveMap;
        if (map == null)
        {
            return null;
        }

        // Candidates are captives that are not being carried, not already claimed, not eating,
        // below HungryBelow and reachable by the warden. The hungriest, i.e. the lowest food
        // value, comes first.
        return map.GetSpawnedEntities<Human>()
            .Where(c => c != null && CaptiveState.IsCaptive(c) && !CarryManager.IsCarrying(c) &&
                        !_jobs.Any(j => j.Captive == c) && !IsEatingSelf(c) && !c.IsDestroyed &&
                        c.Needs != null && c.Needs.GetNormalizedValue(NeedDecOf.Food) < HungryBelow &&
                        warden.PathFinder.IsPathReachable(c.PositionWorld, Pathfinder.PathEndBehavior.Touch))
            .OrderBy(c => c.Needs.GetNormalizedValue(NeedDecOf.Food))
            .FirstOrDefault();
    }

    private static Item? FindFood(Human warden)
    {
        // Takes the closest spawned or stored edible with positive nutrition that no one else has
        // reserved and the warden can reach.
        return EntitySelector.GetSpawnedOrStoredItems(x =>
                x.HasComponent<EdibleComponent>() && NutritionOf(x) > 0f && !ReservationManager.IsReservedBySomeoneElse(x, warden))
            .Closest(warden.PositionWorld, x => warden.PathFinder.IsPathReachable(x.PositionWorld, Pathfinder.PathEndBehavior.Touch));
    }

    public static void OnTick()
    {
        // Runs even when there are no jobs, so held meals are still released.
        ReleaseFinishedMeals();
        if (_jobs.Count == 0)
        {
            return;
        }

        // Iterates backwards because Abort removes jobs from the list.
        for (int i = _jobs.Count - 1; i >= 0; i--)
        {
            var job = _jobs[i];
            if (!Valid(job))
            {
                Abort(job, "warden/captive/meal invalid");
                continue;
            }

            // Ticks only advance while the game is running, because the increment is skipped when
            // Running() is false. The abort comes on the 9001st running tick.
            if (Running() && ++job.Ticks > MaxTicks)
            {
                Abort(job, "timeout");
                continue;
            }

            if (job.Phase == 0 && job.Food != null && !job.Food.IsDestroyed)
            {
                // The reservation on the target food is renewed every tick until pickup.
                ReservationManager.ReserveFor(job.Food, job.Warden);
            }
        }
    }

    /// <summary>
    /// A job survives only if both sides exist, are not destroyed and are on a map. The warden must
    /// also not be downed (missing health counts as downed), not drafted, in the player faction and
    /// still a warden. The captive must still be captive and not carried. Phase 0 needs intact
    /// food; later phases need something in the haul slot.
    /// </summary>
    private static bool Valid(Job job)
    {
        var warden = job.Warden;
        var captive = job.Captive;
        if (warden == null || captive == null)
        {
            return false;
        }

        if (warden.IsDestroyed || captive.IsDestroyed)
        {
            return false;
        }

        if (warden.Map == null || captive.Map == null)
        {
            return false;
        }

        if (warden.Health?.IsDowned ?? true)
        {
            return false;
        }

        if (warden.Combat?.IsDrafted ?? false)
        {
            return false;
        }

        if (warden.Faction != FactionDecOf.Player)
        {
            return false;
        }

        if (!WardenWork.IsWarden(warden))
        {
            return false;
        }

        if (!CaptiveState.IsCaptive(captive))
        {
            return false;
        }

        if (CarryManager.IsCarrying(captive))
        {
            return false;
        }

        if (job.Phase == 0)
        {
            if (job.Food == null || job.Food.IsDestroyed)
            {
                return false;
            }
        }
        else
        {
            if (warden.Haul?.HauledItem == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Phase 0 releases the food reservation, while phase 1 and later make the warden set down the
    /// carried item. Errors are ignored, so the job is still removed and logged.
    /// </summary>
    private static void Abort(Job job, string why)
    {
        try
        {
            if (job.Phase == 0 && job.Food != null && !job.Food.IsDestroyed && job.Warden != null)
            {
                ReservationManager.CleanReservationForAgent(job.Food, job.Warden);
            }
            else if (job.Phase >= 1 && job.Warden != null)
            {
                if (job.Warden.Haul?.HauledItem != null)
                {
                    job.Warden.Haul.StopHauling();
                }
            }
        }
        catch
        {
        }

        _jobs.Remove(job);
        ChainsMod.Log($"[feed] aborted ({why}) — {Name(job.Warden)} → {Name(job.Captive)}");
    }

    public static void CancelFor(Agent? captive)
    {
        if (captive == null)
        {
            return;
        }

        // Iterates backwards because Abort removes entries.
        for (int i = _jobs.Count - 1; i >= 0; i--)
        {
            if (_jobs[i].Captive == captive)
            {
                Abort(_jobs[i], "captive left captivity");
            }
        }
    }

    /// <summary>
    /// Forgets all jobs and held meals without releasing reservations or hauls.
    /// </summary>
    public static void Clear()
    {
        _jobs.Clear();
        _mealsHeldForCaptives.Clear();
    }

    /// <summary>
    /// Falls back from the short name to ToString, and then to "?".
    /// </summary>
    private static string Name(Agent? a) => a?.Name?.ShortName ?? a?.ToString() ?? "?";
}
