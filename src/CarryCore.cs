using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.Engine;
using Godot;

namespace AshChains
{
    /// <summary>
    /// Carry → load → place, as a real sequence:
    ///
    ///   Phase 0 — walk to the captive's tile (or a reachable neighbour).
    ///   Pick-up — the captive is MOVED TO THE CARRIER'S OWN TILE and stays
    ///             there every tick the carrier changes tiles, so there is no
    ///             pathfinder fight at all.
    ///   Phase 1 — walk to the targeted BED (or a reachable tile beside it).
    ///   Place   — move the captive onto the bed tile and reset their render
    ///             node to the ground.
    ///
    /// The carrier is given WALK orders (TaskMove, not a raw MoveTo), so vanilla
    /// pathfinding routes them.
    /// </summary>
    internal static class CarryCore
    {
        const double MaxCarryGameSeconds = 10800d;   // 3 game-hours
        const int MaxReissues = 30;

        static readonly List<CarryJob> _jobs = new List<CarryJob>();

        // ---- prisoner bedding claim --------------------------------------------
        // "This bed is spoken for." A prisoner bedding task asks this before
        // targeting a bed, so two captives are never sent to the same one. Only
        // an active job counts; once the carrier arrives with someone the job
        // ends and the bed is no longer claimed.
        public static bool IsBedClaimed(Bed bed)
        {
            if (bed == null) return false;
            // A claim lasts only while its job is in the list, so a bed is freed when the job
            // ends, whether it was placed, aborted, cancelled or cleared.
            return _jobs.Any(j => j.ClaimedBed == bed);
        }

        /// <summary>Is this agent the captive of an active carry job?</summary>
        public static bool IsCarrying(Agent captive)
        {
            return _jobs.Any(j => j.Body == captive);
        }

        public static Agent CarriedBy(Agent carrier)
        {
            return _jobs.FirstOrDefault(j => j.Carrier == carrier)?.Body;
        }

        /// <summary>Any job in its LOAD phase — a carrier walking a downed
        /// captive up. Gates CarryVisualPatch: the captive is drawn on the
        /// carrier only while somebody is actually carrying somebody.</summary>
        public static bool AnyCarrying { get; private set; }

        /// <summary>The carrier's rig root for a Phase-1 captive, so CarryVisualPatch
        /// can board the captive onto the carrier's shoulders each frame.</summary>
        public static bool TryGetCarrierRoot(Human captive, out Node3D carrierRoot)
        {
            for (int i = 0; i < _jobs.Count; i++)
            {
                var j = _jobs[i];
                if (j.Phase == 1 && j.Body == captive)
                {
                    // The root is cached at pickup and can be null; with no root the captive is
                    // simply not drawn on the carrier this frame.
                    carrierRoot = j.CarrierRoot;   // null = can't resolve; no boarding this frame
                    return carrierRoot != null;
                }
            }
            carrierRoot = null;
            return false;
        }

        /// <summary>Is this Skeleton3D OWNED by an active Phase-1 carry (the carrier
        /// is still walking a downed captive)? Gates DrapePosePatch.</summary>
        public static bool IsDrapedSkeleton(Skeleton3D skel)
        {
            if (skel == null) return false;
            for (int i = 0; i < _jobs.Count; i++)
                if (_jobs[i].Phase == 1 && _jobs[i].Skeleton == skel) return true;
            return false;
        }

        // ---- public API -------------------------------------------------------

        /// <summary>Carry a captive: walk to them, pick them up, carry, and place.
        /// <paramref name="hold"/> = "Carry somewhere" — walk to <paramref name="dest"/>
        /// and STAND THERE, keeping the captive over the shoulder, until the job
        /// is cancelled. No auto-place. <paramref name="configure"/> fills in the job's
        /// callbacks before it starts; <paramref name="drape"/> resolves the captive's skeleton
        /// for DrapePosePatch at pickup. Returns null when the carry is refused.</summary>
        public static CarryJob Start(Agent carrier, Agent captive, Vector3I dest, bool hold,
                                     HashSet<Vector3I> cell, Action<CarryJob> configure, bool drape)
        {
            if (carrier == null || captive == null) return null;

            // The bed tile itself is usually NOT standable (a furniture/utility
            // slot). Carrying TO the bed means: walk to a reachable tile ADJACENT
            // to the bed, then place the captive ON the bed tile. `dest` stays the
            // BED for placement; `Dest` is the approach tile we walk the carrier to.
            Vector3I approach = Reachable(dest, cell);

            // Strong guarantee: an enclosed-cell target MUST be entered from
            // INSIDE. No interior slot in reach → refuse the carry outright;
            // never deliver in from outside.
            if (cell != null && !cell.Contains(approach))
            {
                ChainsMod.Log("[carry] cannot reach " + dest + " from INSIDE the cell — refusing " +
                              "(a prisoner is not delivered through a wall). Check the bed has a " +
                              "standable, reachable tile beside it in the room.");
                return null;
            }
            if (approach != dest)
                ChainsMod.Log($"[carry] bed tile {dest} not standable → carrier approaches " +
                              $"{approach}, captive placed on {dest}");

            // One job per carrier; re-issuing replaces the old one.
            _jobs.RemoveAll(j => j.Carrier == carrier || j.Body == captive);

            var job = new CarryJob
            {
                Carrier      = carrier,
                Body         = captive,
                Dest         = approach,    // where the CARRIER walks
                PlaceTile    = dest,        // where the CAPTIVE is put down (the bed)
                Phase        = 0,           // walk to the captive first
                Hold         = hold,
                Drape        = drape,
                Cell         = cell,        // carrier → captive both inside this cell
                StartSeconds = CaptiveState.NowSeconds(),
                WasDrafted   = carrier.Combat?.IsDrafted ?? false,
            };

            // The walk is issued before the job is added, so ForeignOrder is never set by this
            // order even if it goes through the foreign-order hook.
            configure?.Invoke(job);
            IssueMove(job, captive.PositionWorld);   // Phase 0: go TO the captive
            _jobs.Add(job);

            ChainsMod.Log($"[carry] {carrier} ordered to carry {captive} to {dest}");
            return job;
        }

        // ---- movement orders ----------------------------------------------------

        static void IssueMove(CarryJob job, Vector3 targetWorld)
        {
            job.Move = Orders.Give(job.Carrier, new TaskMove(job.Carrier, targetWorld, false, false));
        }

        /// <summary>A FRESH order for a carrier marks the carry as player-overridden
        /// so the next tick aborts it even though the drafted flag itself is
        /// unchanged.</summary>
        internal static void NoteForeignOrder(Agent agent, Task task)
        {
            if (_jobs.Count == 0 || agent == null) return;
            for (int i = 0; i < _jobs.Count; i++)
                if (_jobs[i].Carrier == agent) _jobs[i].ForeignOrder = true;   // a fresh, unrelated order
        }

        /// <summary>Did something OVERRIDE this job — rather than the engine idling it?
        ///
        /// The engine idling the carrier (handing them a wander/recovery task) is
        /// NOT an override; the walk is simply re-issued. Real overrides are: a
        /// foreign player order, a draft flip, a mental state, or the carrier
        /// stopping to tend injuries.</summary>
        static bool Overridden(CarryJob job)
        {
            Agent a = job.Carrier;
            if (job.ForeignOrder) return true;                          // player redirected — real override
            if ((a.Combat?.IsDrafted ?? false) != job.WasDrafted)       // player DRAFTED/UNDRAFTED
                return true;
            if (a.Mental?.InMentalState ?? false) return true;          // panicked — real override
            return a.ActiveTask is TaskTendInjuries;                    // stopped to treat a wound — real override
        }

        // ---- per-tick engine --------------------------------------------------

        public static void OnTick()
        {
            if (_jobs.Count == 0)
            {
                AnyCarrying = false;   // re-sync: leave the renderer Postfix bail-out correct
                // Also clears a flag left set when a job was removed while the list emptied.
                return;
            }

            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                CarryJob job = _jobs[i];

                if (!Valid(job))
                {
                    // Carrier or captive no longer workable: give up and leave
                    // the captive where they are.
                    Abort(job, "carrier/captive invalid");
                    _jobs.RemoveAt(i);
                    continue;
                }
                // Completion budget in game time. It must cover walking to the
                // captive plus walking to the destination plus re-issues.
                if (!job.Hold && CaptiveState.NowSeconds() - job.StartSeconds > MaxCarryGameSeconds)
                {
                    Abort(job, "timeout (game-time budget exceeded)");
                    _jobs.RemoveAt(i);
                    continue;
                }

                // Current carrier tile — used both to follow the carrier and to
                // know when they've arrived at the destination.
                var carrierTile = job.Carrier.PositionWorld.ToMapSpace();
                var targetTile  = job.Phase == 0
                    ? job.Body.PositionWorld.ToMapSpace()
                    : job.Dest;

                // THE KEY STEP (Phase 1 only): while carrying, the captive rides
                // on the carrier. It only updates when the carrier changes tiles,
                // so this is a no-op while they're standing still.
                if (job.Phase == 1 && carrierTile != job.LastCarrierTile)
                {
                    // Moving the captive only on a tile change keeps this from issuing a move
                    // every tick while the carrier stands still or walks within one tile.
                    job.Body.MoveTo(job.Carrier.PositionWorld);
                    job.LastCarrierTile = carrierTile;
                }

                if (job.Phase == 1 && job.Hold)
                {
                    // A held carry stops here every tick, so it never reaches the arrival check,
                    // never places and never re-issues its walk.
                    continue;   // Carry somewhere: STAND at the destination — don't arrive/place
                }
                // Arrived — adjacent / at the target tile? A carry into a cell arrives only
                // once the carrier stands inside that cell (the approach tile is in it).
                if (TaskUtility.IsNextTo(carrierTile, targetTile)
                    && (job.Phase == 0 || job.Cell == null || job.Cell.Contains(carrierTile)))
                {
                    if (job.Phase == 0)
                    {
                        // ---- The carrier has REACHED the captive. The job's own arrival
                        // step runs first (a capture walk subdues and takes them there);
                        // a reason back abandons the job.
                        string refused = job.OnReach?.Invoke(job);
                        if (refused != null)
                        {
                            Abort(job, refused);
                            _jobs.RemoveAt(i);
                            continue;
                        }
                        // Arrived at the captive → pick them up. Move them to our
                        // tile, then set out.
                        job.Phase           = 1;
                        // Seeding the last tile with the pickup tile means the follow step next
                        // tick moves the captive only once the carrier has left this tile.
                        job.LastCarrierTile = carrierTile;
                        // Resolve the carrier's rig root ONCE here, so
                        // CarryVisualPatch never resolves it per frame.
                        job.CarrierRoot = CarryVisualPatch.GetCarrierRoot(job.Carrier);
                        // Resolve the captive's Skeleton3D ONCE so DrapePosePatch never
                        // searches for it per frame.
                        job.Skeleton = job.Drape ? DrapePosePatch.GetSkeleton(job.Body) : null;
                        // The captive is put on the carrier's position now, before the first tile
                        // change, so they leave the ground at pickup rather than a tick later.
                        job.Body.MoveTo(job.Carrier.PositionWorld);

                        // Walk to the destination (the approach tile beside the bed).
                        IssueMove(job, job.Dest.ToWorldSpace());
                        // The re-issue count restarts for the second walk, so each phase gets up
                        // to MaxReissues re-issues of its own.
                        job.Reissues = 0;
                        ChainsMod.Log($"[carry] {job.Carrier} picked up {job.Body} — {(job.Hold ? "HOLDING" : "moving to dest")} (carrierRoot={job.CarrierRoot != null} skeleton={job.Skeleton != null})");
                    }
                    else if (!job.Hold)
                    {
                        // Place can refuse without moving anyone, but the job is removed either
                        // way, and that also frees the claimed bed.
                        Place(job);
                        _jobs.RemoveAt(i);
                    }     // Phase 1: put them down and finish
                }
                else if (job.Carrier.ActiveTask != job.Move || job.ForeignOrder)
                {
                    // The walk is no longer the carrier's active task. Is it
                    // REALLY being overridden — or did the engine just idle the
                    // carrier and hand them a wander/recovery task? The engine
                    // idling is NOT an override ⇒ re-issue the order (cheap, same
                    // tick) rather than abort.
                    bool realOverride = Overridden(job);
                    ChainsMod.Log($"[carry] {job.Word} interrupted: active={job.Carrier.ActiveTask?.GetType().Name ?? "null"} " +
                                  $"foreignOrder={job.ForeignOrder} drafted={job.Carrier.Combat?.IsDrafted} reissues={job.Reissues} " +
                                  $"-> {(realOverride ? "ABORT (real override)" : "re-issue")}");
                    if (realOverride)
                    {
                        string reason = job.Carrier.ActiveTask is TaskTendInjuries
                            ? "carrier pulled away to treat a medical emergency"
                            : "carrier reassigned by player";
                        Abort(job, reason);
                        _jobs.RemoveAt(i);
                    }
                    else
                    {
                        // The counter goes up before the cap check, so the job ends on the 31st
                        // interruption that is not a real override.
                        if (++job.Reissues > MaxReissues)
                        {
                            // Cap reached: give up.
                            Abort(job, "cannot reach");
                            _jobs.RemoveAt(i);
                        }
                        else
                        {
                            // The walk target follows the current phase: the captive's live
                            // position in Phase 0, the approach tile in Phase 1.
                            IssueMove(job, job.Phase == 0 ? job.Body.PositionWorld : job.Dest.ToWorldSpace());
                        }
                    }
                }
            }
            // Refresh the cheap bail-out flag once per tick: only Phase-1
            // (loaded) carries keep the captive on the carrier.
            AnyCarrying = _jobs.Any(j => j.Phase == 1);
        }

        // ---- helpers ------------------------------------------------------------

        /// <summary>Ground-supported and not blocked (no wall/furniture on the tile).</summary>
        internal static bool Walkable(Map map, Vector3I t)
        {
            return map.HasGroundSupportAt(t) && !map.HasNavigationObstructionAt(t);
        }

        /// <summary>Public entry: nearest standable tile to `tile`,
        /// else `tile` unchanged.</summary>
        public static Vector3I NearestWalkable(Vector3I tile)
        {
            return Reachable(tile);
        }

        /// <summary>Where a carrier stands to put a body on <paramref name="tile"/>.</summary>
        public static Vector3I StandBeside(Vector3I tile) => Reachable(tile);

        /// <summary>
        /// The carry destination is often NOT standable: a bed tile holds that
        /// furniture/utility slot. Returns `tile` if walkable, else the nearest
        /// walkable tile within radius 4 (inside `cell` when one is given),
        /// else `tile` unchanged.
        /// </summary>
        static Vector3I Reachable(Vector3I tile, HashSet<Vector3I> cell = null)
        {
            // Every tile searched must ALSO lie INSIDE the captive's cell
            // (`cell`), so the carrier never stops on the boundary/door line or
            // in the adjacent room.
            Map map = World.Active?.ActiveMap;
            // The local function reads map, which is captured before the null check below, so Ok
            // is never called with a null map.
            bool Ok(Vector3I t) => Walkable(map, t) && (cell == null || cell.Contains(t));
            if (map == null) return tile;
            if (Ok(tile)) return tile;                      // already a good spot
            for (int r = 1; r <= 4; r++)
                for (int x = -r; x <= r; x++)
                    for (int z = -r; z <= r; z++)
                    {
                        // Only the ring at exactly distance r is checked, so r=1 tries 8 tiles and
                        // r=4 tries 32, nearest rings first.
                        if (Math.Max(Math.Abs(x), Math.Abs(z)) != r) continue;
                        Vector3I cand = new Vector3I(tile.X + x, tile.Y, tile.Z + z);
                        // The candidate takes the terrain height at its column, so a tile one step
                        // up or down is still found; the bed's own Y is ignored.
                        cand.Y = map.GetTerrainHeightAtPosition(cand.X, cand.Z);   // match the floor height
                        if (Ok(cand)) return cand;
                    }
            return tile;    // nothing found → keep the original tile
        }

        /// <summary>Validity check. A job dies (captive left in place) if
        /// the carrier is no longer in a workable state.</summary>
        static bool Valid(CarryJob job)
        {
            Agent a = job.Carrier;
            Agent c = job.Body;
            if (a == null || c == null)                                 return false;
            if (a.Map == null || c.Map == null)                         return false;            // despawned/unloaded
            if (a.Health?.IsDowned ?? true)                             return false;           // carrier knocked out
            // Drafted or not, the carrier must still belong to the player; a carrier who changes
            // faction drops the job.
            if (a.Faction != FactionDecOf.Player)                      return false;    // player's own agent, any drafted state
            // The job's own check: a capture walk asks whether the target can still be taken,
            // a carry whether the body is still a captive.
            return job.StillValid == null || job.StillValid(job);
        }

        /// <summary>Put the captive down on their FINAL tile — the bed, or the
        /// carrier's tile if the bed tile has no ground — and reset their
        /// render node to the ground.</summary>
        static void Place(CarryJob job)
        {
            Map map = World.Active?.ActiveMap;
            // PlaceTile = the bed. Only use the carrier's tile if the bed tile has
            // no ground support — never on a mere "not walkable", which is
            // EXPECTED for a furniture/utility bed slot.
            Vector3I tile = job.PlaceTile;
            // The cell check uses the carrier's tile at arrival, since that tile is where
            // placement falls back to when the bed tile has no ground.
            if (job.Cell != null && !job.Cell.Contains(job.Carrier.PositionWorld.ToMapSpace())) { ChainsMod.Log("[carry] ★ refusing to place " + (job.Body as Human)?.Name?.ShortName + " — the carrier is OUTSIDE the cell. A prisoner is not delivered through a wall. THIS IS A BUG: the approach tile should already have been inside the room."); return; }
            // The bed tile is used whenever it has ground support, even if it is not walkable;
            // only with no ground or no map does placement fall back to the carrier's tile.
            if (map == null || !map.HasGroundSupportAt(tile))
                tile = job.Carrier.PositionWorld.ToMapSpace();
            job.Body.MoveTo(tile.ToWorldSpace());
            CarryVisualPatch.ResetToGround(job.Body);
            ChainsMod.Log($"[carry] placed {job.Body} at {tile}");
        }

        static void Abort(CarryJob job, string why)
        {
            CarryVisualPatch.ResetToGround(job.Body);
            ChainsMod.Log($"[carry] aborted ({why}) — {job.Body} left at {job.Body?.PositionWorld.ToMapSpace()}");
        }

        /// <summary>Cancel a captive's in-progress job (if any, in either phase)
        /// WITHOUT moving them, resetting their render node to the ground.</summary>
        public static void CancelFor(Agent captive)
        {
            if (captive == null) return;
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                if (_jobs[i].Body != captive) continue;
                CarryVisualPatch.ResetToGround(_jobs[i].Body);
                _jobs.RemoveAt(i);
            }
            // Keeps the flag right straight away instead of waiting for the next tick, so the
            // renderer stops re-posing a cancelled captive at once.
            AnyCarrying = _jobs.Any(j => j.Phase == 1);
        }

        /// <summary>Clear all jobs (world reset).</summary>
        public static void Clear()
        {
            foreach (CarryJob job in _jobs)
            {
                CarryVisualPatch.ResetToGround(job.Body);
            }
            _jobs.Clear();
            AnyCarrying = false;
        }
    }

    internal sealed class CarryJob
    {
        public Agent Carrier;
        public Agent Body;
        public Vector3I Dest;
        public Vector3I PlaceTile;
        public int Phase;            // 0 = walking to captive, 1 = walking to dest
        public Task Move;
        public Vector3I LastCarrierTile;
        public double StartSeconds;
        public int Reissues;
        public bool Hold;                 // "Carry somewhere": stand at dest — never auto-place
        public Node3D CarrierRoot;        // cached ONCE at the Phase 0→1
        // Resolved ONCE at the Phase 0→1 transition (alongside CarrierRoot) and given to
        // DrapePosePatch, so it never searches for the skeleton per frame.
        public Skeleton3D Skeleton;
        public Bed ClaimedBed;            // the bed THIS job is carrying to (null = no bed
                                          //  claimed) — see CarryCore.IsBedClaimed
        public bool WasDrafted;      // drafted state at job start — separates a player draft flip from the engine's idle wander
        public bool ForeignOrder;    // a foreign order was issued (NoteForeignOrder sets it) — the TRUE override signal
        public bool Drape;           // resolve the body's skeleton at pickup for DrapePosePatch
        public object Tag;           // the caller's own state for this job
        public string Word = "carry";   // what the log calls this walk
        public Func<CarryJob, bool> StillValid;   // false ends the job
        public Func<CarryJob, string> OnReach;    // at the body; a reason back abandons the job
        // BOUND: when set, the carrier's approach tile and the carrier's tile
        // at placement must both lie in THIS set — the bed's room. null when
        // the bed is not in an enclosed room, or for carries without a bed.
        public HashSet<Vector3I> Cell;
    }
}
