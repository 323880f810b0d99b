using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RenriMex.NativeKit;

namespace AshChains;

public static class ChainsMod
{
    const string ModId = "renrimex.chains";
    // AppDomain key, so the re-init guard holds across a reload in the same process.
    const string AppliedKey = "renrimex.chains.applied";
    static bool? _devSession;

    /// <summary>The dev toggle: the dev console's public <c>Enabled</c> property when the
    /// console is present, otherwise <c>Shared.DevSession</c>. Cached per session.</summary>
    internal static bool IsDevSession
    {
        get
        {
            // The cached value is returned even when it is false, so a console enabled later in
            // the session is not seen until the process restarts.
            if (_devSession is bool d) return d;
            bool v = false, live = false;
            try
            {
                // Prefer the console's public API; fall back to the loader's Shared flag.
                var dc = Type.GetType("RenriMex.ModLoader.DevConsole, AshLoader");
                var pEnabled = dc?.GetProperty("Enabled", BindingFlags.Public | BindingFlags.Static);
                if (pEnabled?.GetValue(null) is bool be) { v = be; live = true; }
            }
            catch { /* fall through to Shared */ }
            // Shared is read only when the console type or its Enabled property is absent, or the
            // read threw; a console that reports false wins over Shared.
            if (!live)
                v = RenriMex.NativeKit.Shared.DevSession;
            _devSession = v;
            return v;
        }
    }

    /// <summary>Per-thread buffer that <see cref="Capture"/> collects logged lines into;
    /// null when nothing is being captured.</summary>
    [ThreadStatic] static List<string> _capture;

    // Two entry routes share this. ApplyAll is the standalone route; StartFromLoader
    // receives the loader's spec dictionary. Both build a host and run Start.
    static readonly object Gate = new object();
    public static void ApplyAll(string route)
    {
        Start(new NativeHost(ModId, route, Log, "Chains of Ash"));
    }

    /// <summary>Loader route: the spec dictionary is wrapped in a DelegateHost.</summary>
    public static void StartFromLoader(Dictionary<string, object> spec)
    {
        Start(new DelegateHost(spec, Log));
    }

    // Assembly names of older Chains copies; if one is loaded, this copy stands down.
    static readonly string[] OlderAssemblies = { "AshChains" };

    /// <summary>
    /// Shared start both routes funnel through. A second start stands down, and says
    /// so in the log when it came through a different route.
    /// </summary>
    public static void Start(IModHost2 host)
    {
        lock (Gate)
        {
            // The marker lives in the AppDomain, not in a static field, so a second copy of this
            // assembly in the same process still sees it.
            var prior = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
            if (prior != null)
            {
                // Only a start through a different route is logged; a repeat through the same
                // route returns silently.
                if (prior != host.Route) Log($"already started through the {prior}; the copy loaded through the {host.Route} stands down.");
                return;
            }

            // An older copy already loaded: this copy stands down.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (Array.IndexOf(OlderAssemblies, a.GetName().Name) >= 0)
                {
                    Log($"an older copy of Chains of Ash ({a.GetName().Name}, {a.GetName().Version}) is already running, most likely " +
                        "installed through the RenriMex Hub; this copy stands down. Update Chains of Ash in the Hub, or remove one copy.");
                    // The marker is set here too, so every later start through either route
                    // returns at the check above instead of rescanning assemblies.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");   // never retried
                    return;
                }
            // The marker is set inside the lock before any patching, so a start that fails further
            // down is never retried.
            AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
        }

        // Everything below runs outside the lock; two starts cannot both reach it because the
        // marker is already set.
        try
        {
            Log($"Chains of Ash initialising through the {host.Route}…");

            // Game patches, under our own Harmony id and filtered to this assembly.
            GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());

            // The tick callbacks run in this fixed order each game tick; the Ensure calls return
            // at once when their TaskDec is already in place.
            host.OnGameTick(() =>
            {
                CaptiveState.OnTick();
                Confinement.OnTick();
                CarryManager.OnTick();
                ChainsOrders.Ensure();
                WardenWork.Ensure();
                PrisonAlerts.Ensure();
                BedSleep.OnTick();
                BedEnforcement.OnTick();
                PrisonOverlay.OnTick();
                FeedManager.OnTick();
                PrisonerNeeds.OnTick();
                Escape.OnTick();
                CaptureDevFile.OnTick();
            });

            // A settings failure is logged, not fatal.
            try { ChainsSettings.Install(host); }
            catch (Exception sx) { Log("[settings] skipped: " + sx.GetType().Name + " — " + sx.Message); }

            // Per-save captive state.
            host.RegisterSaveData(ModId, 1, CaptiveState.Save, CaptiveState.Load);

            // Drape pose defaults, then the context-menu orders.
            DrapePosePatch.LoadDefaultPose();
            // Also called on every tick, so the orders are re-registered if the database entry is
            // replaced after start.
            ChainsOrders.Ensure();

            // --- Developer Console: AshChains section ---
            host.AddDevCommand("Chains", "Spawn hostile (unarmed)", CaptiveDevCommands.SpawnHostileUnarmed);
            host.AddDevCommand("Chains", "Spawn hostile (with weapon)", CaptiveDevCommands.SpawnHostileArmed);
            host.AddDevCommand("Chains", "Down nearest hostile", CaptiveDevCommands.DownNearest);
            host.AddDevCommand("Chains", "Capture nearest downed pawn", CaptiveDevCommands.CaptureNearestDowned);
            host.AddDevCommand("Chains", "Break SELECTED captive (-10)", CaptiveDevCommands.BreakNearest);
            host.AddDevCommand("Chains", "Recruit SELECTED captive", CaptiveDevCommands.RecruitNearest);
            host.AddDevCommand("Chains", "Carry SELECTED captive to anchor", CaptiveDevCommands.CarryNearestCaptive);
            host.AddDevCommand("Chains", "Hold SELECTED captive (inspect)", CaptiveDevCommands.HoldNearestCaptive);
            host.AddDevCommand("Chains", "Clear carry jobs", CaptiveDevCommands.ClearCarries);
            host.AddDevCommand("Chains", "Empty SELECTED captive's belly", CaptiveDevCommands.StarveNearestCaptive);
            host.AddDevCommand("Chains", "SELECTED captive to brink of starvation", CaptiveDevCommands.BrinkOfStarvation);
            host.AddDevCommand("Chains", "Report wardens + captive hunger", CaptiveDevCommands.ReportWardens);
            host.AddDevCommand("Chains", "Report beds + rooms", CaptiveDevCommands.ReportBeds);
            host.AddDevCommand("Chains", "Report SELECTED captive health + floor", CaptiveDevCommands.ReportHealth);
            host.AddDevCommand("Chains", "Make SELECTED captive BLEED (will die)", CaptiveDevCommands.MakeNearestCaptiveBleed);
            host.AddDevCommand("Chains", "Place 10 medkits", CaptiveDevCommands.SpawnMedicine);
            host.AddDevCommand("Chains", "Wake SELECTED captive (up on their feet)", CaptiveDevCommands.WakeNearestCaptive);
            host.AddDevCommand("Chains", "Report wander for SELECTED captive", CaptiveDevCommands.ReportWander);
            host.AddDevCommand("Chains", "Report ESCAPE gates for SELECTED captive", CaptiveDevCommands.ReportEscape);
            host.AddDevCommand("Chains", "Count weapons on map (dupe check)", CaptiveDevCommands.CountWeapons);
            host.AddDevCommand("Chains", "Wound nearest hostile (make subduable)", CaptiveDevCommands.WoundNearestHostile);
            host.AddDevCommand("Chains", "Report SUBDUE odds + gates", CaptiveDevCommands.ReportSubdue);
            host.AddDevCommand("Chains", "Skip knockout floor (pain still holds them down)", CaptiveDevCommands.SkipIncapFloor);
            host.AddDevCommand("Chains", "Heal SELECTED captive fully", CaptiveDevCommands.HealNearestCaptive);

            // --- Developer Console: Drape pose adjustment ---
            host.AddDevCommand("Drape", "◈ TOGGLE PANEL (draggable card)", DrapePanel.Toggle);
            // The first argument picks the axis, 0 for X, 1 for Y and 2 for Z; the second gives
            // the direction of one step.
            host.AddDevCommand("Drape", "Pos X  +", () => CaptiveDevCommands.PosNudge(0, +1));
            host.AddDevCommand("Drape", "Pos X  -", () => CaptiveDevCommands.PosNudge(0, -1));
            host.AddDevCommand("Drape", "Pos Y  +", () => CaptiveDevCommands.PosNudge(1, +1));
            host.AddDevCommand("Drape", "Pos Y  -", () => CaptiveDevCommands.PosNudge(1, -1));
            host.AddDevCommand("Drape", "Pos Z  +", () => CaptiveDevCommands.PosNudge(2, +1));
            host.AddDevCommand("Drape", "Pos Z  -", () => CaptiveDevCommands.PosNudge(2, -1));
            host.AddDevCommand("Drape", "Rot X (pitch) +", () => CaptiveDevCommands.RotNudge(0, +1));
            host.AddDevCommand("Drape", "Rot X (pitch) -", () => CaptiveDevCommands.RotNudge(0, -1));
            host.AddDevCommand("Drape", "Rot Y (yaw) +", () => CaptiveDevCommands.RotNudge(1, +1));
            host.AddDevCommand("Drape", "Rot Y (yaw) -", () => CaptiveDevCommands.RotNudge(1, -1));
            host.AddDevCommand("Drape", "Rot Z (roll) +", () => CaptiveDevCommands.RotNudge(2, +1));
            host.AddDevCommand("Drape", "Rot Z (roll) -", () => CaptiveDevCommands.RotNudge(2, -1));
            host.AddDevCommand("Drape", "Step size (cycle)", CaptiveDevCommands.DrapeStepCycle);
            host.AddDevCommand("Drape", "Log values", CaptiveDevCommands.LogDrape);
            host.AddDevCommand("Drape", "Reset to Motion", CaptiveDevCommands.DrapeReset);
            host.AddDevCommand("Chains", "Skeleton: dump bones", CaptiveDevCommands.DumpSkeleton);
            host.AddDevCommand("Chains", "Drape pose: toggle", CaptiveDevCommands.ToggleDrapePose);
            host.AddDevCommand("Chains", "Drape pose: reload from file", CaptiveDevCommands.ReloadDrapePose);
            host.AddDevCommand("Chains", "Count captives held", CaptiveDevCommands.CountCaptives);
            host.AddDevCommand("Chains", "Records: dump (resist/origin/fp)", CaptiveDevCommands.DumpRecords);
            host.AddPlayerCommand("Chains", "Copy prison diagnosis to clipboard (for a bug report)", CaptiveDevCommands.CopyDiagnosisToClipboard);

            Log("Chains of Ash initialised — captive-hold spine active (Dev Console: Chains).");
        }
        catch (Exception e)
        {
            Log("Init failed: " + e);
        }
    }

    /// <summary>Appends a timestamped line to ashchains.log in the temp folder, and to
    /// this thread's capture buffer while a <see cref="Capture"/> is running.</summary>
    internal static void Log(string m)
    {
        // Buffering comes first, so a captured report still gets its lines when the file write
        // fails.
        _capture?.Add(m);

        try
        {
            // Appends to one file in the temp folder, shared by every start and every route.
            System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashchains.log"),
                System.DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }
        catch { /* logging never throws */ }
    }

    /// <summary>Runs a report and returns the lines it logged, with the "[dev] " prefix
    /// dropped. A failing report is noted inline, not fatal.</summary>
    internal static string Capture(Action report)
    {
        var buf = new List<string>();
        // The previous buffer is saved and restored in finally, so nested captures each keep their
        // own lines and an outer one resumes afterwards.
        var prior = _capture;
        _capture = buf;   // this thread's buffer
        // A throwing report still returns the lines logged before the failure, followed by the
        // failure note.
        try { report(); }
        catch (Exception e) { buf.Add("(this section failed: " + e.Message + ")"); }
        finally { _capture = prior; }
        // Six is the length of "[dev] "; only a prefix at the very start of a line is removed.
        return string.Join(Environment.NewLine,
            buf.Select(l => l.StartsWith("[dev] ") ? l.Substring(6) : l));   // drop the `[dev] ` prefix
    }
}
