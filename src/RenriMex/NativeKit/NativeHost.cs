/*
 * Implements IModHost2 directly against the game's hooks, menus and files. The constructor loads
 * the kept setting values and starts a tick counter, which ScheduleEvery and the capability
 * providers read. Settings are doubles that are shown and edited through the mod settings menu and
 * rewritten to the JSON file on each change. Save data rides on the Saved and Loaded hooks.
 * Capabilities and event subscribers sit in static tables, so every NativeHost in the process
 * shares them, and one mod can query or emit to another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Ascent;
using Ascent.UI;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The game's own route: ticks from the game loop, settings in the game's mod settings menu
    /// and kept in a JSON file, commands in the game's dev console and player command menu, save
    /// data as a sidecar file beside the save, capabilities and events in process-wide tables.
    /// </summary>
    internal sealed class NativeHost : IModHost2
    {
        /// <summary>
        /// Keyed as owner/name/version; a later publish under the same key replaces the earlier
        /// provider.
        /// </summary>
        static readonly Dictionary<string, Func<object>> Capabilities = new();
        static readonly Dictionary<string, List<Action<object>>> Subscribers = new();

        readonly Action<string> _log;
        readonly string _settingsFile;
        readonly Dictionary<string, double> _values;
        /// <summary>
        /// Counts ticks since this host was built, through the handler the constructor adds to
        /// ModHooks.Tick.
        /// </summary>
        long _ticks;

        public string ModId { get; }
        public string Route { get; }

        public NativeHost(string modId, string route, Action<string> log, string displayName)
        {
            ModId = modId;
            Route = route;
            _log = log;
            // Or-assigned, so once any host sees the dev console enabled, the shared flag stays
            // true.
            Shared.DevSession |= DevConsole.Enabled;
            _settingsFile = Path.Combine(Path.GetTempPath(), modId + ".settings.json");
            // A missing or malformed file, or JSON null, leaves _values null, and the next line
            // starts it empty.
            try { _values = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(_settingsFile)); }
            catch { /* no settings kept yet */ }
            _values ??= new Dictionary<string, double>();
            ModHooks.Tick += () => _ticks++;
        }

        sealed class Setting : ISetting
        {
            public double Value;
            public bool Bool => Value != 0;
            public double Number => Value;
            /// <summary>
            /// Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
            /// </summary>
            public int Int => (int)Math.Round(Value);
            public int Index => Int;
        }

        ISetting Add(string key, string label, double min, double max, double defaultValue, bool integral, Action onChanged)
        {
            // A kept value is used as stored, without the clamp that the menu applies to new
            // input.
            var s = new Setting { Value = _values.TryGetValue(key, out var kept) ? kept : defaultValue };
            ModSettingsMenu.Add(key, label, () => s.Value.ToString(CultureInfo.InvariantCulture), text =>
            {
                // Only these exact lowercase words map to 1 or 0; any other text is parsed as an
                // invariant-culture number.
                double v = text switch { "true" or "on" => 1, "false" or "off" => 0, _ => double.Parse(text, CultureInfo.InvariantCulture) };
                // A slider from 0 to 10 with integral set turns "7.6" into 8 and "12" into 10.
                s.Value = Math.Clamp(integral ? Math.Round(v) : v, min, max);
                _values[key] = s.Value;
                // The whole dictionary is rewritten, so the file holds every setting this host has
                // loaded or changed; if the write fails, it is logged and the new value still
                // applies in memory.
                try { File.WriteAllText(_settingsFile, JsonSerializer.Serialize(_values)); }
                catch (Exception e) { _log("[settings] not kept: " + e.Message); }
                onChanged?.Invoke();
            });
            return s;
        }

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => Add(key, label, 0, 1, defaultValue ? 1 : 0, true, onChanged);

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => Add(key, label, min, max, defaultValue, integral, onChanged);

        /// <summary>
        /// The index is clamped to the range 0 to options.Length - 1 and read back through Index.
        /// </summary>
        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => Add(key, label, 0, options.Length - 1, defaultIndex, true, onChanged);

        public void OnGameTick(Action handler) => ModHooks.Tick += handler;

        public void ScheduleEvery(int intervalTicks, Action work)
            => ModHooks.Tick += () => { if (_ticks % Math.Max(1, intervalTicks) == 0) work(); };

        public void AddDevCommand(string category, string label, Action action) => DevConsole.AddCommand(category, label, action);

        public void AddPlayerCommand(string category, string label, Action action) => PlayerCommands.AddCommand(category, label, action);

        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
        {
            T cached = fallback;
            long at = long.MinValue;
            Capabilities[$"{owner}/{name}/{version}"] = () =>
            {
                if (refreshEveryTicks > 0 && _ticks - at < refreshEveryTicks) return cached;
                at = _ticks;
                try
                {
                    // When a fresh value is fetched, any exception from provide, validate or
                    // scalar makes the fallback the cached result.
                    var v = provide();
                    double x = scalar == null ? double.NaN : scalar(v);
                    // Without a scalar, x is NaN and both comparisons are false, as they are with
                    // the default NaN bounds, so only validate decides; with bounds 0 and 1, a
                    // scalar of 1.5 falls back.
                    bool ok = (validate == null || validate(v))
                        && !(x < scalarMin) && !(x > scalarMax);
                    cached = ok ? v : fallback;
                }
                catch { cached = fallback; }
                return cached;
            };
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            // Calling get runs the provider; a null, or a value published under another type
            // argument, fails the is T test and returns false.
            if (Capabilities.TryGetValue($"{owner}/{name}/{version}", out var get) && get() is T v)
            {
                value = v;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// The JSON shape of a sidecar: the version the data was written under, and the mod's own
        /// string.
        /// </summary>
        sealed class Sidecar
        {
            public int Version { get; set; }
            public string Data { get; set; }
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
        {
            // A save path slot1.sav with key chains gives slot1.sav.chains.json beside it.
            string SidecarOf(string savePath) => savePath + "." + key + ".json";
            ModHooks.Saved += path =>
            {
                // save() runs inside the try, so an exception from it is logged the same way as a
                // failed write.
                try { File.WriteAllText(SidecarOf(path), JsonSerializer.Serialize(new Sidecar { Version = currentVersion, Data = save() })); }
                catch (Exception e) { _log("[save] sidecar not written: " + e.Message); }
            };
            ModHooks.Loaded += path =>
            {
                Sidecar kept = null;
                try { if (File.Exists(SidecarOf(path))) kept = JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(SidecarOf(path))); }
                catch (Exception e) { _log("[load] sidecar unreadable: " + e.Message); }
                // load runs on every game load; it gets an empty SaveLoad with version 0 when no
                // sidecar exists or the sidecar could not be read.
                load(kept == null ? new SaveLoad(false, null, 0) : new SaveLoad(true, kept.Data, kept.Version));
            };
        }

        public void Subscribe(string eventName, Action<object> handler)
        {
            // A list is created on the first subscription to a name and is never removed.
            if (!Subscribers.TryGetValue(eventName, out var list)) Subscribers[eventName] = list = new List<Action<object>>();
            list.Add(handler);
        }

        public void Emit(string eventName, object data = null)
        {
            if (Subscribers.TryGetValue(eventName, out var list))
                foreach (var h in list.ToArray()) h(data);
        }
    }
}
