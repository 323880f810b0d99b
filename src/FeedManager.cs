/*
 * Runs a feeding state machine for captives, one run per warden. Wardens ask NextTask for work; it
 * claims the hungriest reachable captive and the nearest unreserved food, walks the warden to the
 * food, picks up a portion and carries it back. A captive who can move gets the meal set down and
 * an eat order; a downed captive is fed directly after a wait. OnTick runs separately: it aborts
 * runs whose warden, captive or meal became invalid, whose warden took other work or which timed
 * out, and it keeps reservations on set-down meals until they are gone. Static lists of runs and
 * held meals carry state between these calls, and Clear wipes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshChains;

/// <summary>
/// Keeps captives' stomachs filled. A captive whose food need falls below
/// <see cref="FeedBelowNow"/> becomes a feed job. A warden walks to the nearest
/// reachable ration, picks up a portion and carries it to the captive.
///
/// A captive who can feed themselves gets the meal set down inside their cell,
/// reserved for them, and is told to eat it. A downed captive is fed by the
/// warden directly after a short wait that grows with the meal's size.
/// </summary>
internal static class FeedManager
{
    /// <summary>A warden whose own food need is at or below this does not claim a feed run.</summary>
    private const float OwnFoodToClaim = 0.42f;

    /// <summary>Ticks a warden may spend on other work before the claim yields.</summary>
    private const int ForeignGrace = 120;

    /// <summary>A run still not finished after this many running ticks is abandoned.</summary>
    private const int MaxTicks = 9000;

    /// <summary>Game seconds between two starvation census reports.</summary>
    private const double CensusIntervalSeconds = 7200;

    /// <summary>A captive is fed under 0.55 by day. From 17:00 the cut rises to
    /// <see cref="EveningFeedBelow"/> so everyone is properly full for the night.</summary>
    private const float HungryBelow = 0.55f;

    /// <summary>Evening cut-off.</summary>
    private const float EveningFeedBelow = 0.95f;
    /// <summary>
    /// The evening window starts at hour 17 inclusive.
    /// </summary>
    private const int EveningFrom = 17;
    /// <summary>
    /// The window ends before hour 23, so hours 17 to 22 use the evening cut.
    /// </summary>
    private const int EveningTo = 23;
    /// <summary>
    /// Counts calls to the unreachable diagnostic; output stops after 60.
    /// </summary>
    private static int _unreachLogged;
    /// <summary>
    /// One counter caps both the seated log and the cannot-reach claim log.
    /// </summary>
    private static int _seatedSkips;

    /// <summary>
    /// Picks the food-need cut for the current hour: hours 17 to 22 give 0.95, every other hour
    /// gives 0.55. With no world the hour defaults to 12, so the day cut applies, and any exception
    /// also returns the day cut. Example: at hour 22 a captive at 0.9 is fed, at hour 23 they are
    /// not.
    /// </summary>
    private static float FeedBelowNow()
    {
        try
        {
            var h = World.Active?.Time?.CurrentHour ?? 12;
            return h >= EveningFrom && h < EveningTo ? EveningFeedBelow : HungryBelow;
        }
        catch { return HungryBelow; }
    }

    // ---- Active feed runs --------------------------------------------------

    private sealed class Job
    {
        /// <summary>
        /// NextTask finds a run by this warden reference, so each warden has at most one run.
        /// </summary>
        public Human Warden;
        /// <summary>
        /// Claiming skips captives already named by a run, so no two runs share a captive.
        /// </summary>
        public Human Captive;
        /// <summary>The ration to fetch, then the portion in the warden's hands.</summary>
        public Item Food;
        /// <summary>0 walking to food, 1 walking back, 2 feeding.</summary>
        public int Phase;
        /// <summary>
        /// Counts OnTick calls while game time runs; once it passes MaxTicks the run is aborted.
        /// </summary>
        public int Ticks;
        /// <summary>
        /// Game seconds at which the run was claimed.
        /// </summary>
        public double StartedAt;

        /// <summary>Game seconds at which the feeding is applied.</summary>
        public double FeedDoneAt;

        /// <summary>The task most recently handed to the warden for this run;
        /// any other active task counts as foreign work.</summary>
        public Task Ours;

        /// <summary>
        /// Consecutive running ticks in which the warden's active task is not Ours. It resets to
        /// zero when the tasks match again or the warden has no task.
        /// </summary>
        public int ForeignTicks;
    }

    /// <summary>
    /// All open runs. A run leaves this list only through Abort, DropForCaptive or Feed, so each of
    /// those must be the last step taken on a job.
    /// </summary>
    private static readonly List<Job> _jobs = new List<Job>();

    /// <summary>Meals a warden set down for captives who feed themselves,
    /// kept reserved for the claimant until eaten, destroyed or despawned.</summary>
    private static readonly List<(Item meal, Human claimant)> _mealsHeldForCaptives = new();

    /// <summary>HaulTracker's private slot, cleared without the drop side effect.</summary>
    private static readonly System.Reflection.FieldInfo _hauledItemField =
        AccessTools.Field(typeof(HaulTracker), "hauledItem");


    /// <summary>Whether a feed run is under way for this captive.</summary>
    public static bool IsFeeding(Agent captive) =>
        _jobs.Any(j => ReferenceEquals(j.Captive, captive));

    /// <summary>The next step of this warden's feed run, claiming a new run
    /// when they have none. False when there is nothing to do this time.</summary>
    public static bool NextTask(Agent agent, out Task task)
    {
        task = null;
        try
        {
            if (agent is not Human warden) return false;
            // Counts every request from a human before any other gate, so the census can show how
            // often a warden asked even when nothing came of it.
            _asks[warden] = _asks.TryGetValue(warden, out var asked) ? asked + 1 : 1;
            if (!CaptiveState.AnyCaptives) return false;

            // An existing run is resumed and only a warden without one tries to claim. A stale run
            // is aborted here, and no new run is claimed in the same call.
            var job = _jobs.FirstOrDefault(j => ReferenceEquals(j.Warden, warden));
            if (job == null)
            {
                job = TryClaim(warden);
                if (job == null) return false;
            }
            else if (!Valid(job))
            {
                Abort(job, "job no longer valid");
                return false;
            }

            var here = warden.PositionWorld.ToMapSpace();
            // Phase 0: walk to a tile next to the ration, then pick up a portion. When the warden
            // is already there, the flow falls through to phase 1 in the same call.
            if (job.Phase == 0)
            {
                var foodTile = job.Food.PositionWorld.ToMapSpace();
                var approach = Approach(warden, foodTile);
                // Until the warden is adjacent, each call issues a new move; Issue aborts the run
                // if the move cannot complete.
                if (!Arrived(here, approach))
                    return Issue(job, warden, approach, out task);

                // Portion sizes the pick-up to the captive's current need. The hauled stack then
                // replaces the ration in job.Food, so later steps and FeedDuration see only the
                // portion carried.
                int count = Portion(job.Captive, job.Food);
                warden.Haul.StartHauling(job.Food, count);
                job.Food = warden.Haul.HauledItem;
                job.Phase = 1;
                if (job.Food == null)
                {
                    Abort(job, "pick-up produced nothing");
                    return false;
                }
                ChainsMod.Log($"[feed] {Name(warden)} picked up {count}x {job.Food.ShortNameOrLabel} for {Name(job.Captive)}");
            }

            // From here on the meal must stay in the warden's hands; if the haul slot emptied
            // between calls, the run ends.
            if (warden.Haul.HauledItem == null)
            {
                Abort(job, "meal is gone");
                return false;
            }

            if (job.Phase == 1)
            {
                var captiveTile = job.Captive.PositionWorld.ToMapSpace();
                // A captive who can move gets the meal set down; a downed captive is fed in place.
                if (SelfFeeds(job.Captive))
                {
                    // The drop tile is only a walking goal. The meal is set down wherever the
                    // warden stands, as soon as that tile is one the captive can reach without
                    // leaving the room.
                    var drop = DropTile(job.Captive, warden);
                    if (!drop.HasValue)
                    {
                        Abort(job, "nowhere inside the cell to put the meal down");
                        return false;
                    }
                    if (!Patch_TaskEat_GetToils.ReachableWithoutLeavingRoom(job.Captive, here))
                        return Issue(job, warden, drop.Value, out task);
                    // DropForCaptive ends the run itself, so nothing more is done in this call.
                    DropForCaptive(job, warden);
                    return false;
                }

                // For a downed captive the approach tile is limited to their enclosed cell, and
                // the warden must stand inside it. A null cell, meaning the captive is not in an
                // enclosed room, lifts both limits.
                var cell = CellTilesOf(job.Captive);
                var approach = Approach(warden, captiveTile, cell);
                if (!(cell == null || cell.Contains(here)) || !Arrived(here, approach))
                    return Issue(job, warden, approach, out task);
                job.Phase = 2;
                // The finish time is worked out once, when the warden arrives, and is fixed in
                // game seconds.
                job.FeedDoneAt = Now() + FeedDuration(job.Food);
            }

            // Phase 2: idle on the spot until the feed time. The idle task becomes Ours, so OnTick
            // does not count it as foreign work.
            if (Now() < job.FeedDoneAt)
            {
                task = new TaskIdle(warden, here, 0);
                job.Ours = task;
                return true;
            }
            // Feed removes the run, so false is returned and the next call may claim a new one.
            Feed(job);
            return false;
        }
        catch (Exception ex)
        {
            // An exception ends this call without a task; the run itself is left for OnTick or the
            // next call to judge.
            ChainsMod.Log("[feed] NextTask failed: " + ex.Message);
            task = null;
            return false;
        }
    }

    /// <summary>World time in game seconds. 0 when no world is loaded.</summary>
    private static double Now()
    {
        // Falls back to 0 when there is no world or time. Since 0 is below any FeedDoneAt already
        // set, the warden keeps idling.
        try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; }
        catch { return 0; }
    }

    /// <summary>How long the warden takes to feed, scaled by the meal's size.</summary>
    private static double FeedDuration(Item food)
    {
        try
        {
            // Total nutrition of the carried stack times 1500 gives the seconds, with a minimum of
            // 1. Example: two units of 0.3 nutrition give 0.6 × 1500 = 900 game seconds. An
            // inedible or null item gives 0 and so takes the 1-second minimum; an exception yields
            // 1000.
            var nutrition = NutritionOf(food) * (food?.StackCount ?? 0);
            return Math.Max(1d, nutrition * 15d * 100d);
        }
        catch { return 1000; }
    }

    /// <summary>Nutrition of one item, 0 when it is not edible.</summary>
    internal static float NutritionOf(Item item)
    {
        try
        {
            // Both the component and its properties must exist; anything else, including an
            // exception, counts as 0 nutrition.
            if (item != null && item.TryGetComponent<EdibleComponent>(out var ec))
                if (ec?.EdibleProps != null) return ec.EdibleProps.Nutrition;
        }
        catch { }
        return 0f;
    }

    /// <summary>Whether game time is currently advancing.</summary>
    private static bool Running()
    {
        // A missing world counts as paused (time scale 0), but an exception counts as running, so
        // timers keep advancing if the time query throws.
        try { return (World.Active?.Time?.TimeScale ?? 0f) > 0f; }
        catch { return true; }
    }

    private static bool Arrived(Vector3I wardenTile, Vector3I approach)
        => TaskUtility.IsNextTo(wardenTile, approach);

    /// <summary>The map-space tile a target can be approached from: the target
    /// itself when it can be stood on, else one of its four neighbours.</summary>
    /// <param name="allowed">Restricts the candidates to these tiles (the
    /// captive's own cell, when one exists).</param>
    private static Vector3I Approach(Human warden, Vector3I target,
        HashSet<Vector3I> allowed = null)
    {
        // Without an active map nothing can be tested, so the target itself is returned.
        var map = World.Active?.ActiveMap;
        if (map == null) return target;

        bool Reachable(Vector3I t)
            => warden.PathFinder.IsPathReachable(t.ToWorldSpace(), Pathfinder.PathEndBehavior.ExactPosition);

        // A usable tile lies in the allowed set when one is given, has ground support and no
        // navigation obstruction, and can be reached with the path ending exactly on it.
        bool TakeTile(Vector3I t)
            => (allowed == null || allowed.Contains(t)) &&
               map.HasGroundSupportAt(t) &&
               !map.HasNavigationObstructionAt(t) &&
               Reachable(t);

        if (TakeTile(target))
            return target;

        // Only the four orthogonal neighbours are tried, in +X, −X, +Z, −Z order. Each is lifted
        // to the terrain height of its column, so a change in height does not rule it out.
        foreach (var d in new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0),
                                  new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) })
        {
            var t = new Vector3I(target.X + d.X, target.Y, target.Z + d.Z);
            t.Y = map.GetTerrainHeightAtPosition(t.X, t.Z);
            if (TakeTile(t)) return t;
        }

        // Inside the cell: the nearest usable tile of it.
        if (allowed != null)
        {
            // With a cell, every usable cell tile is ranked by Manhattan distance on X and Z and
            // the first is returned. If none is usable, the raw target comes back and Issue's
            // CanComplete check decides.
            foreach (var inside in allowed.Where(TakeTile).OrderBy(t =>
                Math.Abs(t.X - target.X) + Math.Abs(t.Z - target.Z)))
                return inside;
            return target;
        }

        // Last resort: anywhere walkable near the target.
        var near = CarryManager.NearestWalkable(target);
        if (!Reachable(near)) return target;
        return near;
    }

    /// <summary>Logs why the warden cannot reach the destination (capped):
    /// the tiles, the captive's cell and its doors.</summary>
    private static void UnreachableDiag(Job job, Human warden, Vector3I dest)
    {
        // The post-increment caps output at 60 reports; later calls return at once.
        if (_unreachLogged++ >= 60) return;
        try
        {
            var map = World.Active?.ActiveMap;
            var wTile = warden.PositionWorld.ToMapSpace();
            var cTile = job.Captive.PositionWorld.ToMapSpace();
            var cell = CellTilesOf(job.Captive);
            int cellTiles = cell?.Count ?? 0;
            // Counts the cell tiles that can be stood on, then those the warden can also path onto
            // exactly, so a blocked cell can be told apart from an unreachable one.
            int standable = cell?.Count(t => map.HasGroundSupportAt(t) &&
                !map.HasNavigationObstructionAt(t)) ?? 0;
            int standableReachable = cell?.Count(t => map.HasGroundSupportAt(t) &&
                !map.HasNavigationObstructionAt(t) &&
                warden.PathFinder.IsPathReachable(t.ToWorldSpace(),
                    Pathfinder.PathEndBehavior.ExactPosition)) ?? 0;

            // Doors next to the cell, with who is standing in each.
            string doors = "?";
            try
            {
                RoomQuery.RoomAt(map, cTile);
                // A door belongs to the cell when it sits orthogonally next to any cell tile on
                // the same level.
                var cellDoors = map.SpawnedEntities.OfType<Door>()
                    .Where(d =>
                    {
                        var dt = d.PositionWorld.ToMapSpace();
                        return cell != null && cell.Any(t =>
                            Math.Abs(t.X - dt.X) + Math.Abs(t.Z - dt.Z) == 1 &&
                            t.Y == dt.Y);
                    })
                    .ToList();
                doors = cellDoors.Count == 0 ? "none found" :
                    string.Join(", ", cellDoors.Select(d =>
                    {
                        var dt = d.PositionWorld.ToMapSpace();
                        // Agents whose tile equals the door tile are listed as standing in it.
                        var occupants = map.SpawnedEntities.OfType<Agent>()
                            .Where(a => a.PositionWorld.ToMapSpace() == dt)
                            .Select(a => a.ShortNameOrLabel);
                        return $"{dt} reach-next {warden.PathFinder.IsPathReachable(dt.ToWorldSpace(), Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel)} " +
                            $"standing-in-it [{string.Join("/", occupants)}]";
                    }));
            }
            catch (Exception dex) { doors = "door scan failed: " + dex.Message; }

            // One log line gathers both reach tests for the destination (exact position, and
            // touching the target's cells), plus the touch test for the captive's own tile.
            ChainsMod.Log($"[feed-diag] {Name(warden)} → {Name(job.Captive)} " +
                $"phase {job.Phase}: warden {wTile}, captive {cTile}, dest {dest} " +
                $"(standable {map.HasGroundSupportAt(dest) && !map.HasNavigationObstructionAt(dest)}, " +
                $"reach-on {warden.PathFinder.IsPathReachable(dest.ToWorldSpace(), Pathfinder.PathEndBehavior.ExactPosition)}, " +
                $"reach-next {warden.PathFinder.IsPathReachable(dest.ToWorldSpace(), Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel)}, " +
                $"dest==captive {dest == cTile}); " +
                $"captive reach-next {warden.PathFinder.IsPathReachable(cTile.ToWorldSpace(), Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel)}; " +
                $"cell {cellTiles} tiles, {standable} standable, {standableReachable} standable+reachable; " +
                $"doors: {doors}; warden in cell {cell?.Contains(wTile)}");
        }
        catch (Exception ex) { ChainsMod.Log("[feed-diag] failed: " + ex.Message); }
    }

    /// <summary>Every tile of the captive's enclosed room, but only when there
    /// is one: a captive standing in a hall gets null.</summary>
    private static HashSet<Vector3I> CellTilesOf(Human captive)
    {
        // Callers read null as having no enclosing cell and then drop the cell limits, so a
        // failure here loosens the checks rather than blocking feeding.
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null || captive == null) return null;
            var room = RoomQuery.RoomAt(map, captive.PositionWorld.ToMapSpace());
            if (room == null || !RoomQuery.IsEnclosed(room)) return null;
            return new HashSet<Vector3I>(room.Tiles());
        }
        catch { return null; }
    }

    /// <summary>
    /// Every move goes through here. A move whose CanComplete fails writes a diagnostic and aborts
    /// the run instead of returning a task.
    /// </summary>
    private static bool Issue(Job job, Human warden, Vector3I dest, out Task task)
    {
        var go = new TaskMove(warden, dest.ToWorldSpace(), false, false);
        if (!go.CanComplete())
        {
            UnreachableDiag(job, warden, dest);
            Abort(job, "cannot reach the target");
            task = null;
            return false;
        }
        task = go;
        // Recording the move as Ours is what lets OnTick tell this run's movement apart from
        // foreign work.
        job.Ours = go;
        return true;
    }


    /// <summary>Drops held meals that are gone, despawned or whose claimant is
    /// gone, and renews the reservation of the rest for their claimant.</summary>
    private static void ReleaseFinishedMeals()
    {
        // Walks backwards so that RemoveAt does not skip the entry after a removed one.
        for (int i = _mealsHeldForCaptives.Count - 1; i >= 0; i--)
        {
            var (meal, claimant) = _mealsHeldForCaptives[i];
            // An entry is dropped when the meal or claimant is null or destroyed, or the meal is
            // no longer spawned. Its reservation is cleared first when both ends still exist.
            if (meal == null || meal.IsDestroyed || claimant == null || claimant.IsDestroyed ||
                !meal.IsSpawned)
            {
                try
                {
                    if (meal != null && claimant != null)
                        ReservationManager.CleanReservationForAgent(meal, claimant);
                }
                catch { }
                _mealsHeldForCaptives.RemoveAt(i);
                continue;
            }
            try
            {
                // The reservation is renewed when the claimant's faction no longer holds it or
                // someone else does. A claimant without a faction is left alone.
                if (claimant.Faction != null &&
                    (!ReservationManager.IsReservedBy(meal, claimant.Faction) ||
                     ReservationManager.IsReservedBySomeoneElse(meal, claimant)))
                    ReservationManager.ReserveFor(meal, claimant);
            }
            catch { }
        }
    }

    /// <summary>A captive who is not downed feeds themselves: the warden
    /// sets the meal down for them instead of feeding them.</summary>
    private static bool SelfFeeds(Human captive)
        => !(captive?.Health?.IsDowned ?? true);

    /// <summary>The captive is already eating.</summary>
    private static bool IsEatingSelf(Agent captive) =>
        captive?.ActiveTask is TaskEat;

    /// <summary>Where the set-down meal goes: the nearest walkable tile of the
    /// captive's enclosed cell that the warden can reach and the captive can
    /// reach without leaving the room, or a walkable tile near the captive
    /// when they are not in a cell.</summary>
    private static Vector3I? DropTile(Human captive, Human warden)
    {
        var map = World.Active?.ActiveMap;
        // With no map there is no place to drop the meal, and the caller aborts the run.
        if (map == null) return null;
        var capTile = captive.PositionWorld.ToMapSpace();
        var room = RoomQuery.RoomAt(map, capTile);
        // Outside an enclosed room, the walkable tile nearest the captive is used without any
        // reachability test.
        if (room == null || !RoomQuery.IsEnclosed(room))
            return CarryManager.NearestWalkable(capTile);
        // Cell tiles are tried nearest first by Manhattan distance on X and Z. The first tile the
        // warden can path onto exactly and the captive can reach inside the room wins; null when
        // none qualifies.
        foreach (var t in room.Tiles().Where(t => CarryManager.Walkable(map, t))
                                      .OrderBy(t => Math.Abs(t.X - capTile.X) +
                                                    Math.Abs(t.Z - capTile.Z)))
            if (warden.PathFinder.IsPathReachable(t.ToWorldSpace(), Pathfinder.PathEndBehavior.ExactPosition) &&
                Patch_TaskEat_GetToils.ReachableWithoutLeavingRoom(captive, t))
                return t;
        return null;
    }

    /// <summary>Sets the meal down for a captive who will feed themselves and
    /// keeps it reserved so no one else takes it.</summary>
    private static void DropForCaptive(Job job, Human warden)
    {
        // Reads the haul slot directly; an empty or destroyed meal ends the run.
        var meal = warden.Haul?.HauledItem;
        if (meal == null || meal.IsDestroyed) { Abort(job, "meal is gone"); return; }

        // StopHauling puts the meal down. The meal is checked again afterwards, and only a live
        // item is reserved and recorded.
        warden.Haul.StopHauling();
        if (meal.IsDestroyed) { Abort(job, "meal is gone"); return; }
        // The reservation is made for the warden, and the held-meal entry records the warden as
        // claimant; ReleaseFinishedMeals keeps renewing it for that warden.
        ReservationManager.ReserveFor(meal, warden);
        _mealsHeldForCaptives.Add((meal, warden));
        // A captive already eating keeps the meal for later.
        if (job.Captive.ActiveTask is TaskEat)
            ChainsMod.Log($"[feed] {Name(warden)} put a meal down for {Name(job.Captive)} — already eating, so it waits for later");
        else
        {
            // The captive is handed an eat task for this exact meal.
            Orders.Give(job.Captive, new TaskEat(job.Captive, meal));
            ChainsMod.Log($"[feed] {Name(warden)} put a meal down for {Name(job.Captive)} — they will eat it themselves " +
                "(healthy prisoners are not spoon-fed)");
        }
        // The run ends here without Abort, so nothing is dropped a second time and no abort is
        // logged.
        _jobs.Remove(job);
    }

    /// <summary>How much of the stack fills the captive, between one unit and
    /// the whole stack.</summary>
    private static int Portion(Human captive, Item food)
    {
        // missing is how far the captive's food need is below full. Example: a need of 0.3 with
        // 0.25 nutrition per unit gives 0.7 / 0.25 = 2.8, which rounds to 3 and is clamped to
        // 1..StackCount, so a stack of 2 yields 2. Inedible food takes one unit.
        float missing = 1f - captive.Needs.GetNormalizedValue(NeedDecOf.Food);
        float nutrition = NutritionOf(food);
        return Mathf.Clamp(nutrition > 0f ? Mathf.RoundToInt(missing / nutrition) : 1,
            1, food.StackCount);
    }

    /// <summary>Empties the haul slot after feeding without dropping anything.</summary>
    private static void ClearHauledWithoutDropping(Human warden)
    {
        try
        {
            // Nulling the private field empties the slot without the drop that StopHauling does.
            // StopHauling is the fallback when the field was not found or setting it throws.
            if (_hauledItemField != null) _hauledItemField.SetValue(warden.Haul, null);
            else warden.Haul.StopHauling();
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[feed] could not clear the haul slot cleanly: " + ex.Message);
            try { warden.Haul.StopHauling(); } catch { }
        }
    }

    private static void Feed(Job job)
    {
        var warden = job.Warden;
        var captive = job.Captive;
        var carried = warden.Haul.HauledItem;
        // The gain is the nutrition of the whole carried portion, read before the item is
        // destroyed.
        float give = NutritionOf(carried) * carried.StackCount;

        // The item is destroyed first and the slot cleared afterwards without a drop, so the
        // destroyed meal is not set down on the map.
        EntitySpawner.DestroyDeferred(carried);
        ClearHauledWithoutDropping(warden);

        captive.Needs.AddValue(NeedDecOf.Food, give);
        PrisonerNeeds.OnFed(captive);
        _jobs.Remove(job);
        ChainsMod.Log($"[feed] {Name(warden)} fed {Name(captive)} (+{give:0.00} nutrition)");
    }

    // ---- Claiming ----------------------------------------------------------

    private static Job TryClaim(Human warden)
    {
        // Gates run in order, and any failure returns null, which NextTask turns into no task.
        if (!WardenWork.IsWarden(warden)) return null;

        // A seated warden stands on a tile that blocks navigation: no claim
        // until they are back on their feet.
        try
        {
            var here = warden.PositionWorld.ToMapSpace();
            var map = warden.Map;
            if (map != null && map.HasNavigationObstructionAt(here))
            {
                // The seated log and the unreachable log share one counter: at most 20 seated
                // lines, and unreachable lines stop once the counter passes 40 in total.
                if (_seatedSkips++ < 20)
                    ChainsMod.Log($"[feed] {Name(warden)} is seated (tile {here} blocks navigation) — not claiming a feed run until on their feet");
                return null;
            }
        }
        catch { }

        // Keeps enough food for themselves.
        try
        {
            // At or below 0.42 of their own food, the warden does not claim. If this check throws,
            // the gate is skipped.
            if (warden.Needs != null &&
                warden.Needs.GetNormalizedValue(NeedDecOf.Food) <= OwnFoodToClaim)
                return null;
        }
        catch { }

        // A warden already hauling food (a save taken mid-delivery) sets it
        // down; hauling anything else is other work.
        var carrying = warden.Haul?.HauledItem;
        // Carrying edible food leads to a set-down and the claim goes on; carrying anything
        // inedible counts as other work and blocks the claim.
        if (carrying != null)
        {
            if (NutritionOf(carrying) > 0f)
            {
                warden.Haul.StopHauling();
                ChainsMod.Log($"[feed] {Name(warden)} was holding an orphaned meal (save taken mid-delivery) — set down");
            }
            else return null;
        }

        // The captive is chosen before the food, and the food search does not depend on which
        // captive was picked.
        var captive = HungriestUnclaimedCaptive(warden);
        if (captive == null) return null;
        var food = FindFood(warden);
        if (food == null) return null;

        // The food must be reachable, and its approach tile too.
        try
        {
            // The food itself must be reachable by touch. Unless the warden already stands next to
            // its approach tile, a move there must also be able to complete. An exception here
            // lets the claim through.
            var foodApproach = Approach(warden, food.PositionWorld.ToMapSpace());
            if (!warden.PathFinder.IsPathReachable(food.PositionWorld,
                    Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel) ||
                (!Arrived(warden.PositionWorld.ToMapSpace(), foodApproach) &&
                 !new TaskMove(warden, foodApproach.ToWorldSpace(), false, false).CanComplete()))
            {
                if (_seatedSkips++ < 40)
                    ChainsMod.Log($"[feed] {Name(warden)} can't reach any meal from {warden.PositionWorld.ToMapSpace()} right now — not claiming");
                return null;
            }
        }
        catch { }

        var job = new Job
        {
            Warden = warden,
            Captive = captive,
            Food = food,
            Phase = 0,
            StartedAt = Now(),
        };
        // The ration is reserved at once so other pawns leave it alone; OnTick renews this
        // reservation every tick while the run is in phase 0.
        ReservationManager.ReserveFor(food, warden);
        _jobs.Add(job);
        ChainsMod.Log($"[feed] {Name(warden)} claimed feeding of {Name(captive)}");
        return job;
    }

    /// <summary>A captive who feeds themselves and can reach a held meal
    /// without leaving their room is told to eat it. True when told.</summary>
    private static bool TryEatHeldMeal(Human c)
    {
        // Only a captive who can move and is not already eating is considered.
        if (c == null || c.ActiveTask is TaskEat || !SelfFeeds(c)) return false;

        // Any held meal the captive can reach without leaving the room qualifies, whichever warden
        // it was recorded with; the first match is used.
        foreach (var (meal, claimant) in _mealsHeldForCaptives)
        {
            if (meal == null || meal.IsDestroyed || !meal.IsSpawned) continue;
            if (!Patch_TaskEat_GetToils.ReachableWithoutLeavingRoom(c, meal.PositionWorld.ToMapSpace())) continue;
            Orders.Give(c, new TaskEat(c, meal));
            ChainsMod.Log($"[feed] {Name(c)} is told to eat the meal already in their cell");
            return true;
        }
        return false;
    }


    private static Human HungriestUnclaimedCaptive(Human warden)
    {
        var map = World.Active?.ActiveMap;
        if (map == null) return null;
        // The cut is read once per search, so every candidate is judged against the same hour.
        var feedBelow = FeedBelowNow();

        // Filter order matters. TryEatHeldMeal gives an eat order as a side effect, so it runs
        // only for captives already under the cut and not claimed or eating, and a captive it
        // sends to eat drops out of the list. The lowest food need wins; for example, 0.2 is
        // picked before 0.4.
        return map.GetSpawnedEntities<Human>()
            .Where(c => c != null &&
                        CaptiveState.IsCaptive(c) &&
                        !CarryManager.IsCarrying(c) &&
                        !_jobs.Any(j => ReferenceEquals(j.Captive, c)) &&
                        !IsEatingSelf(c) &&
                        !c.IsDestroyed &&
                        c.Needs != null &&
                        c.Needs.GetNormalizedValue(NeedDecOf.Food) < feedBelow &&
                        !TryEatHeldMeal(c) &&
                        warden.PathFinder.IsPathReachable(
                            c.PositionWorld, Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel))
            .OrderBy(c => c.Needs.GetNormalizedValue(NeedDecOf.Food))
            .FirstOrDefault();
    }

    /// <summary>Moves the reservations of meals held by this hauler to another
    /// pawn of the same faction for the duration of a carry; returns what was
    /// lent so <see cref="ReturnHeldMeals"/> can restore it.</summary>
    internal static List<(Item meal, Human claimant)> LendHeldMeals(Agent hauler)
    {
        // Stays null when nothing was lent, and ReturnHeldMeals treats null as nothing to return.
        List<(Item, Human)> lent = null;
        try
        {
            foreach (var (meal, claimant) in _mealsHeldForCaptives)
            {
                // Only live, spawned meals whose recorded claimant is this hauler are lent.
                if (!ReferenceEquals(claimant, hauler) || meal == null ||
                    meal.IsDestroyed || !meal.IsSpawned) continue;
                // The substitute is the first other human on the map with the same faction; when
                // there is none, that meal's reservation stays as it is.
                var substitute = World.Active?.ActiveMap?.GetSpawnedEntities<Human>()
                    .FirstOrDefault(h => h != hauler &&
                        h.Faction == hauler.Faction);
                if (substitute == null) continue;
                ReservationManager.ReserveFor(meal, substitute);
                (lent ??= new()).Add((meal, claimant));
            }
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[feed] hiding held meals from a hauler failed: " + ex.Message);
        }
        return lent;
    }

    internal static void ReturnHeldMeals(List<(Item meal, Human claimant)> lent)
    {
        if (lent == null) return;
        // Each lent meal goes back to its recorded claimant unless it has been destroyed in the
        // meantime. Errors are caught per meal, so the remaining meals are still returned.
        foreach (var (meal, claimant) in lent)
        {
            try
            {
                if (!meal.IsDestroyed) ReservationManager.ReserveFor(meal, claimant);
            }
            catch { }
        }
    }

    private static bool IsHeldForCaptive(Item x)
    {
        // Matches by reference, so only the exact set-down item counts.
        foreach (var (meal, _) in _mealsHeldForCaptives)
            if (ReferenceEquals(meal, x)) return true;
        return false;
    }

    /// <summary>Nearest edible item this warden can reach, not reserved by
    /// anyone else and not held for a captive.</summary>
    private static Item FindFood(Human warden)
    {
        // Candidates are spawned or stored items that are edible, have positive nutrition, are not
        // reserved by anyone but this warden and are not held for a captive. The closest one that
        // passes the reach test is taken; null blocks the claim.
        return EntitySelector.Closest(
            EntitySelector.GetSpawnedOrStoredItems(x =>
                x.HasComponent<EdibleComponent>() &&
                NutritionOf(x) > 0 &&
                !ReservationManager.IsReservedBySomeoneElse(x, warden) &&
                !IsHeldForCaptive(x)),
            warden.PositionWorld,
            x => warden.PathFinder.IsPathReachable(x.PositionWorld, Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel));
    }

    // ---- Per tick ----------------------------------------------------------

    /// <summary>At most once per <see cref="CensusIntervalSeconds"/>, logs every
    /// starving unclaimed captive together with each warden's state, how often
    /// they asked for work, what they can reach and the food on the map.</summary>
    private static void StarvingCensus()
    {
        try
        {
            // Nothing is reported when there are no captives or while time is paused.
            if (!CaptiveState.AnyCaptives || !Running()) return;
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = Now();
            // _censusAt starts at -1, so the first report may come at once; after that at least
            // 7200 game seconds must pass. The time is set only when a report is made, so a period
            // with no starving captives does not push back the next report.
            if (_censusAt >= 0 && now - _censusAt < CensusIntervalSeconds) return;
            var peeps = map.GetSpawnedEntities<Human>().ToList();
            // Starving here means a food need under 0.1 with no run claimed for the captive.
            var empty = peeps.Where(c => c != null && !c.IsDestroyed &&
                                         CaptiveState.IsCaptive(c) && c.Needs != null &&
                                         c.Needs.GetNormalizedValue(NeedDecOf.Food) < 0.1f &&
                                         !_jobs.Any(j => ReferenceEquals(j.Captive, c))).ToList();
            if (empty.Count == 0) return;
            _censusAt = now;
            // Wardens listed are player-faction humans who pass the warden check and are not
            // captives themselves.
            var wardens = peeps.Where(h => h != null && !h.IsDestroyed &&
                !CaptiveState.IsCaptive(h) && WardenWork.IsWarden(h) &&
                h.Faction == FactionDecOf.Player).ToList();
            // One entry per captive: name, food need, current task and a CARRIED flag.
            string Census(Human c) => $"{Name(c)} {c.Needs.GetNormalizedValue(NeedDecOf.Food):0.00} [{c.ActiveTask?.GetType().Name ?? "none"}{(CarryManager.IsCarrying(c) ? ", CARRIED" : "")}]";
            string WardenCensus(Human w)
            {
                Item f = null;
                try { f = FindFood(w); } catch { }
                bool seated = false;
                try { seated = w.Map != null && w.Map.HasNavigationObstructionAt(w.PositionWorld.ToMapSpace()); }
                catch { }
                // Which of the starving captives this warden can reach.
                string reaches = string.Join("/", empty.Select(c =>
                {
                    // One mark per starving captive (y, n or ?), in the same order as the captive
                    // list.
                    try { return w.PathFinder.IsPathReachable(c.PositionWorld, Pathfinder.PathEndBehavior.TouchTargetInteractionCellsOnSameLevel) ? "y" : "n"; }
                    catch { return "?"; }
                }));
                int asked = _asks.TryGetValue(w, out var a) ? a : 0;
                return $"{Name(w)}: {w.ActiveTask?.GetType().Name ?? "none"}, asked {asked}x, " +
                       $"{(seated ? "SEATED, " : "")}reaches captive {reaches}, " +
                       $"food {(f == null ? "NONE" : $"{f.ShortNameOrLabel}x{f.StackCount}")}, " +
                       $"own food {w.Needs?.GetNormalizedValue(NeedDecOf.Food):0.00}";
            }
            // Edible units on the map, whoever can reach them.
            int rations = 0;
            try
            {
                // Sums the stack counts of all edible items, whoever can reach them; an error
                // leaves the total at 0.
                rations = EntitySelector.GetSpawnedOrStoredItems(x =>
                    x.HasComponent<EdibleComponent>() && NutritionOf(x) > 0)
                    .Sum(x => x.StackCount);
            }
            catch { }
            ChainsMod.Log(
                $"[feed-census] {World.Active?.Time?.CurrentHour:00}h · empty and unclaimed: " +
                $"{string.Join(", ", empty.Select(Census))} · edible units on the map " +
                $"{rations} · wardens — {string.Join(", ", wardens.Select(WardenCensus))}");
            // Request counts start again from zero at each report.
            _asks.Clear();
        }
        catch (Exception ex) { ChainsMod.Log("[feed-census] failed: " + ex.Message); }
    }

    /// <summary>
    /// Runs every game tick: held meals first, then the census, then one pass over the open runs.
    /// </summary>
    public static void OnTick()
    {
        ReleaseFinishedMeals();
        StarvingCensus();

        if (_jobs.Count == 0) return;

        // Iterates backwards because Abort removes the job from the list.
        for (int i = _jobs.Count - 1; i >= 0; i--)
        {
            var job = _jobs[i];
            if (!Valid(job))
            {
                Abort(job, "warden/captive/meal invalid");
                continue;
            }

            // A warden who went to eat or sleep gives the captive back.
            if (job.Warden.ActiveTask is TaskEat || job.Warden.ActiveTask is TaskSleep)
            {
                Abort(job, job.Warden.ActiveTask is TaskEat ? "warden went to eat — captive back on the board" : "warden went to sleep — captive back on the board");
                continue;
            }

            // Other work yields the claim after a grace period of running ticks.
            if (job.Warden.ActiveTask != null && job.Ours != null &&
                !ReferenceEquals(job.Warden.ActiveTask, job.Ours))
            {
                // Foreign ticks grow only while time runs, so the 121st running tick of other work
                // aborts the run. A warden with no active task, or a run with no Ours yet, resets
                // the count.
                if (Running() && ++job.ForeignTicks > ForeignGrace)
                {
                    Abort(job, "warden took other work (" +
                        job.Warden.ActiveTask.GetType().Name +
                        ") — captive back on the board");
                    continue;
                }
            }
            else job.ForeignTicks = 0;

            // Ticks count only while the game is running.
            if (Running() && ++job.Ticks > MaxTicks)
            {
                Abort(job, "timeout");
                continue;
            }

            // Keep the ration reserved while the warden walks to it.
            if (job.Phase == 0 && job.Food != null && !job.Food.IsDestroyed)
                ReservationManager.ReserveFor(job.Food, job.Warden);
        }
    }

    private static bool Valid(Job job)
    {
        // Checks both people and then the meal; a false result makes NextTask or OnTick abort the
        // run.
        var warden = job.Warden;
        var captive = job.Captive;
        if (warden == null || captive == null) return false;
        if (warden.IsDestroyed || captive.IsDestroyed) return false;
        if (warden.Map == null || captive.Map == null) return false;
        // A missing health component counts as downed, and a missing combat component counts as
        // not drafted.
        if (warden.Health?.IsDowned ?? true) return false;
        if (warden.Combat?.IsDrafted ?? false) return false;
        if (warden.Faction != FactionDecOf.Player) return false;
        if (!WardenWork.IsWarden(warden)) return false;
        if (!CaptiveState.IsCaptive(captive)) return false;
        if (CarryManager.IsCarrying(captive)) return false;

        if (job.Phase == 0)
        {
            if (job.Food == null || job.Food.IsDestroyed) return false;
        }
        else
        {
            // From phase 1 on the meal is in the warden's hands.
            if (warden.Haul?.HauledItem == null) return false;
        }
        return true;
    }

    private static void Abort(Job job, string why)
    {
        try
        {
            // In phase 0 only the ration's reservation is cleared; from phase 1 on, any carried
            // meal is set down. Errors are swallowed so the removal and the log line still happen.
            if (job.Phase == 0 && job.Food != null && !job.Food.IsDestroyed && job.Warden != null)
            {
                ReservationManager.CleanReservationForAgent(job.Food, job.Warden);
            }
            else if (job.Phase >= 1 && job.Warden != null)
            {
                // Drop the meal rather than carrying it off to do something else.
                if (job.Warden.Haul?.HauledItem != null) job.Warden.Haul.StopHauling();
            }
        }
        catch { }
        _jobs.Remove(job);
        ChainsMod.Log($"[feed] aborted ({why}) — {Name(job.Warden)} → {Name(job.Captive)}");
    }

    /// <summary>Called when a captive leaves captivity so nobody carries on
    /// feeding them.</summary>
    public static void CancelFor(Agent captive)
    {
        if (captive == null) return;
        // Iterates backwards because Abort removes entries.
        for (int i = _jobs.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_jobs[i].Captive, captive)) Abort(_jobs[i], "captive left captivity");
    }

    /// <summary>Wipe between sessions.</summary>
    public static void Clear()
    {
        // Forgets open runs, held meals, request counts and the census time; reservations already made in the game
        // are not touched here.
        _jobs.Clear();
        _mealsHeldForCaptives.Clear();
        _asks.Clear();
        _censusAt = -1;
    }
    /// <summary>Game time of the last census, and how many times each warden
    /// asked for feed work since then.</summary>
    private static double _censusAt = -1;
    /// <summary>
    /// Keyed by agent reference; an agent stays in it until the next report or Clear.
    /// </summary>
    private static readonly Dictionary<Agent, int> _asks = new();

    /// <summary>
    /// Falls back to the agent's ToString, then to "?", so a null agent logs as "?".
    /// </summary>
    private static string Name(Agent a) => a?.Name?.ShortName ?? a?.ToString() ?? "?";
}
