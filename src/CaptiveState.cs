/*
 * Keeps the set of held captives and a record for each one (resistance, mode, origin faction,
 * capture time) in static collections keyed by agent. Every capture, release, purge and mode
 * change goes through these methods, so the set and the records stay in step. OnTick drives the
 * lifecycle: it resets everything when the active World object changes, and it drops any execution
 * or bleed-out sanction that outlived a tick. Every sixtieth tick it rescans the active and home
 * maps, adopts captive-faction humans the roster lacks and prunes despawned ones. Save writes live
 * records keyed by an appearance fingerprint. Load stages them, and the next rescan hands each
 * record back to the human whose fingerprint matches.
 */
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
/// The captive roster, and the single door into it. A captive is an agent on the captive faction, tracked
/// here together with his record (resistance, mode, origin faction, time of capture).
/// </summary>
public static class CaptiveState
{
    /// <summary>
    /// Compared with the sidecar's stored version in Load; any other value makes Load ignore the
    /// whole payload, so every captive then gets a default record.
    /// </summary>
    internal const int BlobVersion = 1;

    /// <summary>
    /// Membership here is what makes an agent a captive for IsCaptive, Count and the colour
    /// patches; Capture, Release, Purge and the rescan prune add and remove the matching _records
    /// entry alongside it.
    /// </summary>
    private static readonly HashSet<Agent>          _captives = new();
    private static readonly Dictionary<Agent, CaptiveRecord> _records = new();
    /// <summary>
    /// Agents whose next kill is permitted. PrepareForVanillaExecute and SanctionBleedout fill it,
    /// and the next OnTick empties it, so a sanction lasts at most until the following tick.
    /// </summary>
    private static readonly HashSet<Agent>          _sanctioned = new();
    /// <summary>
    /// Game-clock second at which NoteExecution was last called; IsBeingExecuted treats an entry
    /// older than ExecutionStaleSeconds as over.
    /// </summary>
    private static readonly Dictionary<Agent, double> _executing = new();
    /// <summary>
    /// World that was active when Load ran, held weakly; ResetForColony keeps _pendingRestore only
    /// while this still matches World.Active.
    /// </summary>
    private static readonly WeakReference<object> _restoreWorld = new(null!);
    /// <summary>
    /// World seen on the previous OnTick; a mismatch is how OnTick detects a new game or continue.
    /// </summary>
    private static readonly WeakReference<object> _lastWorld = new(null!);
    /// <summary>
    /// Records read from a save and keyed by Fingerprint, waiting for RestoreOrDefault to match
    /// them to spawned humans; null when nothing is staged.
    /// </summary>
    private static Dictionary<string, CaptiveRecord>? _pendingRestore;

    public static readonly string[] UnrecruitableTraits = { "RankAndFile_EnemyOfficer" };

    public static bool AnyCaptives => _captives.Count > 0;
    public static bool IsCaptive(Agent? a) => a != null && _captives.Contains(a);
    /// <summary>
    /// Returns a copy, so callers may capture or release while iterating without changing the set
    /// under their enumerator.
    /// </summary>
    public static IEnumerable<Agent> All => _captives.ToArray();

    internal static CaptiveRecord? RecordOf(Agent? a) =>
        a != null && _records.TryGetValue(a, out var r) ? r : null;

    public static int Count => _captives.Count;

    /// <summary>Spawned captive whose tile is <paramref name="bed"/>, or null.</summary>
    public static Human? OccupantOf(Entity? bed)
    {
        if (bed == null) return null;
        // Compares map tiles rather than world positions, so a captive anywhere inside the bed's
        // tile counts; with several on one tile the first in set order is returned.
        var bt = bed.PositionWorld.ToMapSpace();
        return _captives.OfType<Human>().FirstOrDefault(c => c != null && c.PositionWorld.ToMapSpace() == bt);
    }

    /// <summary>
    /// An agent with no record reads as DefaultResistance, 20.
    /// </summary>
    public static float ResistanceOf(Agent? a) => _records.TryGetValue(a!, out var r) && r != null ? r.Resistance : DefaultResistance;
    public static string? OriginFactionOf(Agent? a) =>
        _records.TryGetValue(a!, out var r) ? r?.OriginFaction : null;


    // ----- mode ---------------------------------------------------------------------------------------------

    /// <summary>The prisoner's mode.</summary>
    public static PrisonerMode ModeOf(Agent? a)
    {
        // With no record the mode is the enum's default value.
        var mode = _records.TryGetValue(a!, out var r) && r != null ? r.ModeEnum : default(PrisonerMode);
        // An officer cannot be recruited, so a Recruit mode reads as Hold for him.
        // The record keeps whatever the player set.
        return mode == PrisonerMode.Recruit && IsUnrecruitable(a) ? PrisonerMode.Hold : mode;
    }

    /// <summary>
    /// A human carrying any of the <see cref="UnrecruitableTraits"/> (an enemy officer) cannot be recruited.
    /// </summary>
    public static bool IsUnrecruitable(Agent? a)
    {
        // Non-humans carry no trait tracker here and are never unrecruitable.
        if (!(a is Human h)) return false;
        try
        {
            var tracker = h.Traits;
            if (tracker == null) return false;
            foreach (var id in UnrecruitableTraits)
            {
                // A trait name that resolves to null is skipped; an exception from the lookup ends
                // the check as recruitable.
                var dec = Dec.Database<TraitDec>.Get(id);
                if (dec != null && tracker.HasTrait(dec)) return true;
            }
        }
        catch { /* a human without the tracker is allowed to be recruited until one proves otherwise */ }
        return false;
    }

    /// <summary>Set the prisoner's mode. Unknown captives and disabled modes are ignored, and Recruit is
    /// refused for an officer.</summary>
    public static void SetMode(Agent? a, PrisonerMode mode)
    {
        if (a == null || !_records.TryGetValue(a, out var r) || r == null) return;
        if (!Modes.IsEnabled(mode)) return;                       // disabled mode — refuse, don't crash
        if (mode == PrisonerMode.Recruit && IsUnrecruitable(a))
        { ChainsMod.Log("[mode] " + Name(a) + ": recruit refused — an officer"); return; }
        // Setting the same mode again returns here, so it logs nothing.
        if (r.ModeEnum == mode) return;
        r.ModeEnum = mode;
        ChainsMod.Log($"[mode] {Name(a)} -> {mode}");
    }

    // ----- release back to origin ---------------------------------------------------------------------------

    /// <summary>The captive's origin faction, resolved to its Dec. Null when the record is foreign or unknown.</summary>
    public static FactionDec? OriginFactionDecOf(Agent? a)
    {
        // The origin lives in the record, so an agent already released or purged has none and
        // resolves to null.
        var origin = OriginFactionOf(a);
        if (string.IsNullOrEmpty(origin)) return null;
        // An exception from the Dec lookup is treated as an unknown faction.
        try { return Dec.Database<FactionDec>.Get(origin); } catch { return null; }
    }

    /// <summary>
    /// Give a prisoner his word again. He becomes what he was: his original faction, out of the holding
    /// faction, out of the prison adoption, healed up.
    ///
    /// Refuses when the origin faction is unknown rather than guessing — you do not reassign a prisoner to
    /// a faction you cannot name, because the guess becomes the fact.
    /// </summary>
    public static bool ReleaseToOrigin(Agent? a)
    {
        // Resolved before Release, because Release removes the record that holds the origin name.
        var faction = OriginFactionDecOf(a);
        if (faction == null) { ChainsMod.Log("[release] " + Name(a) + " — origin faction unknown, cannot release"); return false; }
        Release(a, faction, healUp: true);     // Release already logs the truth; no second, contradictory line
        return true;
    }

    /// <summary>
    /// Make a human mine:
    ///
    ///   1. record the prior faction name (kept as the captive's origin)
    ///   2. ChangeFaction -> the captive faction, and leave his group
    ///   3. disarm him
    ///   4. add him to the roster, clear his tasks, register him with the prison
    ///   5. create or update his record
    /// </summary>
    public static bool Capture(Human h)
    {
        if (h == null) return false;
        try
        {
            FactionDec? captiveFaction = CaptiveFaction.Get();
            if (captiveFaction == null) { ChainsMod.Log("[capture] no captive faction — abort"); return false; }

            // Read before ChangeFaction, since afterwards the faction is the captive faction; a
            // failure leaves it null and the capture proceeds with an unknown origin.
            string? before = null;
            try { before = h.Faction?.DecName; } catch { }

            h.ChangeFaction(captiveFaction);
            if (h.Group != null)
            {
                try { h.Group!.RemoveAgent(h); } catch { }
            }

            Disarm(h);
            _captives.Add(h);
            ModSound.Shot(h.PositionWorld, 0.9f, "chain_rattle_1", "chain_rattle_2");
            h.ClearAllTasks();
            PrisonVisibility.Register(h);

            // A human who already has a record keeps it and its resistance; only one without a
            // record gets InitialResistance.
            if (!_records.TryGetValue(h, out var rec) || rec == null) _records[h] = rec = new CaptiveRecord { Resistance = InitialResistance(h) };
            // Filled only when empty, so a record that already names an origin keeps it.
            if (string.IsNullOrEmpty(rec.OriginFaction)) rec.OriginFaction = before;
            // Restarts on every capture, which restarts the incapacity window in
            // StillIncapacitated.
            rec.CapturedAt = NowSeconds();
            ChainsMod.Log($"[capture] {Name(h)} captured — resistance {rec.Resistance:0}, from '{before ?? "?"}'");
            return true;
        }
        catch (Exception e) { ChainsMod.Log("[capture] failed: " + e.Message); return false; }
    }

    /// <summary>
    /// Soften resistance. Returns true when the captive breaks (resistance reaches 0).
    /// </summary>
    public static bool Break(Agent? a, float amount)
    {
        // Only roster members can break; anyone else returns false and no record is touched.
        if (!_captives.Contains(a!)) return false;
        // A roster member without a record gets one at zero, so this call breaks him at once.
        if (!_records.TryGetValue(a!, out var r) || r == null) _records[a!] = r = new CaptiveRecord { Resistance = 0 };
        // Math.Abs makes the sign irrelevant: resistance 20 with amount 5 or -5 drops to 15, and
        // with 25 it clamps at 0 and the call reports a break.
        r.Resistance = Math.Max(0f, r.Resistance - Math.Abs(amount));
        ChainsMod.Log($"[break] {Name(a)} resistance -> {r.Resistance:0}");
        return r.Resistance <= 0f;
    }

    /// <summary>Release a captive: re-home him, heal him up if asked, restore idle control.</summary>
    public static void Release(Agent? a, FactionDec? toFaction, bool healUp)
    {
        if (a == null) return;
        try
        {
            CarryManager.CancelFor(a);
            FeedManager.CancelFor(a);
            PrisonVisibility.Unregister(a);
            _captives.Remove(a);
            // The record goes too, so origin, mode and resistance are lost and a later capture
            // starts fresh.
            _records.Remove(a);
            // With a null faction he stays on the captive faction but off the roster, and the next
            // rescan re-adopts him with a default record.
            if (toFaction != null) a.ChangeFaction(toFaction);
            if (healUp)
            {
                try { a.Health?.Restore(9999f); } catch { }
            }
            try { a.ClearAllTasks(); } catch { }
            ChainsMod.Log($"[release] {Name(a)} -> {toFaction?.DisplayName ?? "null"}");
        }
        catch (Exception e) { ChainsMod.Log("[release] failed: " + e.Message); }
    }

    // ----- execution gate -----------------------------------------------------------------------------------

    public static bool IsSanctioned(Agent? a) => a != null && _sanctioned.Contains(a);

    /// <summary>
    /// Sanction the next execution of this captive: he is stepped off his bed and the kill that follows
    /// is permitted.
    /// Idempotent: the sanction IS the latch — a second call for the same captive must not re-run the
    /// off-bed step or post a second line.
    /// </summary>
    public static void PrepareForVanillaExecute(Agent? a)
    {
        // The early return on an existing sanction is the latch: a second call neither moves him
        // nor logs again.
        if (a == null || !_captives.Contains(a) || _sanctioned.Contains(a)) return;
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        StepOffBed(a);
        _sanctioned.Add(a);
        ChainsMod.Log("[execute] " + Name(a) + " — execution sanctioned (off-bed, kill unblocked)");
    }

    /// <summary>Record that this captive has an execution outstanding as of now.</summary>
    public static void NoteExecution(Agent? a) { if (a != null) _executing[a] = NowSeconds(); }
    /// <summary>
    /// Example: noted at 500 s of game time, this is true until just before 620 s and false from
    /// 620 s on.
    /// </summary>
    public static bool IsBeingExecuted(Agent? a) =>
        a != null && _executing.TryGetValue(a, out var when) && NowSeconds() - when < ExecutionStaleSeconds;

    /// <summary>Move him onto the nearest walkable tile.</summary>
    public static void StepOffBed(Agent? a)
    {
        try
        {
            var t  = a!.PositionWorld.ToMapSpace();
            var ok = CarryManager.NearestWalkable(t);
            // Moves only when the nearest walkable tile differs or he is off that tile's world
            // position, so a captive already standing on it is not nudged.
            if (ok != t || a.PositionWorld != ok.ToWorldSpace()) a.MoveTo(ok.ToWorldSpace());
        }
        catch { /* best effort; the execution proceeds regardless */ }
    }

    // ----- nearest colonist ----------------------------------------------------------------------------------

    /// <summary>
    /// The nearest player colonist on the active map to <paramref name="to"/> who is not downed.
    /// Null when there is nobody to tend him.
    /// </summary>
    public static Human? NearestColonist(Human to)
    {
        var map = World.Active?.ActiveMap;
        if (map == null || to == null) return null;
        // A colonist whose health tracker is null is excluded as well: the lifted negation gives
        // null, and null == true is false. Squared distance orders the same as true distance.
        return map.GetSpawnedEntities<Human>()
                  .Where(h => h != null && h != to && h.Faction == FactionDecOf.Player
                              && !h.Health?.IsDowned == true)
                  .OrderBy(h => h.PositionWorld.DistanceSquaredTo(to.PositionWorld))
                  .FirstOrDefault();
    }

    // ----- cleanup -------------------------------------------------------------------------------------------

    /// <summary>Forget a captive entirely. Re-homing is the caller's business; this is the roster.</summary>
    public static void Purge(Agent? a)
    {
        // Unlike Release, this also drops the sanction and execution entries and changes no
        // faction, so an agent purged while still on the captive faction is re-adopted with a
        // default record at the next rescan.
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        PrisonVisibility.Unregister(a);
        _captives.Remove(a!);
        _records.Remove(a!);
        _sanctioned.Remove(a!);
        _executing.Remove(a!);
    }

    /// <summary>A colony closed. The roster belongs to that colony; clear it without touching agents.</summary>
    public static void Closed() => ResetForColony();

    /// <summary>
    /// Counts OnTick calls since the last ResetForColony, which sets it back to 0.
    /// </summary>
    private static int _tick;

    public static void OnTick()
    {
        try
        {
            // A new game / continue REPLACES the World. The roster is keyed to the previous one, so the
            // first tick under a new World resets it.
            object? active = World.Active, prev = _lastWorld.TryGetTarget(out var w) ? w : null;
            // On a world change the reset runs before the rescan check; it zeroes _tick, so 0 % 60
            // == 0 and the new world's captives are adopted on this same tick.
            if (active != prev) { ResetForColony(); _lastWorld.SetTarget(active!); }
            // Every sanction is removed on the first tick after it was granted, so the kill it
            // permits has to land before then; the log line appears only when the agent is still a
            // living captive.
            if (_sanctioned.Count > 0)
            {
                foreach (var a in _sanctioned.ToArray())
                { _sanctioned.Remove(a); if (a != null && !a.IsDestroyed && _captives.Contains(a)) ChainsMod.Log("[execute] stale sanction cleared for " + Name(a) + " — kill did not land, block restored"); }
            }
            // Rescans on ticks 0, 60, 120 and so on, counted from the last reset.
            if (_tick++ % 60 == 0) RescanForCaptives();
        }
        catch (Exception e) { ChainsMod.Log("[tick] " + e.Message); }
    }

    private static void RescanForCaptives()
    {
        var world = World.Active; if (world == null) return;
        var faction = CaptiveFaction.Get(); if (faction == null) return;
        var maps = new List<Map>(2);
        if (world.ActiveMap != null) maps.Add(world.ActiveMap);
        // The home map is added only when it differs from the active map, so it is never scanned
        // twice.
        if (world.HomeMap != null && world.HomeMap != world.ActiveMap) maps.Add(world.HomeMap);
        if (maps.Count == 0) return;

        Escape.Rehydrate(world.HomeMap ?? world.ActiveMap);   // captives away on delegation walk free

        // Adopt every captive-faction human on the active and home maps that the roster does not hold yet.
        foreach (var map in maps)
            foreach (var h in map.GetSpawnedEntities<Human>())
                if (h.Faction == faction && _captives.Add(h))
                {
                    // An existing record is kept; only a human without one draws from the staged
                    // save or the defaults.
                    if (!_records.ContainsKey(h)) _records[h] = RestoreOrDefault(h);   // survive NEW GAME / CONTINUE
                    PrisonVisibility.Register(h);
                    ChainsMod.Log($"[rehydrate] re-adopted captive {Name(h)} — resistance {ResistanceOf(h):0}");
                }

        // Prune entries that are gone.
        foreach (var a in _captives.Where(a => a == null || !a.IsSpawned || a.IsDestroyed).ToArray())
        { _captives.Remove(a); _records.Remove(a); }

        // Pending restore held a record for one that no longer matches anyone.
        // Discard it so the NEXT human to join the faction isn't silently granted it by RestoreOrDefault.
        if (_pendingRestore != null) { if (_pendingRestore.Count > 0) ChainsMod.Log($"[rehydrate] discarded {_pendingRestore.Count} unmatched record(s)"); _pendingRestore = null; }
    }

    /// <summary>A captive re-adopted on rescan gets his saved record back; a newcomer gets the defaults.</summary>
    private static CaptiveRecord RestoreOrDefault(Human h)
    {
        // A null fingerprint cannot match and gets defaults; each matched record is removed, so
        // two humans with identical fingerprints cannot both take it.
        var key = Fingerprint(h);
        if (key != null && _pendingRestore != null && _pendingRestore.TryGetValue(key, out var rec) && rec != null)
        {
            _pendingRestore.Remove(key);
            ChainsMod.Log($"[rehydrate] restored record for {Name(h)} — resistance {rec.Resistance:0}");
            return rec;
        }
        return new CaptiveRecord { Resistance = InitialResistance(h) };
    }

    /// <summary>
    /// Forget this colony's state. Staged save records survive only when they were staged for the
    /// currently active world.
    /// </summary>
    public static void ResetForColony()
    {
        // Example: Load stages records for world B and points _restoreWorld at B. The first OnTick
        // under B sees a new world and calls this; because the staged world is B, the records
        // survive for the rescan that follows. A reset under any other world drops them.
        if (_pendingRestore != null
            && (!_restoreWorld.TryGetTarget(out var staged) || !ReferenceEquals(World.Active, staged)))
            _pendingRestore = null;

        // Only the state held by these helpers is cleared; no agent is moved or changes faction.
        BedRoles.ClearLive();
        PrisonOverlay.Clear();
        Escape.Clear();

        _captives.Clear();
        _records.Clear();
        _executing.Clear();
        _sanctioned.Clear();
        Confinement.Clear();
        CarryManager.Clear();
        FeedManager.Clear();
        BedSleep.Clear();
        PrisonerNeeds.Reset();
        _tick = 0;
    }

    // ----- save payload -------------------------------------------------------------------------------------

    /// <summary>
    /// One world's captive ledger bound for the sidecar: the captive records, the bed roles and the escapees.
    /// </summary>
    public static string Save()
    {
        SaveCanary.CheckBeforeSave();
        var blob = new Blob();
        foreach (var a in _captives)   // only the live entries — a despawned one must not block pruning
        {
            // Non-humans, despawned or destroyed humans and entries without a record are left out
            // of the save.
            if (!(a is Human h) || !h.IsSpawned || h.IsDestroyed || !_records.TryGetValue(a, out var r) || r == null) continue;
            var key = Fingerprint(h);
            if (key != null) blob.captives[key] = r;   // keyed by identity, not the session ordinal
        }
        blob.beds = BedRoles.ToBlob();
        blob.escapees = Escape.ToBlob();
        // Blob's property names are serialized unchanged as JSON keys, so renaming them changes
        // the sidecar format.
        return JsonSerializer.Serialize(blob);
    }

    /// <summary>Stage the blob for re-adoption. Version mismatch or empty data => keep defaults (low risk; captives regenerate).</summary>
    public static void Load(RenriMex.NativeKit.SaveLoad info)
    {
        // Cleared first, so an empty, missing or failed load leaves nothing staged from an earlier
        // one.
        _pendingRestore = null;
        try { _restoreWorld.SetTarget(World.Active!); } catch { _restoreWorld.SetTarget(null!); }
        BedRoles.Clear();
        // With no sidecar or no data, nothing is staged and the next rescan gives every captive a
        // default record.
        if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
        if (info.Version != BlobVersion)
        {
            ChainsMod.Log($"[load] sidecar v{info.Version} != v{BlobVersion} — ignoring (captives get defaults)");
            return;
        }
        try
        {
            // A JSON null yields a null blob; the blob?. accesses below pass null to BedRoles and
            // Escape instead of throwing.
            var blob = JsonSerializer.Deserialize<Blob>(info.Data);
            // Only a non-empty ledger is staged; an empty one leaves _pendingRestore null.
            if (blob?.captives is {Count: > 0})
            {
                _pendingRestore = blob.captives;
                ChainsMod.Log($"[load] staged {_pendingRestore.Count} captive record(s)");
            }
            BedRoles.Stage(blob?.beds);
            Escape.FromBlob(blob?.escapees);
        }
        catch (Exception e) { ChainsMod.Log("[load] failed: " + e.Message); }
    }

    /// <summary>
    /// Identity-derived key for a human. Name + sex + archetype + hair + skin.
    /// Deliberately NOT an entity id, which is not stable across a save and a load.
    /// </summary>
    internal static string? Fingerprint(Human? h)
    {
        try
        {
            if (h == null) return null;
            var name = h.Name?.FullName ?? "?";
            var arch = h.Archetype?.DecName ?? "?";
            // NOT HairColor.ToString(): that formats floats, which need not round-trip exactly.
            var ap   = h.Appearance;
            var hair = ap?.HairColor.ToHtml(false) ?? "?";
            var skin = ap?.SkinColor.ToHtml(false) ?? "?";
            // Shape: full name, gender, archetype Dec name, then hair and skin as Godot hex
            // colours without alpha, joined by '|'; missing parts become "?", and any exception
            // gives null, which Save and RestoreOrDefault skip.
            return $"{name}|{h.Gender}|{arch}|{hair}|{skin}";
        }
        catch { return null; }
    }

    /// <summary>One line per captive.</summary>
    public static IEnumerable<string> DumpRecords()
    {
        foreach (var a in _captives)
        {
            var r = _records.TryGetValue(a, out var rr) ? rr : null;
            var fp = a is Human h ? Fingerprint(h) : "(not human)";   // the exact key that must match a save
            // A missing record shows resistance -1 and "?" for mode and origin.
            yield return $"{Name(a)}  resist={r?.Resistance ?? -1:0}  mode={r?.Mode ?? "?"}  origin={r?.OriginFaction ?? "?"}  fp={fp}";
        }
    }

    private sealed class Blob
    {
        public Dictionary<string, CaptiveRecord> captives { get; set; } = new();
        public Dictionary<string, BedRoles.Entry> beds { get; set; } = new();
        public List<string> escapees { get; set; } = new();
    }

    // ----- internals -----------------------------------------------------------------------------------------

    /// <summary>
    /// Still incapacitated while pain is at or above the recovery threshold, or while fewer than the
    /// configured incapacity days have passed since capture.
    /// </summary>
    public static bool StillIncapacitated(Agent? a, ComplexHealthTracker? ht)
    {
        try
        {
            if (a == null || ht == null) return false;
            // Pain at or above the threshold is enough on its own, whatever the capture time.
            if (ht.Pain >= ChainsTunables.RecoveredPainBelow)
            return true;

            var rec = RecordOf(a);
            // Without a record or a recorded capture time, only pain counts.
            if (rec == null || rec.CapturedAt <= 0) return false;
            var now = NowSeconds();
            // A clock of 0 means no world or time, which reads as not incapacitated.
            if (now <= 0) return false;
            // Example with IncapDays 2: a captive taken at 10,000 s stays incapacitated until
            // 10,000 + 172,800 = 182,800 s.
            return (now - rec.CapturedAt) < ChainsTunables.IncapDays * 86400.0;
        }
        catch { return false; }
    }

    // Game clock in seconds, 0 when there is no world or time.
    internal static double NowSeconds()
    {
        // A missing world or clock and a thrown exception all give 0, which StillIncapacitated and
        // IsBeingExecuted read through the same arithmetic.
        try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; }
        catch { return 0; }
    }

    /// <summary>Sanction the bleed-out kill. Off-bed and one line, same latch as the execution sanction.</summary>
    public static void SanctionBleedout(Agent? a)
    {
        if (a == null || !_captives.Contains(a) || _sanctioned.Contains(a)) return;
        CarryManager.CancelFor(a);
        FeedManager.CancelFor(a);
        // Unlike StepOffBed, the move is made without first checking whether he already stands
        // there.
        try { a.MoveTo(CarryManager.NearestWalkable(a.PositionWorld.ToMapSpace()).ToWorldSpace()); } catch { }
        _sanctioned.Add(a);
        ChainsMod.Log("[bleedout] ★ " + Name(a) + " has bled out — untreated. (Treat a prisoner to stop the bleeding.)");
    }

    /// <summary>Take every weapon off. Without this a held prisoner simply kills his guard.</summary>
    private static void Disarm(Human h)
    {
        try
        {
            Inventory? inv = h?.Inventory;
            if (inv == null) return;
            var removed = 0;
            // Only the primary and secondary slots are dropped, onto the ground; removed counts
            // successful drops, from 0 to 2.
            if (inv.PrimaryWeapon != null && inv.TryDropItem(inv.PrimaryWeapon, 1, out _, dropOnGround: true, removeFromGroundStack: false)) removed++;
            if (inv.SecondaryWeapon != null && inv.TryDropItem(inv.SecondaryWeapon, 1, out _, dropOnGround: true, removeFromGroundStack: false)) removed++;
            if (removed > 0) ChainsMod.Log($"[capture] disarmed {Name(h)} — {removed} weapon(s) dropped");
        }
        catch (Exception e) { ChainsMod.Log("[capture] disarm failed: " + e.Message); }
    }

    /// <summary>
    /// Every captive starts at DefaultResistance whatever the human.
    /// </summary>
    private static float InitialResistance(Human h) => DefaultResistance;

    /// <summary>
    /// Fallback resistance for a captive with no explicit record.
    /// </summary>
    private const float DefaultResistance = 20f;

    /// <summary>The captive who owns this health tracker, or null.</summary>
    public static Agent? OwnerOf(HealthTracker? ht)
    {
        // With an empty roster this returns before any reflection runs.
        if (ht == null || _captives.Count == 0) return null;
        try
        {
            // The non-public Owner field is looked up once and cached in _ownerField; an owner not
            // on the roster still yields null.
            _ownerField ??= typeof(HealthTracker).GetField("Owner",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var owner = _ownerField?.GetValue(ht) as Agent;
            return (owner != null && _captives.Contains(owner)) ? owner : null;
        }
        catch { return null; }
    }
    private static System.Reflection.FieldInfo? _ownerField;
    public static bool OwnerIsCaptive(HealthTracker? ht) => OwnerOf(ht) != null;

    public const string UnrecruitableReason = "Officers cannot be recruited. Hold, interrogate or release them.";
    private const double ExecutionStaleSeconds = 120;

    private static string Name(Agent? a)
    {
        // A throwing ToString becomes "?", so logging a name never throws.
        try { return a?.ToString() ?? "?"; }
        catch { return "?"; }
    }
}
