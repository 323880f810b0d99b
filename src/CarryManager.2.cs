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
    internal static class CarryManager
    {
        const double MaxCarryGameSeconds = 10800d;   // 3 game-hours
        const int MaxReissues = 30;

        static readonly List<Job> _jobs = new List<Job>();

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
            return _jobs.Any(j => j.Captive == captive);
        }

        public static Human CarriedBy(Agent carrier)
        {
            return _jobs.FirstOrDefault(j => j.Carrier == carrier)?.Captive;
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
                if (j.Phase == 1 && j.Captive == captive)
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

        /// <summary>Carry a captive to a bed, bounded to the bed's enclosed room
        /// (if any), and claim that bed for the job.</summary>
        public static bool StartJobToBed(Agent carrier, Human captive, Bed bed, bool captureOnArrival = false)
        {
            if (bed == null) return false;
            HashSet<Vector3I> cell = RoomTilesOf(bed);
            if (!StartJob(carrier, captive, bed.PositionWorld.ToMapSpace(), false, captureOnArrival, cell))
                return false;
            // The job just added is the last one for this captive, because StartJob has already
            // removed any older job for them.
            Job job = _jobs.LastOrDefault(j => j.Captive == captive);
            if (job != null) job.ClaimedBed = bed;
            return true;
        }

        /// <summary>Tiles of the bed's room if it is enclosed, else null.</summary>
        static HashSet<Vector3I> RoomTilesOf(Bed bed)
        {
            try
            {
                Room room = RoomQuery.RoomOf(bed);
                if (room == null || !RoomQuery.IsEnclosed(room)) return null;
                return new HashSet<Vector3I>(room.Tiles());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Carry a captive: walk to them, pick them up, carry, and place.
        /// <paramref name="hold"/> = "Carry somewhere" — walk to <paramref name="dest"/>
        /// and STAND THERE, keeping the captive over the shoulder, until the job
        /// is cancelled. No auto-place.</summary>
        public static bool StartJob(Agent carrier, Human captive, Vector3I dest, bool hold = false,
                                     bool captureOnArrival = false,
                                     HashSet<Vector3I> cell = null)
        {
            if (carrier == null || captive == null) return false;
            if (!captureOnArrival && !CaptiveState.IsCaptive(captive))
            {
                ChainsMod.Log("[carry] target is not a captive");
                return false;
            }
            // REACHABILITY PROBE: without it an agent can be sent to a captive
            // they can never reach and spend the whole budget failing.
            if (captureOnArrival && !carrier.PathFinder.IsPathReachable(captive.PositionWorld))
            {
                ChainsMod.Log($"[capture] {carrier} cannot reach {captive} — no capture");
                return false;
            }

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
                return false;
            }
            if (approach != dest)
                ChainsMod.Log($"[carry] bed tile {dest} not standable → carrier approaches " +
                              $"{approach}, captive placed on {dest}");

            // One job per carrier; re-issuing replaces the old one.
            _jobs.RemoveAll(j => j.Carrier == carrier || j.Captive == captive);

            var job = new Job
            {
                Carrier      = carrier,
                Captive      = captive,
                Dest         = approach,    // where the CARRIER walks
                PlaceTile    = dest,        // where the CAPTIVE is put down (the bed)
                Phase        = 0,           // walk to the captive first
                Hold         = hold,
                CaptureOnArrival = captureOnArrival,
                Cell         = cell,        // carrier → captive both inside this cell
                StartSeconds = CaptiveState.NowSeconds(),
                WasDrafted   = carrier.Combat?.IsDrafted ?? false,
            };

            // The walk is issued before the job is added, so ForeignOrder is never set by this
            // order even if it goes through the foreign-order hook.
            IssueMove(job, captive.PositionWorld);   // Phase 0: go TO the captive
            _jobs.Add(job);

            ChainsMod.Log($"[carry] {carrier} ordered to carry {captive} to {dest}");
            return true;
        }

        // ---- movement orders ----------------------------------------------------

        static void IssueMove(Job job, Vector3 targetWorld)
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
        static bool Overridden(Job job)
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
                Job job = _jobs[i];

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
                    ? job.Captive.PositionWorld.ToMapSpace()
                    : job.Dest;

                // THE KEY STEP (Phase 1 only): while carrying, the captive rides
                // on the carrier. It only updates when the carrier changes tiles,
                // so this is a no-op while they're standing still.
                if (job.Phase == 1 && carrierTile != job.LastCarrierTile)
                {
                    // Moving the captive only on a tile change keeps this from issuing a move
                    // every tick while the carrier stands still or walks within one tile.
                    job.Captive.MoveTo(job.Carrier.PositionWorld);
                    job.LastCarrierTile = carrierTile;
                }

                if (job.Phase == 1 && job.Hold)
                {
                    // A held carry stops here every tick, so it never reaches the arrival check,
                    // never places and never re-issues its walk.
                    continue;   // Carry somewhere: STAND at the destination — don't arrive/place
                }
                // Arrived — adjacent / at the target tile?
                if (TaskUtility.IsNextTo(carrierTile, targetTile))
                {
                    if (job.Phase == 0)
                    {
                        // ---- The carrier has REACHED the captive. For a capture,
                        // run the subdue check first (a failed subdue turns the
                        // captive hostile and aborts), then take them prisoner.
                        if (job.CaptureOnArrival)
                        {
                            if (Subdue.NeedsCheck(job.Captive))
                            {
                                if (job.Carrier is Human dayCarrier)
                                {
                                    if (!Subdue.TrySubdue(dayCarrier, job.Captive))
                                    {
                                        Subdue.TurnOnThem(job.Captive, dayCarrier);
                                        Abort(job, "subdue failed — they turned on us");
                                        _jobs.RemoveAt(i);
                                        continue;
                                    }
                                    Subdue.GrantExperience(dayCarrier);
                                    Subdue.KnockOut(job.Captive);
                                }
                            }
                            // Capture runs after a successful subdue or when no check is needed; a
                            // carrier who is not a Human skips the subdue check entirely.
                            if (!CaptiveState.Capture(job.Captive))
                            {
                                Abort(job, "capture failed on arrival");
                                _jobs.RemoveAt(i);
                                continue;
                            }
                            // Cleared so Valid stops asking whether the captive is a subdue target
                            // and instead requires that they are now a captive.
                            job.CaptureOnArrival = false;
                            ChainsMod.Log($"[capture] {job.Carrier} reached {job.Captive} and took them prisoner");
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
                        job.Skeleton = DrapePosePatch.GetSkeleton(job.Captive);
                        // The captive is put on the carrier's position now, before the first tile
                        // change, so they leave the ground at pickup rather than a tick later.
                        job.Captive.MoveTo(job.Carrier.PositionWorld);

                        // Walk to the destination (the approach tile beside the bed).
                        if (!job.Hold) IssueMove(job, job.Dest.ToWorldSpace());
                        // The re-issue count restarts for the second walk, so each phase gets up
                        // to MaxReissues re-issues of its own.
                        job.Reissues = 0;
                        ChainsMod.Log($"[carry] {job.Carrier} picked up {job.Captive} — {(job.Hold ? "HOLDING" : "moving to dest")} (carrierRoot={job.CarrierRoot != null} skeleton={job.Skeleton != null})");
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
                    Task curT = job.Carrier.ActiveTask;
                    ChainsMod.Log($"[carry] {(job.CaptureOnArrival ? "approach" : "carry")} interrupted: active={curT?.GetType().Name ?? "null"} " +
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
                            IssueMove(job, job.Phase == 0 ? job.Captive.PositionWorld : job.Dest.ToWorldSpace());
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
                        if (System.Math.Max(System.Math.Abs(x), System.Math.Abs(z)) != r) continue;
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
        static bool Valid(Job job)
        {
            Agent a = job.Carrier;
            Human c = job.Captive;
            if (a == null || c == null)                                 return false;
            if (a.Map == null || c.Map == null)                         return false;            // despawned/unloaded
            if (a.Health?.IsDowned ?? true)                             return false;           // carrier knocked out
            // Drafted or not, the carrier must still belong to the player; a carrier who changes
            // faction drops the job.
            if (a.Faction != FactionDecOf.Player)                      return false;    // player's own agent, any drafted state
            // While the captive is still being approached for capture they are not a captive yet,
            // so only whether they can be targeted is checked.
            if (job.CaptureOnArrival) return Subdue.CanTarget(c);
            if (!CaptiveState.IsCaptive(c))                             return false;           // already freed/restored
            return true;
        }

        /// <summary>Put the captive down on their FINAL tile — the bed, or the
        /// carrier's tile if the bed tile has no ground — and reset their
        /// render node to the ground.</summary>
        static void Place(Job job)
        {
            Map map = World.Active?.ActiveMap;
            // PlaceTile = the bed. Only use the carrier's tile if the bed tile has
            // no ground support — never on a mere "not walkable", which is
            // EXPECTED for a furniture/utility bed slot.
            Vector3I tile = job.PlaceTile;
            // The cell check uses the carrier's tile at arrival, since that tile is where
            // placement falls back to when the bed tile has no ground.
            if (job.Cell != null && !job.Cell.Contains(job.Carrier.PositionWorld.ToMapSpace())) { ChainsMod.Log("[carry] ★ refusing to place " + job.Captive?.Name?.ShortName + " — the carrier is OUTSIDE the cell. A prisoner is not delivered through a wall. THIS IS A BUG: the approach tile should already have been inside the room."); return; }
            // The bed tile is used whenever it has ground support, even if it is not walkable;
            // only with no ground or no map does placement fall back to the carrier's tile.
            if (map == null || !map.HasGroundSupportAt(tile))
                tile = job.Carrier.PositionWorld.ToMapSpace();
            job.Captive.MoveTo(tile.ToWorldSpace());
            CarryVisualPatch.ResetToGround(job.Captive);
            ChainsMod.Log($"[carry] placed {job.Captive} at {tile}");
        }

        static void Abort(Job job, string why)
        {
            CarryVisualPatch.ResetToGround(job.Captive);
            ChainsMod.Log($"[carry] aborted ({why}) — {job.Captive} left at {job.Captive?.PositionWorld.ToMapSpace()}");
        }

        /// <summary>Cancel a captive's in-progress job (if any, in either phase)
        /// WITHOUT moving them, resetting their render node to the ground.</summary>
        public static void CancelFor(Agent captive)
        {
            if (captive == null) return;
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                if (_jobs[i].Captive != captive) continue;
                CarryVisualPatch.ResetToGround(_jobs[i].Captive);
                _jobs.RemoveAt(i);
            }
            // Keeps the flag right straight away instead of waiting for the next tick, so the
            // renderer stops re-posing a cancelled captive at once.
            AnyCarrying = _jobs.Any(j => j.Phase == 1);
        }

        /// <summary>Clear all jobs (world reset).</summary>
        public static void Clear()
        {
            foreach (Job job in _jobs)
            {
                CarryVisualPatch.ResetToGround(job.Captive);
            }
            _jobs.Clear();
            AnyCarrying = false;
        }

        class Job
        {
            public Agent Carrier;
            public Human Captive;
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
                                              //  claimed) — see CarryManager.IsBedClaimed
            public bool WasDrafted;      // drafted state at job start — separates a player draft flip from the engine's idle wander
            public bool ForeignOrder;    // a foreign order was issued (NoteForeignOrder sets it) — the TRUE override signal
            public bool CaptureOnArrival; // true while walking TO a captive we have not yet subdued —
                                          // the combat check fires ONLY on arrival
            // BOUND: when set, the carrier's approach tile and the carrier's tile
            // at placement must both lie in THIS set — the bed's room. null when
            // the bed is not in an enclosed room, or for carries without a bed.
            public HashSet<Vector3I> Cell;
        }
    }
}
