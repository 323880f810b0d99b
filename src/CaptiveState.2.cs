using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ascent.AI;
using Ascent.CharacterGeneration;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshChains;

/// <summary>
/// A captured pawn's persistent state. Round-trips through
/// <see cref="CaptiveState.Save"/> / <see cref="CaptiveState.Load"/> so it
/// survives save/load.
/// </summary>
public sealed class CaptiveRecord {
    public float  Resistance { get; set; }
    /// <summary>
    /// Only the Mode string is serialized. This view is derived from it.
    /// </summary>
    [JsonIgnore]
    public PrisonerMode ModeEnum {
        // Parses case-insensitively. A null or unknown string falls back to Hold.
        get => System.Enum.TryParse<PrisonerMode>(Mode, true, out var m) ? m : PrisonerMode.Hold;
        set => Mode = value.ToString();
    }
    public string Mode { get; set; } = "Hold";
    public string OriginFaction { get; set; }
    /// <summary>
    /// Game-clock seconds from NowSeconds. Zero or less means unset, which StillIncapacitated
    /// treats as not incapacitated.
    /// </summary>
    public double CapturedAt { get; set; }
    public double StarveSeconds { get; set; }
    public int    StarveHits    { get; set; }
    public float  Trauma        { get; set; }
    public double TraumaAt      { get; set; }
}

public static class CaptiveState {
    /// <summary>
    /// Load ignores a saved blob of any other version, leaving captives with default records.
    /// </summary>
    internal const int BlobVersion = 1;

    /// <summary>
    /// Records from the last Load, keyed by Fingerprint. They get matched only in the next rescan,
    /// then dropped.
    /// </summary>
    private static Dictionary<string, CaptiveRecord> _pendingRestore;
    /// <summary>
    /// The world active at Load. Staged records survive ResetForColony only while it is still
    /// active.
    /// </summary>
    private static object _restoreWorld;
    /// <summary>
    /// Counts OnTick calls. A rescan runs when the count is a multiple of 60, including zero right
    /// after a reset.
    /// </summary>
    private static int _tick;

    private static readonly HashSet<Agent> _captives = new();
    private static readonly Dictionary<Agent, CaptiveRecord> _records = new();
    /// <summary>
    /// Captives whose next Kill is allowed. OnTick empties this every tick, so a sanction must be
    /// used within the same tick.
    /// </summary>
    private static readonly HashSet<Agent> _sanctioned = new();
    private static readonly Dictionary<Agent, double> _executing = new();
    private const double ExecutionStaleSeconds = 120;

    public static bool AnyCaptives => _captives.Count > 0;
    public static bool IsCaptive(Agent a) => a != null && _captives.Contains(a);
    /// <summary>
    /// A snapshot, so callers may release or purge while iterating.
    /// </summary>
    public static IEnumerable<Agent> All => _captives.ToArray();
    internal static CaptiveRecord RecordOf(Agent a) =>
        a != null && _records.TryGetValue(a, out var r) ? r : null;
    public static int Count => _captives.Count;

    /// <summary>
    /// Matches by map cell. Returns the first captive standing in the bed's cell, or null.
    /// </summary>
    public static Human OccupantOf(Entity bed) {
        if (bed == null) return null;
        var bt = bed.PositionWorld.ToMapSpace();
        return _captives.OfType<Human>().FirstOrDefault(c => c != null && c.PositionWorld.ToMapSpace() == bt);
    }

    /// <summary>
    /// Without a record this gives DefaultResistance, 20.
    /// </summary>
    public static float    ResistanceOf(Agent a)     => _records.TryGetValue(a, out var r) && r != null
                                                           ? r.Resistance : DefaultResistance;
    public static string   OriginFactionOf(Agent a)  => _records.TryGetValue(a, out var r) ? r?.OriginFaction : null;
    public static PrisonerMode ModeOf(Agent a)       => _records.TryGetValue(a, out var r) && r != null
                                                           ? r.ModeEnum : PrisonerMode.Hold;

    /// <summary>
    /// Ignored for untracked pawns, disabled modes or no change, so the log line marks a real
    /// change.
    /// </summary>
    public static void SetMode(Agent a, PrisonerMode mode) {
        if (a == null || !_records.TryGetValue(a, out var r) || r == null) return;
        if (!Modes.IsEnabled(mode)) return;
        if (r.ModeEnum == mode) return;
        r.ModeEnum = mode;
        ChainsMod.Log($"[mode] {Name(a)} -> {mode}");
    }

    public static FactionDec OriginFactionDecOf(Agent a) {
        string d = OriginFactionOf(a);
        if (string.IsNullOrEmpty(d)) return null;
        try { return Dec.Database<FactionDec>.Get(d); }
        catch { return null; }
    }

    /// <summary>
    /// Returns false and leaves the captive held when the origin dec cannot be resolved.
    /// </summary>
    public static bool ReleaseToOrigin(Agent a) {
        var origin = OriginFactionDecOf(a);
        if (origin == null) {
            ChainsMod.Log("[release] " + Name(a) + " — origin faction unknown, cannot release");
            return false;
        }
        Release(a, origin, healUp: true);
        return true;
    }

    public static bool Capture(Human h) {
        if (h == null) return false;
        try {
            // Resolved first so an abort leaves the pawn untouched.
            var prisonerFac = CaptiveFaction.Get();
            if (prisonerFac == null) {
                ChainsMod.Log("[capture] no captive faction — abort");
                return false;
            }

            string origin = null;
            // Read before ChangeFaction, since afterwards Faction would be the captive faction.
            try { origin = h.Faction?.DecName; } catch { }

            h.ChangeFaction(prisonerFac);
            if (h.Group != null) { try { h.Group.RemoveAgent(h); } catch { } }
            Disarm(h);

            _captives.Add(h);
            h.ClearAllTasks();
            PrisonVisibility.Register(h);

            // The move is already done; fall back to a default record if none
            // exists, so the move is never left unrecorded.
            if (!_records.TryGetValue(h, out var rec) || rec == null) {
                // An existing record is reused, keeping its resistance and mode.
                _records[h] = rec = new CaptiveRecord { Resistance = InitialResistance(h) };
            }
            // Preserve the ORIGINAL origin across re-capture: OriginFaction
            // written only when empty.
            if (string.IsNullOrEmpty(rec.OriginFaction)) rec.OriginFaction = origin;
            // Reset on every capture, restarting the incapacitation window.
            rec.CapturedAt = NowSeconds();

            ChainsMod.Log($"[capture] {Name(h)} captured — resistance {rec.Resistance:0}, "
                          + $"from '{origin ?? "?"}'");
            return true;
        }
        catch (System.Exception e) {
            ChainsMod.Log("[capture] failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The sign of amount is ignored and resistance stops at 0. From 20, amounts of 25 or -25 both
    /// give 0 and return true. Non-captives return false and get no record.
    /// </summary>
    public static bool Break(Agent a, float amount) {
        if (!_captives.Contains(a)) return false;
        if (!_records.TryGetValue(a, out var rec) || rec == null) _records[a] = rec = new CaptiveRecord();
        rec.Resistance = System.Math.Max(0f, rec.Resistance - System.Math.Abs(amount));
        ChainsMod.Log($"[break] {Name(a)} resistance -> {rec.Resistance:0}");
        return rec.Resistance <= 0f;
    }

    /// <summary>
    /// Dropping the record also drops the origin faction. A null toFaction leaves the pawn in the
    /// captive faction, where the next rescan adopts it again.
    /// </summary>
    public static void Release(Agent a, FactionDec toFaction, bool healUp) {
        if (a == null) return;
        try {
            CarryManager.CancelFor(a);
            FeedManager.CancelFor(a);
            PrisonVisibility.Unregister(a);
            _captives.Remove(a);
            _records.Remove(a);

            if (toFaction != null) a.ChangeFaction(toFaction);
            if (healUp) { try { a.Health?.Restore(9999f); } catch { } }
            try { a.ClearAllTasks(); } catch { }

            ChainsMod.Log("[release] " + Name(a) + " -> " + (toFaction?.DisplayName ?? "null"));
        }
        catch (System.Exception e) { ChainsMod.Log("[release] failed: " + e.Message); }
    }

    public static bool IsSanctioned(Agent a) => a != null && _sanctioned.Contains(a);

    /// <summary>
    /// Carrying and feeding are cancelled and the captive moved off its bed before the kill is
    /// unblocked. No-op when already sanctioned.
    /// </summary>
    public static void PrepareForVanillaExecute(Agent a) {
        if (a == null || !_captives.Contains(a) || _sanctioned.Contains(a)) return;
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        StepOffBed(a);
        _sanctioned.Add(a);
        ChainsMod.Log("[execute] " + Name(a) + " — execution sanctioned (off-bed, kill unblocked)");
    }

    public static void NoteExecution(Agent a) {
        if (a != null) _executing[a] = NowSeconds();
    }
    public static bool IsBeingExecuted(Agent a) =>
        a != null && _executing.TryGetValue(a, out var t) && NowSeconds() - t < ExecutionStaleSeconds;

    /// <summary>
    /// Moves only when the nearest walkable cell differs or the pawn is off that cell's exact world
    /// position. Errors leave it in place.
    /// </summary>
    public static void StepOffBed(Agent a) {
        try {
            Vector3I f = a.PositionWorld.ToMapSpace();
            Vector3I w = CarryManager.NearestWalkable(f);
            if (w != f || a.PositionWorld != w.ToWorldSpace())
                a.MoveTo(w.ToWorldSpace());
        } catch { }
    }

    /// <summary>
    /// Only undowned player-faction humans count; a null Health fails the == false test. Returns
    /// null when none qualify.
    /// </summary>
    public static Human NearestColonist(Human to) {
        var map = World.Active?.ActiveMap;
        if (map == null || to == null) return null;
        return map.GetSpawnedEntities<Human>()
                  .Where(h => h != null && h != to
                              && h.Faction == FactionDecOf.Player
                              && h.Health?.IsDowned == false)
                  .OrderBy(h => h.PositionWorld.DistanceSquaredTo(to.PositionWorld))
                  .FirstOrDefault();
    }

    /// <summary>
    /// Unlike Release, this also clears sanction and execution entries and leaves the faction
    /// unchanged.
    /// </summary>
    public static void Purge(Agent a) {
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        PrisonVisibility.Unregister(a);
        _captives.Remove(a);
        _records.Remove(a);
        _sanctioned.Remove(a);
        _executing.Remove(a);
    }

    public static void OnTick() {
        try {
            object w = World.Active;
            // A new world resets all state first, before sanctions and the rescan run against it.
            if (w != _lastWorld) { ResetForColony(); _lastWorld = w; }

            if (_sanctioned.Count > 0) {
                // Sanctions last one tick. One still present means the kill did not happen, and
                // Kill is blocked again. The log fires only for captives still alive and tracked.
                foreach (var s in _sanctioned.ToArray()) {
                    _sanctioned.Remove(s);
                    if (s != null && !s.IsDestroyed && _captives.Contains(s))
                        ChainsMod.Log("[execute] stale sanction cleared for " + Name(s)
                                      + " — kill did not land, block restored");
                }
            }

            if (_tick++ % 60 == 0) RescanForCaptives();
        }
        catch (System.Exception e) { ChainsMod.Log("[tick] " + e.Message); }
    }

    private static void RescanForCaptives() {
        var wo = World.Active;
        if (wo == null) return;
        var fac = CaptiveFaction.Get();
        if (fac == null) return;

        var maps = new List<Map>(2);
        if (wo.ActiveMap != null) maps.Add(wo.ActiveMap);
        // The home map is added only when it differs, so no map is scanned twice.
        if (wo.HomeMap != null && wo.HomeMap != wo.ActiveMap) maps.Add(wo.HomeMap);
        if (maps.Count == 0) return;

        Escape.Rehydrate(wo.HomeMap ?? wo.ActiveMap);
        foreach (var map in maps) {
            foreach (var h in map.GetSpawnedEntities<Human>()) {
                // Casting to object forces a reference comparison, bypassing any == overload.
                if ((object)h.Faction != (object)fac) continue;
                // Add returns false for known captives, so each is adopted once.
                if (!_captives.Add(h)) continue;
                if (!_records.ContainsKey(h)) _records[h] = RestoreOrDefault(h);
                PrisonVisibility.Register(h);
                ChainsMod.Log($"[rehydrate] re-adopted captive {Name(h)} — "
                              + $"resistance {ResistanceOf(h):0}");
            }
        }

        // Despawned or destroyed captives drop out of tracking along with their records.
        foreach (var a in _captives.Where(a => a == null || !a.IsSpawned || a.IsDestroyed).ToArray()) {
            _captives.Remove(a);
            _records.Remove(a);
        }
        // Staged records get one rescan to match. Any left over are discarded.
        if (_pendingRestore != null) {
            if (_pendingRestore.Count > 0)
                ChainsMod.Log($"[rehydrate] discarded {_pendingRestore.Count} unmatched record(s)");
            _pendingRestore = null;
        }
    }

    /// <summary>
    /// Each staged record is consumed once. A second captive with the same fingerprint gets a
    /// default record.
    /// </summary>
    private static CaptiveRecord RestoreOrDefault(Human h) {
        string fp = Fingerprint(h);
        if (fp != null && _pendingRestore != null
            && _pendingRestore.TryGetValue(fp, out var rec) && rec != null) {
            _pendingRestore.Remove(fp);
            ChainsMod.Log($"[rehydrate] restored record for {Name(h)} — resistance {rec.Resistance:0}");
            return rec;
        }
        return new CaptiveRecord { Resistance = InitialResistance(h) };
    }

    public static void ResetForColony() {
        // Staged records are kept only while the world is still the one active at Load.
        if (_pendingRestore != null && World.Active != _restoreWorld) _pendingRestore = null;
        BedRoles.ClearLive();
        PrisonOverlay.Clear();
        Escape.Clear();
        _captives.Clear();
        _records.Clear();
        _executing.Clear();
        Confinement.Clear();
        CarryManager.Clear();
        FeedManager.Clear();
        PrisonerNeeds.Reset();
        // Zero makes the rescan check fire right away. When called from OnTick, it fires in the
        // same tick.
        _tick = 0;
    }

    // --- persistence -------------------------------------------------------

    private sealed class Blob {
        /// <summary>
        /// Property names are the JSON keys. Renaming one makes existing saves load that part as
        /// empty.
        /// </summary>
        public Dictionary<string, CaptiveRecord> captives { get; set; } = new();
        public Dictionary<string, BedRoles.Entry> beds    { get; set; } = new();
        public List<string>                       escapees { get; set; } = new();
    }
    /// <summary>
    /// Starts null, so the first tick with an active world triggers a reset.
    /// </summary>
    private static object _lastWorld;

    public static string Save() {
        SaveCanary.CheckBeforeSave();
        var b = new Blob {
            beds     = BedRoles.ToBlob(),
            escapees = Escape.ToBlob(),
        };
        // Only spawned, live humans with a record and a fingerprint are saved. Captives sharing a
        // fingerprint overwrite each other, so only one record is kept.
        foreach (var a in _captives) {
            if (a is not Human h || !h.IsSpawned || h.IsDestroyed) continue;
            if (!_records.TryGetValue(a, out var r) || r == null) continue;
            string fp = Fingerprint(h);
            if (fp != null) b.captives[fp] = r;
        }
        return System.Text.Json.JsonSerializer.Serialize(b);
    }

    public static void Load(SaveLoad info) {
        // Cleared first so an early return below never leaves stale staged records.
        _pendingRestore = null;
        try { _restoreWorld = World.Active; } catch { _restoreWorld = null; }
        // Bed roles are cleared even when there is nothing to load.
        BedRoles.Clear();

        if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
        if (info.Version != BlobVersion) {
            ChainsMod.Log($"[load] sidecar v{info.Version} != v{BlobVersion} — ignoring (captives get defaults)");
            return;
        }
        try {
            var b = System.Text.Json.JsonSerializer.Deserialize<Blob>(info.Data);
            // An empty or missing captives map leaves nothing staged.
            if (b?.captives != null && b.captives.Count > 0) {
                _pendingRestore = b.captives;
                ChainsMod.Log($"[load] staged {_pendingRestore.Count} captive record(s)");
            }
            BedRoles.Stage(b?.beds);
            Escape.FromBlob(b?.escapees);
        }
        catch (System.Exception e) { ChainsMod.Log("[load] failed: " + e.Message); }
    }

    /// <summary>
    /// Joins name, gender, race dec name, and hair and skin colour as hex with '|', as in
    /// "name|gender|race|rrggbb|rrggbb". Pawns equal in all five collide. Returns null on any
    /// error, and such a captive is neither saved nor restored.
    /// </summary>
    internal static string Fingerprint(Human h) {
        try {
            if (h == null) return null;
            string name = ((Agent)h).Name?.FullName ?? "?";
            string race = ((Dec.Dec)h.Archetype)?.DecName ?? "?";
            var ap = h.Appearance;
            string hair = ap != null ? ap.HairColor.ToHtml(false) : "?";
            string skin = ap != null ? ap.SkinColor.ToHtml(false) : "?";
            return $"{name}|{((Agent)h).Gender}|{race}|{hair}|{skin}";
        } catch { return null; }
    }

    // --- dev diagnostics ---------------------------------------------------

    public static IEnumerable<string> DumpRecords() {
        foreach (var a in _captives) {
            _records.TryGetValue(a, out var r);
            string fp = a is Human h ? Fingerprint(h) : "(not human)";
            // Resistance shows -1 when the captive has no record.
            yield return $"{Name(a)}  resist={r?.Resistance ?? -1:0}  mode={r?.Mode ?? "?"}  origin={r?.OriginFaction ?? "?"}  fp={fp}";
        }
    }

    // --- capture mechanics -------------------------------------------------

    private static void Disarm(Human h) {
        try {
            var inv = h is null ? null : h.Inventory;
            if (inv == null) return;
            int n = 0;
            // Only primary and secondary weapons are dropped, and n counts only successful drops.
            if (inv.PrimaryWeapon   != null && inv.TryDropItem(inv.PrimaryWeapon,   1, out _, dropbackup: true, throwsfx: false)) n++;
            if (inv.SecondaryWeapon != null && inv.TryDropItem(inv.SecondaryWeapon, 1, out _, dropbackup: true, throwsfx: false)) n++;
            if (n > 0) ChainsMod.Log($"[capture] disarmed {Name(h)} — {n} weapon(s) dropped");
        } catch (System.Exception e) { ChainsMod.Log("[capture] disarm failed: " + e.Message); }
    }

    private const float DefaultResistance = 20f;

    private static float InitialResistance(Human h) => DefaultResistance;

    // --- prisoner reconciliation ---------------------------------------------

    private static System.Reflection.FieldInfo _ownerField;

    /// <summary>
    /// Null for any owner that is not a tracked captive, so the health patches leave such pawns to
    /// the game. Returns before reflection when there are no captives.
    /// </summary>
    public static Agent OwnerOf(HealthTracker ht) {
        if (ht == null || _captives.Count == 0) return null;
        try {
            // Resolved by reflection. A null field gives a null owner.
            _ownerField ??= typeof(HealthTracker).GetField("Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var owner = _ownerField?.GetValue(ht) as Agent;
            return owner != null && _captives.Contains(owner) ? owner : null;
        } catch { return null; }
    }

    public static bool OwnerIsCaptive(HealthTracker ht) => OwnerOf(ht) != null;

    public static bool StillIncapacitated(Agent a, ComplexHealthTracker ht) {
        try {
            if (a == null || ht == null) return false;

            // Pain at or above the threshold keeps the captive down regardless of time.
            if (ht.Pain >= ChainsTunables.RecoveredPainBelow) return true;

            var rec = RecordOf(a);
            if (rec == null || rec.CapturedAt <= 0) return false;

            // Holds game-clock seconds, the same unit as CapturedAt.
            double elapsedDays = NowSeconds();
            if (elapsedDays <= 0) return false; // clock unreadable/epoch: never promote spuriously
            // Down for IncapDays after capture. With 2 days the window is 172800 s, so a captive
            // taken at 1000 s stays down until 173800 s.
            return (elapsedDays - rec.CapturedAt) < (ChainsTunables.IncapDays * 86400);
        } catch { return false; }
    }

    internal static double NowSeconds() {
        // Zero when there is no world, no clock, or an error.
        try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; } catch { return 0; }
    }

    /// <summary>
    /// Called from the Kill prefix, which then lets the kill run. The postfix purges the captive in
    /// that same call.
    /// </summary>
    public static void SanctionBleedout(Agent a) {
        if (a == null || !_captives.Contains(a) || _sanctioned.Contains(a)) return;
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        try {
            // Moved to the nearest walkable cell first. A failed move does not stop the sanction.
            a.MoveTo(CarryManager.NearestWalkable(a.PositionWorld.ToMapSpace()).ToWorldSpace());
        } catch { }
        _sanctioned.Add(a);
        ChainsMod.Log("[bleedout] ★ " + Name(a) + " has bled out — untreated. (Treat a prisoner to stop the bleeding.)");
    }

    /// <summary>
    /// Never throws. Gives "?" for null or a failing ToString.
    /// </summary>
    private static string Name(Agent a) { try { return a?.ToString() ?? "?"; } catch { return "?"; } }
}
