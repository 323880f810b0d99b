using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshChains;

/// <summary>
/// Per-bed occupant ROLE — the thing that keeps beds from being one-size-fits-all. Every
/// utility bed in a room fits any occupant, so a slave bunkroom's empty bed looks
/// identical to a prisoner cell's: this tags the former as a SLAVE bed.
///
/// Identity is (dec, anchor tile) — beds are unowned blueprints, so there is no id to
/// reference. Roles are scoped to the home colony's beds.
/// </summary>
internal static class BedRoles
{
    internal static IReadOnlyDictionary<string, Entry> Raw => _roles;

    /// <summary>
    /// The roles to save: the live roles plus any staged ones not yet reconciled.
    /// </summary>
    public static Dictionary<string, Entry> ToBlob()
    {
        // A live role wins over a staged entry with the same key. Staged entries are added only
        // for keys that have no live role yet.
        var blob = new Dictionary<string, Entry>(_roles);
        if (_pending != null)
            foreach (var kv in _pending)
                if (!blob.ContainsKey(kv.Key)) blob[kv.Key] = kv.Value;   // staged roles not yet reconciled
        return blob;
    }

    public static void Stage(Dictionary<string, Entry>? beds)
    {
        _roles.Clear();
        // Stage starts a fresh load: live roles are emptied, and an empty or null blob leaves
        // nothing pending, so Reconcile returns at once and no "staged" line is logged.
        _pending = beds is { Count: > 0 } ? new Dictionary<string, Entry>(beds) : null;
        if (_pending != null) ChainsMod.Log($"[bed] staged {_pending.Count} bed role(s)");
    }
    public static void Clear()
    {
        _roles.Clear();
        _pending = null;
        _known.Clear();
        _seeded = false;
    }

    /// <summary>Drop the LIVE world's additions WITHOUT touching the pending staged roles.</summary>
    public static void ClearLive()
    {
        _roles.Clear();
        _known.Clear();
        _seeded = false;
    }
    public static void Reconcile()
    {
        if (_pending == null) return;
        // Only the home map's beds can be probed.
        if (World.Active?.HomeMap == null) return;
        // Beds are keyed by anchor tile, and ToDictionary throws if two live beds share an anchor
        // key.
        var live = AllBeds().ToDictionary(b => Key(Anchor(b)), b => b, StringComparer.Ordinal);
        int kept = 0, dropped = 0;
        foreach (var kv in _pending)
        {
            // A staged role survives only if a live bed still sits on that anchor and has the same
            // dec name. A replaced bed on the same tile is dropped, not given the old role.
            if (live.TryGetValue(kv.Key, out var bed) &&
                bed.Dec?.DecName == kv.Value?.Dec) { _roles[kv.Key] = kv.Value!; kept++; }
            else dropped++;
        }
        // Pending is cleared whether entries were kept or dropped, so Reconcile does its work once
        // per stage. A later call returns straight away.
        _pending = null;
        ChainsMod.Log($"[bed] reconciled roles — {kept} kept, {dropped} dropped (bed gone or replaced)");
    }

    /// <summary>
    /// Newly-built beds take the role of the room they're dropped into: a fresh bed in a
    /// slave-designated room becomes a slave bed the moment it exists, without a save
    /// round trip. Beds that existed before the first pass aren't retro-assigned. Fixed
    /// beds aren't auto-assigned either, but are still adopted into the known-set
    /// </summary>
    public static void AdoptNewBeds()
    {
        try
        {
            // Home map only.
            var beds = AllBeds().ToList();
            if (beds.Count == 0) return;
            // The first pass only records every existing bed as known. Without it, every bed in
            // the loaded world would look new and be re-assigned from its room type.
            if (!_seeded)
            {   // first pass at a new world: seed, don't retro-re-home
                foreach (var b in beds) _known.Add(Key(Anchor(b)));
                _seeded = true; return;
            }
            foreach (var b in beds)
            {
                var key = Key(Anchor(b));
                // HashSet.Add returns false for a key already seen, so each bed is considered only
                // once. A fixed bed is still added to the known set before it is skipped.
                if (!_known.Add(key) || IsFixed(b)) continue;
                // a bed that already has an explicit role keeps it
                if (ExplicitRoleOf(b) != null) continue;
                var room = RoomQuery.TypeOf(RoomQuery.RoomOf(b));
                // Only ROOM-specific beds: a new bed dropped in a utility room keeps the
                // Colonist default (any colonist may rest there).
                var auto = room switch
                {
                    RoomType.Slave    => BedRole.Slave,
                    RoomType.Prisoner => BedRole.Prisoner,
                    _ => (BedRole?)null,
                };
                if (auto == null) continue;
                // The dec name is stored next to the role so that a different bed built later on
                // the same anchor does not inherit it (see ExplicitRoleOf and Reconcile).
                _roles[key] = new Entry { Role = auto.Value.ToString(), Dec = b.Dec!.DecName };
                ChainsMod.Log($"[bed] new bed @ {Anchor(b)} built inside a {room.ToString().ToLowerInvariant()} room → {auto}");
            }
        }
        catch (Exception e) { ChainsMod.Log("[bed] adopt-new failed: " + e.Message); }
    }

    /// <summary>
    /// Drop entries whose anchor tile no longer holds a home-map bed
    /// </summary>
    public static void Prune()
    {
        // Ordinal comparison matches the exact "x,y,z" keys that Key builds.
        var live = new HashSet<string>(AllBeds().Select(b => Key(Anchor(b))), StringComparer.Ordinal);
        // A tile whose bed is gone is forgotten too, so a bed built there later is new.
        _known.IntersectWith(live);
        if (_roles.Count == 0) return;
        // Anchor-key MATCH is enough: an entry whose dec no longer matches is kept here
        foreach (var key in _roles.Keys.Where(k => !live.Contains(k)).ToList())
            _roles.Remove(key);
    }

    /// <summary>
    /// Set a bed — and every other UNFIXED bed in its ROOM — to a role. Assigning a room is
    /// deciding what kind of bed that room holds, and a room's walls are significant: a
    /// long bunk hall's two beds are one decision. A fixed cell never joins the room (mixing
    /// stays impossible), and a bed sitting OUTSIDE any enclosed room changes just itself
    /// </summary>
    public static void SetRole(Bed bed, BedRole role)
    {
        if (bed?.Dec == null) return;
        if (!OnHomeMap(bed))
        {
            ChainsMod.Log("[bed] role not stored — bed is not on the home map (v1 scopes roles to the home colony)");
            return;
        }

        var room = RoomQuery.RoomOf(bed);
        // Only an enclosed room spreads the role to its other beds. A null or open room means only
        // the clicked bed changes.
        var enclosed = RoomQuery.IsEnclosed(room);
        // enclosed room → every bed anchored in it; open bed → just itself. Members that
        // are fixed or not on the home map are skipped
        var region = enclosed ? RoomQuery.BedsIn(room!).ToList() : new List<Bed> { bed };

        foreach (var m in region)
        {
            if (m?.Dec == null || IsFixed(m) || !OnHomeMap(m)) continue;
            var key = Key(Anchor(m));
            // Colonist is never stored. Removing the entry gives the same result because RoleOf
            // falls back to Colonist, and it keeps the saved blob small.
            if (role == BedRole.Colonist) _roles.Remove(key);          // the quiet default
            else _roles[key] = new Entry { Role = role.ToString(), Dec = m.Dec.DecName };
        }
        // The count is every bed in the region, including fixed or off-map beds that were skipped.
        ChainsMod.Log($"[bed] {BedRoleInfo.Label(role)} applied to {region.Count} bed(s) in the room @ {Anchor(bed)}");

        // a sleeper already in a bed that no longer admits them gets up
        BedEnforcement.EvictIllegalSleepers();
    }

    /// <summary>
    /// The anchor is the map-space tile of the bed's world position. It is the only identity a bed
    /// has here.
    /// </summary>
    public static Vector3I Anchor(Bed bed) => bed.PositionWorld.ToMapSpace();

    /// <summary>A bed's tiles (multi-tile beds answer with all their tiles; else the anchor).</summary>
    public static IEnumerable<Vector3I> Footprint(Bed bed)
    {
        Vector3I[]? tiles = null;
        try { tiles = bed?.GetOccupiedTiles(); } catch { /* dec quirks — fall through */ }
        // When no tile list is available, or the call throws, a bed is treated as one tile at its
        // anchor.
        return tiles is { Length: > 0 } ? tiles : new[] { Anchor(bed!) };
    }

    /// <summary>Is this entity on the home colony's map? (not the ACTIVE map, which is
    /// legitimately elsewhere while a colony is visited)</summary>
    private static bool OnHomeMap(Entity? t)
    {
        try { return t?.Map == World.Active?.HomeMap; }
        catch { return false; }
    }

    public static IEnumerable<Bed> AllBeds()
    {
        // Home colony only
        var map = World.Active?.HomeMap;
        if (map == null) return Enumerable.Empty<Bed>();
        return map.GetSpawnedEntities<Bed>().Where(b => b != null && !b.IsDestroyed);
    }

    /// <summary>The player explicitly assigned this bed via the dialog.</summary>
    public static BedRole? ExplicitRoleOf(Bed bed)
    {
        if (bed?.Dec == null) return null;
        // This is checked before the home-map test, so a prison cell counts as a prisoner bed on
        // any map, even though cells never get an entry in the roles table.
        if (bed.Dec.DecName == PrisonCell.DecName) return BedRole.Prisoner;   // fixed cells: the dec IS the role
        if (!OnHomeMap(bed)) return null;
        // An entry whose dec no longer matches the bed on that tile is ignored and not treated as
        // a role. Prune keeps such entries, and here they simply have no effect.
        return _roles.TryGetValue(Key(Anchor(bed)), out var e)
            && e != null && e.Dec == bed.Dec.DecName
            ? Parse(e.Role)
            : null;
    }

    /// <summary>
    /// A bed's effective role: its explicit role, or Colonist when it has none
    /// </summary>
    public static BedRole RoleOf(Bed bed) => ExplicitRoleOf(bed) ?? BedRole.Colonist;

    /// <summary>Pre-built cells are fixed prisonward: not reassignable, and room-wide
    /// assignment passes over them.</summary>
    public static bool IsFixed(Bed bed) =>
        bed?.Dec != null && bed.Dec.DecName == PrisonCell.DecName;

    /// <summary>Does this bed's room also hold game-built prison cells?</summary>
    public static bool RoomHasFixedCell(Bed bed) => RoomQuery.BedsIn(RoomQuery.RoomOf(bed)).Any(IsFixed);

    /// <summary>
    /// Parsing ignores case, and any unknown or empty text falls back to Colonist.
    /// </summary>
    internal static BedRole Parse(string s) =>
        Enum.TryParse<BedRole>(s, true, out var r) ? r : BedRole.Colonist;

    /// <summary>
    /// Example: tile (3, 0, -7) gives the key "3,0,-7".
    /// </summary>
    private static string Key(Vector3I t) => $"{t.X},{t.Y},{t.Z}";

    public sealed class Entry
    {
        public string Role { get; set; } = BedRole.Colonist.ToString();
        public string? Dec { get; set; }
    }

    private static readonly Dictionary<string, Entry> _roles = new();
    // Keys of every home-map bed seen so far — seeded at first sight of a world, so only
    // beds built afterwards are auto-assigned (handled in AdoptNewBeds)
    private static readonly HashSet<string> _known = new(StringComparer.Ordinal);
    // Staged roles, held until Reconcile
    private static Dictionary<string, Entry>? _pending;
    private static bool _seeded;
}

/// <summary>
/// The captive half of a prisoner bed: a captive who isn't awake and has a prisoner bed
/// within reach is laid in it and held there.
/// </summary>
internal static class BedSleep
{
    // Captives currently held in a bed
    private static readonly HashSet<Human> _asleep = new();
    // One-shot: the note about the missing Sleep clip is logged once; the rest stay silent
    private static bool _warnedNoSleepClip;

    public static void OnTick()
    {
        // Captives that are null or no longer captive are dropped before the pass, so the set only
        // holds current captives.
        _asleep.RemoveWhere(h => h == null || !CaptiveState.IsCaptive(h));
        // ToList: seating moves/rotates the captive (raising world events), so the live
        // captive set isn't enumerated directly
        foreach (var cap in CaptiveState.All.OfType<Human>().ToList())
        {
            // Carried captives are not held in a bed.
            if (CarryManager.IsCarrying(cap)) { _asleep.Remove(cap); continue; }

            // Awake captives aren't held in bed.
            if (Confinement.IsAwake(cap))
            {
                _asleep.Remove(cap);
                continue;
            }

            // A captive being executed must not be put in a bed.
            if (CaptiveState.IsBeingExecuted(cap))
            {
                _asleep.Remove(cap);
                continue;
            }

            var bed = CellBedNear(cap);

            // Release when there's no prisoner bed in reach
            if (bed == null) { _asleep.Remove(cap); continue; }

            // Add is true only on the first tick a captive is held. That first seat logs the
            // message; later ticks reposition the captive quietly.
            bool firstSeat = _asleep.Add(cap);
            Seat(cap, bed, firstSeat);
        }
    }

    /// <summary>Forgets every captive held in a bed (world reset).</summary>
    public static void Clear() => _asleep.Clear();

    private static void Seat(Human cap, Bed bed, bool queueAnim)
    {
        try
        {
            if (bed.BedDec == null) return;
            // SleepSpot is the dec's local sleeping position; rotate it into world space
            var spot = bed.PositionWorld + bed.BedDec.SleepSpot.Rotated(Vector3.Up, bed.Rotation.Y);
            var map = World.Active?.ActiveMap;
            if (map != null)
            {
                var room = RoomQuery.RoomOf(bed);
                // If the rotated sleep spot falls in a different room than the bed, for example on
                // the other side of a wall, the bed's own position is used instead.
                if (room != null && RoomQuery.RoomAt(map, spot.ToMapSpace()) != room)
                    spot = bed.PositionWorld;   // wall-straddling mattress: the bed's own tile
            }
            // This runs every tick while the captive is held, which pins the captive to the spot.
            cap.MoveTo(spot);
            cap.Rotate(bed.Rotation);
            if (queueAnim)
            {
                // Logged once so the downed pose in bed is known to be expected
                if (!_warnedNoSleepClip)
                {
                    _warnedNoSleepClip = true;
                    ChainsMod.Log("[bed] note: on this game build a prisoner in bed shows the downed pose " +
                                  "— the stable build's queued 'Sleep' clip no longer exists (animation is task-driven)");
                }
                ChainsMod.Log($"[bed] {cap} laid in {bed}");
            }
        }
        catch (Exception e) { ChainsMod.Log("[bed] seat failed: " + e.Message); }
    }

    private static Bed? CellBedNear(Human cap)
    {
        try
        {
            // the nearest prisoner bed on the active map within touching distance
            var map = World.Active?.ActiveMap;
            if (map == null) return null;
            return map.GetSpawnedEntities<Bed>()
                .Where(b => b != null && BedRoles.RoleOf(b) == BedRole.Prisoner
                         && b.PositionWorld.DistanceSquaredTo(cap.PositionWorld) <= 2.25f)   // ~1.5-tile touch
                .OrderBy(b => b.PositionWorld.DistanceSquaredTo(cap.PositionWorld))
                .FirstOrDefault();
        }
        catch { return null; }
    }
}
