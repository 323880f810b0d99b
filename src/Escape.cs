using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Task = Ascent.AI.Task;

namespace AshChains;

/// <summary>
/// Prisoners who have recovered (pain below the recovery threshold) while
/// standing outside an enclosed room escape.
///
/// <para>An escapee is purged from <c>CaptiveState</c> and switched to a
/// hostile faction. If she is unarmed she may first go for the best
/// reachable weapon, and she may pick up ammo for a ranged weapon that has
/// none. She then walks to the closest reachable map border, limping when
/// badly hurt, and fights any standing player-faction human on the path
/// ahead. On reaching the border she is despawned.</para>
///
/// <para>Persistence stores fingerprints only. After a load the escapees
/// are re-adopted from the live map by <see cref="Rehydrate"/>.</para>
/// </summary>
internal static class Escape
{
    private sealed class Job
    {
        public Human Escapee;
        public Vector3I Border;

        /// <summary>The task the prisoner is currently doing on our order;
        /// re-issued by the watcher when she drops it.</summary>
        public Task Current;

        public bool Armed;
        public int ArmAttempts;
        public int AmmoAttempts;
        public int Ticks;

        /// <summary>What this job is currently holding reserved.</summary>
        public Entity Claimed;

        /// <summary>Anything already tried, so a prisoner never circles the
        /// same weapon forever.</summary>
        public readonly HashSet<Entity> Tried = new();
    }

    private static readonly List<Job> _jobs = new();
    private static List<string> _staged;
    private static bool _warnedSealed;

    /// <summary>Re-grab budget: a preempted grab must not spin forever.</summary>
    private const int MaxArmAttempts = 3;

    public static bool IsEscaping(Agent a) =>
        _jobs.Count > 0 && _jobs.Any(j => ReferenceEquals(j.Escapee, a));

    /// <summary>Cheap gate: true while any escape job is running.</summary>
    public static bool AnyEscaping => _jobs.Count > 0;

    // ---- the events -------------------------------------------------------

    public static void OnTick()
    {
        try
        {
            World world = World.Active;
            Map map = world?.ActiveMap;
            if (map == null)
            {
                return;
            }

            // Escapes only run on the home map.
            if (!ReferenceEquals(map, world.HomeMap))
            {
                return;
            }

            // Begin purges the prisoner from CaptiveState while this loop runs, so
            // CaptiveState.All must tolerate removal during enumeration. A purged escapee is no
            // longer captive, so she is not started twice.
            foreach (Agent agent in CaptiveState.All)
            {
                if (agent is Human prisoner && ShouldEscape(prisoner, map))
                {
                    Begin(prisoner, map);
                }
            }

            // Walk backwards so RemoveAt(i) does not shift jobs still to be visited. A job whose
            // Drive returns false first gives back any reservation it holds, then is dropped.
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                if (!Drive(_jobs[i], map))
                {
                    Unclaim(_jobs[i]);
                    _jobs.RemoveAt(i);
                }
            }
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[escape] tick failed: {ex.Message}");
        }
    }

    /// <summary>A prisoner escapes when she is spawned on this map, not being
    /// carried, not downed, her pain is below the recovery threshold and she
    /// is not standing in an enclosed room.</summary>
    private static bool ShouldEscape(Human c, Map map)
    {
        try
        {
            if (c == null || c.IsDestroyed || !c.IsSpawned)
            {
                return false;
            }

            if (!ReferenceEquals(c.Map, map))
            {
                return false;
            }

            if (CarryManager.IsCarrying(c))
            {
                return false;
            }

            if (c.Health is not ComplexHealthTracker health)
            {
                return false;
            }

            if (health.IsDowned)
            {
                return false;
            }

            if (health.Pain >= ChainsTunables.RecoveredPainBelow)
            {
                return false;
            }

            // A null room counts as not enclosed, so a prisoner standing where no room is found
            // escapes.
            Room room = RoomQuery.RoomAt(map, c.PositionWorld.ToMapSpace());
            if (room != null && RoomQuery.IsEnclosed(room))
            {
                return false;
            }

            ChainsMod.Log(
                $"[escape] ShouldEscape=TRUE for {Name(c)}: pain={health.Pain:0.00}<{ChainsTunables.RecoveredPainBelow} " +
                $"room={(room == null ? "NULL" : room.IsOutdoors ? "OUTDOORS" : "indoor-but-not-enclosed?")} " +
                $"tile={c.PositionWorld.ToMapSpace()} — if you believe this cell was sealed, THIS is the bug.");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Begin(Human c, Map map)
    {
        try
        {
            Vector3I home = c.PositionWorld.ToMapSpace();
            Vector3I border = MapUtility.GetClosestReachableBorderMapPosition(home);
            // A zero border is treated as "no border found". An unreachable border means she is
            // left captive instead of becoming a hostile that can never leave.
            if (border == Vector3I.Zero || !map.Pathfinder.Reachable(home, border))
            {
                // The warning is logged once per session until Clear resets it. ShouldEscape is
                // still true on later ticks, so without this flag the message would repeat every
                // tick.
                if (!_warnedSealed)
                {
                    _warnedSealed = true;
                    ChainsMod.Log($"[escape] {Name(c)} is loose but cannot reach the map edge (the colony appears fully enclosed) — they stay put rather than becoming a hostile with nowhere to go.");
                }
                return;
            }

            ChainsMod.Log(
                $"[escape] ★ {Name(c)} is out of their cell and healthy — " +
                $"ESCAPING (heading for {border})");

            // The steps, in order:
            //   1. Release her from captivity.
            //   2. Switch her to the escape faction.
            //   3. Clear her tasks and give her the first order right away.
            CaptiveState.Purge(c);
            FactionDec want = EscapeFaction(c);
            if (want != null)
            {
                c.ChangeFaction(want);
            }
            // Ending her mental state is best effort. A failure here must not stop the job being
            // created.
            try
            {
                c.Mental?.EndMentalState();
            }
            catch
            {
            }

            // Old tasks are cleared before the first order so the watcher compares against our
            // task and not a leftover one.
            c.ClearAllTasks();
            Job job = new() { Escapee = c, Border = border };
            _jobs.Add(job);
            Advance(job, map);
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[escape] begin failed: {ex.Message}");
        }
    }

    /// <summary>The faction an escapee becomes:
    /// <list type="bullet">
    /// <item>Her recorded origin faction, when it is hostile to the player
    /// and is not the AshHostile faction.</item>
    /// <item>Otherwise the shared Hostiles faction.</item>
    /// </list>
    /// </summary>
    private static FactionDec EscapeFaction(Human c)
    {
        try
        {
            FactionDec origin = CaptiveState.OriginFactionDecOf(c);
            FactionManager manager = World.Active?.FactionManager;
            // Her origin faction is kept only when it is hostile to the player. A friendly or
            // neutral origin would make the escapee harmless, so the shared Hostiles faction is
            // used instead.
            if (origin != null && manager != null &&
                manager.GetRelationship(origin, FactionDecOf.Player) ==
                    FactionRelationship.Hostile &&
                !string.Equals(origin.DecName, CaptiveDevCommands.HostileDecName, StringComparison.Ordinal))
            {
                return origin;
            }

            return Dec.Database<FactionDec>.Get("Hostiles");
        }
        catch
        {
            return Dec.Database<FactionDec>.Get("Hostiles");
        }
    }

    private static bool Drive(Job job, Map map)
    {
        Human escapee = job.Escapee;
        if (escapee == null || escapee.IsDestroyed || !escapee.IsSpawned)
        {
            return false;
        }

        // A missing health tracker counts as downed, so the job ends rather than driving a body
        // whose state is unknown.
        if (escapee.Health?.IsDowned ?? true)
        {
            // She was brought down: the job ends and she can be captured again.
            ChainsMod.Log($"[escape] {Name(escapee)} was brought down mid-escape — they can be captured again");
            return false;
        }

        if (CaptiveState.IsCaptive(escapee))
        {
            // She was taken captive again while walking.
            return false;
        }

        // Reaching the map edge ends the escape: she is despawned.
        if (TaskUtility.IsNextTo(escapee.PositionWorld.ToMapSpace(), job.Border))
        {
            ChainsMod.Log($"[escape] ✔ {Name(escapee)} reached the map edge and is GONE FOR GOOD");
            EntitySpawner.DespawnDeferred(escapee);
            return false;
        }

        // ── a body between her and the border → through it ──
        Human blocker = Blocker(escapee, map, job.Border);
        if (blocker != null)
        {
            // The fight is issued once, not every tick. Re-issuing would restart the attack each
            // tick while the blocker stays.
            if (job.Current is not TaskFight)
            {
                Issue(job, new TaskFight(escapee, blocker));
            }

            return true;
        }

        // A fight with no blocker left is replaced at once. Otherwise the check below would see
        // her still on our fight task and never resume the walk.
        if (job.Current is TaskFight)
        {
            Advance(job, map); // nothing blocking any more — resume on the walk
            return true;
        }

        // ── re-issue when she drops ours ──
        if (escapee.ActiveTask == null || !ReferenceEquals(escapee.ActiveTask, job.Current))
        {
            Advance(job, map);
        }

        return true;
    }

    /// <summary>One step up the gearing ladder, returning after the next
    /// order is issued.</summary>
    private static void Advance(Job job, Map map)
    {
        Human escapee = job.Escapee;

        // Armed means gearing is finished, not that she holds a weapon. Once it is set, every
        // later Advance goes straight to walking.
        if (!job.Armed)
        {
            if (!HasWeapon(escapee))
            {
                Weapon weapon = BestUsableWeapon(escapee, job);
                if (weapon == null)
                {
                    job.Armed = true; // nothing usable within reach — unarmed it is
                }
                else if (job.ArmAttempts++ < MaxArmAttempts)
                {
                    // Only the latest reservation is recorded, so an earlier one is released first.
                    Unclaim(job);
                    ReservationManager.ReserveFor(weapon, escapee);
                    job.Claimed = weapon;
                    // A weapon added to Tried is skipped by later searches even if this grab
                    // fails. Each retry therefore aims at a different weapon.
                    job.Tried.Add(weapon);
                    ChainsMod.Log($"[escape] {Name(escapee)} is going for {weapon.ShortNameOrLabel}");
                    Issue(job, new TaskEquipWeapon(escapee, weapon));
                    return;
                }
                else
                {
                    job.Armed = true;
                    ChainsMod.Log($"[escape] {Name(escapee)} could not get hold of a weapon — running unarmed");
                }
            }
            else
            {
                Item ammo = NeededAmmo(escapee, job);
                // Only one ammo grab is attempted per Advance. When no ammo is found or the budget
                // is spent, she walks with what she has.
                if (ammo != null && job.AmmoAttempts++ < MaxArmAttempts)
                {
                    Unclaim(job);
                    ReservationManager.ReserveFor(ammo, escapee);
                    job.Claimed = ammo;
                    job.Tried.Add(ammo);
                    ChainsMod.Log($"[escape] {Name(escapee)} is grabbing {ammo.ShortNameOrLabel} for their weapon");
                    // She picks up the whole stack. StackCount is read when the order is issued.
                    Issue(job, new TaskPickUp(escapee, ammo, ammo.StackCount));
                    return;
                }

                job.Armed = true;
            }
        }

        // With no health tracker she walks normally instead of limping.
        bool limping = escapee.Health != null &&
                       escapee.Health.HealthRatio < ChainsTunables.EscapeLimpBelowHealth;
        Issue(job, new TaskMove(escapee, job.Border.ToWorldSpace(), limping));
    }

    /// <summary>A usable target: spawned, not destroyed, and not one this job
    /// already tried.</summary>
    private static bool Available(Entity t, Job job) =>
        t != null && t.IsSpawned && !t.IsDestroyed && !job.Tried.Contains(t);

    private static bool HasWeapon(Human e)
    {
        try
        {
            return e.Inventory?.PrimaryWeapon != null || e.Inventory?.SecondaryWeapon != null;
        }
        catch
        {
            return false;
        }
    }

    private static void Issue(Job job, Task t) =>
        job.Current = Orders.Give(job.Escapee, t);

    /// <summary>The nearest standing player-faction human on the first
    /// stretch of the prisoner's full path to the border.</summary>
    private static Human Blocker(Human e, Map map, Vector3I border)
    {
        try
        {
            Vector3I start = e.PositionWorld.ToMapSpace();
            List<Vector3I> path = map.Pathfinder.GetFullPath(
                start,
                border,
                pathEnd: Pathfinder.PathEndBehavior.ReachTarget,
                agent: e).pathMapSpace;
            if (path == null || path.Count == 0)
            {
                return null;
            }

            // Only the first EscapeBlockerLookahead tiles are checked, so colonists further along
            // the path are left alone until she gets close.
            HashSet<Vector3I> ahead = new(
                path.Take(ChainsTunables.EscapeBlockerLookahead));
            return map.GetSpawnedEntities<Human>()
                .Where(h => h != null && !h.IsDestroyed &&
                            ReferenceEquals(h.Faction, FactionDecOf.Player) &&
                            !(h.Health?.IsDowned ?? true) &&
                            ahead.Contains(h.PositionWorld.ToMapSpace()))
                .OrderBy(h => h.PositionWorld.DistanceSquaredTo(e.PositionWorld))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The best weapon an UNARMED prisoner can realistically get to:
    /// not reserved by others, spawned, reachable, within the search range.
    /// A ranged weapon with ammo at hand wins, then melee, then ranged
    /// without ammo; ties go to the nearest.</summary>
    private static Weapon BestUsableWeapon(Human e, Job job)
    {
        try
        {
            return
                EntitySelector.Around(
                        EntitySelector.GetSpawned<Weapon>(w =>
                            !ReservationManager.IsReservedBySomeoneElse(w, e)),
                        e.PositionWorld,
                        ChainsTunables.EscapeWeaponSearchRange)
                    .Where(w => Available(w, job))
                    .Where(w => e.PathFinder.IsPathReachable(w.PositionWorld))
                    .ToList()
                    .OrderByDescending(w =>
                    {
                        WeaponDec dec = w.WeaponDec;
                        // The scores run 3 for ranged with ammo at hand, 2 for melee or no dec,
                        // and 1 for ranged without ammo. OrderByDescending puts the highest score
                        // first.
                        if (dec == null || !dec.IsRanged)
                        {
                            return 2;
                        }

                        // AmmoFor runs once per candidate, which is a full map search each time.
                        // Its Tried check means ammo already attempted does not count here.
                        return AmmoFor(e, dec, job) != null ? 3 : 1;
                    })
                    .ThenBy(w => w.PositionWorld.DistanceSquaredTo(e.PositionWorld))
                    .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ammo for an ARMED prisoner's ranged weapon before she runs —
    /// the ammo kind is the weapon's own declared AmmoDec.</summary>
    private static Item NeededAmmo(Human e, Job job)
    {
        try
        {
            Weapon wpn = e.Inventory?.PrimaryWeapon ?? e.Inventory?.SecondaryWeapon;
            WeaponDec dec = wpn?.WeaponDec;
            // Only the primary weapon is checked when she has one. A ranged secondary behind a
            // melee primary never gets ammo.
            if (dec == null || !dec.IsRanged || wpn.HasAmmoAvailable)
            {
                return null;
            }

            return AmmoFor(e, dec, job);
        }
        catch
        {
            return null;
        }
    }

    private static Item AmmoFor(Human e, WeaponDec ranged, Job job)
    {
        try
        {
            AmmoDec want = ranged.Ammo;
            if (want == null)
            {
                return null;
            }

            return
                EntitySelector.Around(
                        EntitySelector.GetSpawned<Item>(i =>
                            ReferenceEquals(i.Dec, want) && i.StackCount > 0 &&
                            !ReservationManager.IsReservedBySomeoneElse(i, e)),
                        e.PositionWorld,
                        ChainsTunables.EscapeWeaponSearchRange)
                    .Where(i => Available(i, job))
                    .Where(i => e.PathFinder.IsPathReachable(i.PositionWorld))
                    .OrderBy(i => i.PositionWorld.DistanceSquaredTo(e.PositionWorld))
                    .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    // ---- persistence ------------------------------------------------------

    public static List<string> ToBlob() =>
        _jobs.Select(j => CaptiveState.Fingerprint(j.Escapee)).Where(f => f != null).ToList();
    /// <summary>Stages the persisted fingerprints; <see cref="Rehydrate"/>
    /// later re-adopts the matching bodies from the live map.</summary>
    public static void FromBlob(List<string> fingerprints)
    {
        _staged = fingerprints;
    }

    public static void Rehydrate(Map map)
    {
        if (_staged == null || _staged.Count == 0 || map == null)
        {
            return;
        }

        // Staged data is consumed once: a later call with no new FromBlob does nothing.
        HashSet<string> staged = new(_staged);
        _staged = null;
        foreach (Human e in map.GetSpawnedEntities<Human>())
        {
            // Downed bodies are skipped, but their fingerprints are discarded all the same, so
            // they never resume.
            if (e == null || e.IsDestroyed || (e.Health?.IsDowned ?? true))
            {
                continue;
            }
            // Player-faction bodies are never re-adopted.
            if (ReferenceEquals(e.Faction, FactionDecOf.Player))
            {
                continue;
            }

            // Already re-adopted: a second Rehydrate pass must not mint a
            // SECOND job on the same body.
            if (IsEscaping(e))
            {
                continue;
            }

            string fingerprint = CaptiveState.Fingerprint(e);
            if (fingerprint == null || !staged.Contains(fingerprint))
            {
                continue;
            }

            Vector3I border = MapUtility.GetClosestReachableBorderMapPosition(
                e.PositionWorld.ToMapSpace());
            // The border is taken without the reachability check Begin does. An unreachable border
            // leaves her with a move order that may fail every tick.
            if (border == Vector3I.Zero)
            {
                continue;
            }

            // Re-adopted as already armed, so Advance skips the equipment
            // beat and walks on her next order.
            Job job = new() { Escapee = e, Border = border, Armed = true };
            _jobs.Add(job);
            Advance(job, map);
            ChainsMod.Log($"[escape] re-adopted {Name(e)} mid-escape after a load");
        }
    }

    /// <summary>Free anything a job is holding reserved (a job can die while
    /// reserving: the reservation map would otherwise keep that gun/ammo
    /// out of play for the rest of the save).</summary>
    private static void Unclaim(Job job)
    {
        try
        {
            if (job.Claimed != null && job.Escapee != null)
            {
                // The reservation is released under the escapee's name, since ReserveFor took it
                // for her. A missing escapee leaves the reservation in place.
                ReservationManager.CleanReservationForAgent(job.Claimed, job.Escapee);
            }
        }
        catch
        {
        }

        job.Claimed = null;
    }

    public static void Clear()
    {
        // Reservations are released before the jobs are forgotten. Once the list is cleared,
        // nothing refers to the claimed items any more.
        foreach (Job job in _jobs)
        {
            Unclaim(job);
        }

        _jobs.Clear();
        _warnedSealed = false;
    }

    private static string Name(Agent a) => a?.Name?.ShortName ?? "prisoner";
}
