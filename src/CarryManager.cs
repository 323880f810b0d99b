/*
 * Starts carry and capture walks through CarryCore, tagging each job with a per-job flag and
 * supplying validity and arrival callbacks. A capture walk approaches a target that is not yet a
 * prisoner. When the carrier reaches it, the target is either subdued or taken from surrender,
 * then knocked out and captured. The flag is then cleared, so the same job carries on as an
 * ordinary carry. Every other member forwards straight to CarryCore.
 */
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshChains;

internal static class CarryManager
{
    public static bool IsBedClaimed(Bed bed) => CarryCore.IsBedClaimed(bed);

    public static bool IsCarrying(Agent captive) => CarryCore.IsCarrying(captive);

    public static Human CarriedBy(Agent carrier) => CarryCore.CarriedBy(carrier) as Human;

    public static bool AnyCarrying => CarryCore.AnyCarrying;

    public static bool TryGetCarrierRoot(Human captive, out Node3D carrierRoot) => CarryCore.TryGetCarrierRoot(captive, out carrierRoot);

    public static bool IsDrapedSkeleton(Skeleton3D skel) => CarryCore.IsDrapedSkeleton(skel);

    internal static void NoteForeignOrder(Agent agent, Ascent.AI.Task task) => CarryCore.NoteForeignOrder(agent, task);

    /// <summary>
    /// The walk heads for the bed's own tile, confined to the bed's room when that room is
    /// enclosed. The bed is recorded as claimed only after the job has started.
    /// </summary>
    public static bool StartJobToBed(Agent carrier, Human captive, Bed bed, bool captureOnArrival = false)
    {
        if (bed == null) return false;
        var inside = RoomTilesOf(bed);
        var job = Start(carrier, captive, bed.PositionWorld.ToMapSpace(), false, captureOnArrival, inside);
        if (job == null) return false;
        job.ClaimedBed = bed;
        return true;
    }

    public static bool StartJob(Agent carrier, Human captive, Vector3I dest, bool hold = false,
                                bool captureOnArrival = false, HashSet<Vector3I> cell = null)
        => Start(carrier, captive, dest, hold, captureOnArrival, cell) != null;

    private static CarryJob Start(Agent carrier, Human captive, Vector3I dest, bool hold,
                                  bool captureOnArrival, HashSet<Vector3I> cell)
    {
        if (carrier == null || captive == null) return null;
        // An ordinary carry needs a target that is already a captive. A capture walk instead needs
        // a path to a tile beside the target.
        if (!captureOnArrival && !CaptiveState.IsCaptive(captive))
        {
            ChainsMod.Log("[carry] target is not a captive");
            return null;
        }
        if (captureOnArrival && !carrier.PathFinder.IsPathReachable(captive.PositionWorld, PathEndBehavior.AdjacentToTarget))
        {
            ChainsMod.Log($"[capture] {carrier} cannot reach {captive} — no capture");
            return null;
        }

        // This flag is the only job-specific state. StillValid and Reach both read it from the
        // job's Tag.
        var carry = new ChainsCarry { CaptureOnArrival = captureOnArrival };
        var job = CarryCore.Start(carrier, captive, dest, hold, cell, j =>
        {
            j.Tag = carry;
            j.Word = captureOnArrival ? "approach" : "carry";
            j.StillValid = StillValid;
            j.OnReach = Reach;
        }, true);
        return job;
    }

    /// The bed piece's own room, as a set — or null if the bed is not in an enclosed room.
    private static HashSet<Vector3I> RoomTilesOf(Bed bed)
    {
        try
        {
            var room = RoomQuery.RoomOf(bed);
            if (room == null || !RoomQuery.IsEnclosed(room)) return null;
            // Any failure during the room lookup returns null, which means the bed is treated as
            // not walled in.
            return new HashSet<Vector3I>(room.Tiles());
        }
        catch { return null; }
    }

    private static bool StillValid(CarryJob job)
    {
        // The check depends on the phase. Before capture, Subdue must still be able to target the
        // person; after capture, the body must still be a captive.
        if (((ChainsCarry)job.Tag).CaptureOnArrival)
            return job.Body is Human h && Subdue.CanTarget(h);
        return CaptiveState.IsCaptive(job.Body);
    }

    /// On arrival, a capture walk takes the pawn. Returning non-null abandons the job.
    private static string Reach(CarryJob job)
    {
        var c = (ChainsCarry)job.Tag;
        if (!c.CaptureOnArrival) return null;
        if (job.Body is not Human t) return "target is not a person";

        // Only a Human carrier can attempt the subdue check. A failed check turns the target on
        // the carrier and abandons the job. A carrier that is not Human falls through to the
        // surrender branch.
        if (Subdue.NeedsCheck(t) && job.Carrier is Human capper)
        {
            if (!Subdue.TrySubdue(capper, t))
            {
                Subdue.TurnOnThem(t, capper);
                return "subdue failed — they turned on us";
            }
            Subdue.GrantExperience(capper);
            Subdue.KnockOut(t);
        }
        // A pawn that has already surrendered gets no check and no struggle.
        else if (MindLink.EndSurrender(t, "taken prisoner"))
        {
            Subdue.KnockOut(t);
            ChainsMod.Log($"[capture] {t} had surrendered — no struggle");
        }

        // Clearing the flag switches StillValid to the captive check. It also makes any later
        // Reach call return null at once.
        if (!CaptiveState.Capture(t)) return "capture failed on arrival";
        c.CaptureOnArrival = false;
        ChainsMod.Log($"[capture] {job.Carrier} reached {t} and took them prisoner");
        return null;
    }

    public static void OnTick()
    {
        CarryCore.OnTick();
    }

    internal static bool Walkable(Map map, Vector3I t)
        => CarryCore.Walkable(map, t);

    public static Vector3I NearestWalkable(Vector3I tile)
        => CarryCore.NearestWalkable(tile);

    public static void CancelFor(Agent captive) => CarryCore.CancelFor(captive);

    public static void Clear() => CarryCore.Clear();

    private sealed class ChainsCarry
    {
        public bool CaptureOnArrival;
    }
}
