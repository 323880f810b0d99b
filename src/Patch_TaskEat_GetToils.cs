using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;
using PathEndBehavior = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace AshChains;

/// <summary>Eating, for a captive.
///
/// For captives the vanilla toil list is replaced: the meal is reserved, walked to and picked up
/// (only as much as the food need calls for), and then eaten at a free table in the same cell, or
/// standing where they are when there is none. A meal that cannot be reached without leaving the
/// cell is not fetched at all.</summary>
[GamePatch(typeof(TaskEat), nameof(TaskEat.GetToils))]
public static class Patch_TaskEat_GetToils
{
    /// <summary>
    /// The task keeps its meal in a private field; a ref accessor lets the patch read it and also
    /// overwrite it after the pickup.
    /// </summary>
    static readonly AccessTools.FieldRef<TaskEat, Item> EdibleRef =
        AccessTools.FieldRefAccess<TaskEat, Item>("edible");
    static readonly FieldInfo UnreachableCond = AccessTools.Field(typeof(TaskEat), "edibleUnreachable");
    static readonly FieldInfo ReservedCond = AccessTools.Field(typeof(TaskEat), "edibleReserved");
    static readonly AccessTools.FieldRef<TaskEat, bool> EatingRef = AccessTools.FieldRefAccess<TaskEat, bool>("edibleEating");
    /// <summary>
    /// Fail conditions are added and removed through reflection so the post-pickup repair can swap
    /// the conditions the task already holds.
    /// </summary>
    static readonly MethodInfo RemoveFailCondition =
        AccessTools.Method(typeof(Task), "RemoveFailCondition");
    static readonly MethodInfo AddFailCondition =
        AccessTools.Method(typeof(Task), "AddFailCondition");

    /// <summary>After the pickup the task's fail conditions still point at the floor item, and the
    /// captive still holds its reservation. Drop the old conditions, release the floor item, make
    /// the carried item the task's edible and attach fresh unreachable/reserved conditions to it.</summary>
    static void AfterPickup(TaskEat task, Agent agent, Item onFloor)
    {
        // Any failure here is logged and swallowed, so the toil list carries on with whatever
        // edible the field holds by then.
        try
        {
            // The stale conditions go first, then the floor item's reservations.
            if (UnreachableCond.GetValue(task) is object floor)
                RemoveFailCondition.Invoke(task, new object[] { floor });
            if (ReservedCond.GetValue(task) is object reserved)
                RemoveFailCondition.Invoke(task, new object[] { reserved });

            if (onFloor != null)
                ReservationManager.CleanReservationForAgent(onFloor, agent);

            // After the pickup the carried stack may be a split of the floor stack, so the task is
            // re-pointed at what the agent actually holds.
            var carried = agent.Haul?.HauledItem;
            EdibleRef(task) = carried;
            // With nothing carried the field stays null and no new conditions are attached.
            if (carried == null) return;

            var unreachable = new FailOnEntityUnreachable(agent, carried, PathEndBehavior.Adjacent);
            var gone = new FailOnEntityReserved(agent, carried);
            UnreachableCond.SetValue(task, unreachable);
            ReservedCond.SetValue(task, gone);
            AddFailCondition.Invoke(task, new object[] { unreachable });
            AddFailCondition.Invoke(task, new object[] { gone });
        }
        catch (System.Exception ex)
        {
            ChainsMod.Log($"[eat] pickup bookkeeping failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returning true runs the vanilla toils; only captives get the replacement list, and any
    /// exception falls back to vanilla.
    /// </summary>
    public static bool Prefix(TaskEat __instance, ref IEnumerable<Toil> __result, Agent ___Agent)
    {
        try
        {
            if (___Agent == null || !CaptiveState.IsCaptive(___Agent)) return true;
            __result = CaptiveToils(__instance, ___Agent);
            return false;
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[eat] captive toil substitution failed, falling back to vanilla: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Runs lazily as the caller pulls toils, so AfterPickup executes only once the pickup toil has
    /// been yielded and taken.
    /// </summary>
    static IEnumerable<Toil> CaptiveToils(TaskEat task, Agent agent)
    {
        var edible = EdibleRef(task);
        if (edible == null) yield break;

        // A meal that can only be reached by leaving the cell is not fetched: the captive stays
        // put and the problem is logged.
        if (!ReachableWithoutLeavingRoom(agent, edible.PositionWorld.ToMapSpace()))
        {
            ChainsMod.Log($"[eat] {agent.Name?.ShortName}'s meal is not reachable without leaving the cell — refusing to fetch it. " +
                          $"The prisoner stays put (they will be fed again shortly). " +
                          $"THIS IS A BUG IN WHERE THE MEAL WAS DROPPED, not in confinement.");
            yield break;
        }

        // A captive already holding the meal skips the reserve, walk and pickup.
        if (agent.Haul?.HauledItem != edible)
        {
            ReservationManager.ReserveFor(edible, agent);
            yield return new ToilMove(agent, edible.PositionWorld, PathEndBehavior.Adjacent);

            // How many to take: enough to fill the food need, or the whole stack when the item
            // has no known nutrition.
            float nutrition = FeedManager.NutritionOf(edible);
            // Worked number: food at 0.4 normalized with nutrition 0.25 gives (1 - 0.4) / 0.25 =
            // 2.4, rounded to 2.
            int howManyEat = nutrition > 0f
                ? Mathf.RoundToInt((1f - agent.Needs.GetNormalizedValue(NeedDecOf.Food)) / nutrition)
                : edible.StackCount;

            // onFloor = what is ON the floor, captured BEFORE the pickup overwrites the field:
            // the post-pickup repair has to know which stale reservations belong to it.
            var onFloor = edible;
            // The clamp keeps at least one item and never more than the stack, even when the need
            // is already full and the count rounds to zero or below.
            yield return new ToilPickUpHaul(agent, edible, Mathf.Clamp(howManyEat, 1, edible.StackCount));
            AfterPickup(task, agent, onFloor);

            // From here on the meal is whatever the agent holds; a failed pickup ends the task
            // with no eat toil.
            edible = agent.Haul?.HauledItem;
            if (edible == null) yield break;
        }

        // Set before eating so the task treats the meal as being eaten whether at a table or
        // standing.
        EatingRef(task) = true;

        var chair = ChairInSameRoom(agent);
        if (chair != null)
        {
            // The chair is reserved before the walk so another agent does not claim it on the way.
            ReservationManager.ReserveFor(chair, agent);
            yield return new ToilMove(agent, chair.PositionWorld, PathEndBehavior.Adjacent);
            yield return new ToilEat(agent, edible, chair);
            yield break;
        }

        // No free table in the cell: eat where they stand.
        yield return new ToilEat(agent, edible, null);
    }

    /// <summary>Can the captive get to the target without leaving the room they are in?
    /// True when they are not in an enclosed room. False when there is no active map, when the
    /// target is outside the room, or when the path to it leaves the room or does not exist.</summary>
    internal static bool ReachableWithoutLeavingRoom(Agent agent, Vector3I target)
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return false;

            var from = agent.PositionWorld.ToMapSpace();
            var room = RoomQuery.RoomAt(map, from);
            // Outside a sealed cell the prison rule does not apply, so anything counts as
            // reachable.
            if (room == null || !RoomQuery.IsEnclosed(room)) return true; // no cell there: not prison's rule
            var inside = new HashSet<Vector3I>(room.Tiles());
            // A target outside the cell is refused before any path is computed.
            if (!inside.Contains(target)) return false;

            var path = map.Pathfinder.GetFullPath(from, target, PathEndBehavior.Adjacent, agent).pathMapSpace;
            // An empty or missing path is treated as unreachable, and every tile of the path has
            // to lie inside the cell.
            return path != null && path.Count > 0 && path.All(inside.Contains);
        }
        catch { return false; }
    }

    /// <summary>The nearest sittable StaticEntity within reach that stands in the captive's own
    /// enclosed cell, is not occupied by another agent, faces a table, and can be walked to
    /// without leaving the cell. Null when there is none.</summary>
    static StaticEntity ChairInSameRoom(Agent agent)
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return null;

            var from = agent.PositionWorld.ToMapSpace();
            var room = RoomQuery.RoomAt(map, from);
            if (room == null || !RoomQuery.IsEnclosed(room)) return null; // no cell there: not prison's rule
            var roomTiles = new HashSet<Vector3I>(room.Tiles());

            // Only sittable entities within 20 units are considered, nearest first, so the first
            // that passes every check is returned.
            foreach (var chair in EntitySelector
                         .Around(EntitySelector.GetSpawned((StaticEntity x) => x.StaticEntityDec.IsSittable),
                             agent.PositionWorld, 20)
                         .OrderBy(x => x.PositionWorld.DistanceSquaredTo(agent.PositionWorld)))
            {
                var tile = chair.PositionWorld.ToMapSpace();
                // The cheap checks run before the pathfinding call, which runs only for chairs
                // that already qualify.
                if (!roomTiles.Contains(tile)) continue;
                if (Occupied(map, tile, agent)) continue;
                if (!FacesATable(map, chair)) continue;

                var path = map.Pathfinder.GetFullPath(from, tile, PathEndBehavior.Adjacent, agent).pathMapSpace;
                if (path != null && path.Count > 0 && path.All(roomTiles.Contains)) return chair;
            }
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[eat] chair search failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// The asking agent is skipped so a captive already standing on the chair tile does not block
    /// itself.
    /// </summary>
    static bool Occupied(Map map, Vector3I chairTile, Agent asker)
    {
        foreach (var a in map.GetSpawnedEntities<Agent>())
        {
            if (a == null || a == asker || a.IsDestroyed) continue;
            if (a.PositionWorld.ToMapSpace() == chairTile) return true;
        }
        return false;
    }

    /// <summary>A chair counts only if the tile one step ahead in the direction it faces is
    /// navigation-obstructed and holds a StaticEntity that is an eat surface.</summary>
    static bool FacesATable(Map map, StaticEntity chair)
    {
        try
        {
            // Rotates the local forward axis (0, 0, 1) by the chair's rotation to get the
            // direction it faces.
            var facing = Quaternion.FromEuler(chair.Rotation) * new Vector3(0f, 0f, 1f);
            var ahead = map.GetTileAt(chair.PositionWorld + facing);
            // The ahead tile has to block navigation, as a table does; an open tile or no tile
            // means no table.
            if (ahead == null || !ahead.IsNavigationObstructed) return false;
            var table = ahead.GetEntityOnTile(t => t is StaticEntity s && s.StaticEntityDec.IsEatSurface);
            return table != null;
        }
        catch
        {
            return false;
        }
    }
}
