// The example's stand-in for the RenriMex loader's side of StartFromLoader: the spec dictionary of
// delegates, one per DelegateHost member, backed by the game's hooks, consoles and settings menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascent;
using Ascent.UI;
using RenriMex.NativeKit;

namespace Example
{
    /// <summary>
    /// Loader builds one spec per mod id. Every delegate in the returned dictionary closes over the
    /// same local capability table, subscriber table, tick counter and kept-settings map, so calls
    /// made through different keys see each other's state.
    /// </summary>
    public static class Loader
    {
        /// <summary>
        /// Setting keeps a single double, and every view is derived from it. Toggles store 1 or 0,
        /// choices store an option index, and sliders store the number itself. Int uses
        /// Math.Round's default to-even rounding, so a value of 2.5 reads as 2.
        /// </summary>
        sealed class Setting : ISetting
        {
            public double Value;
            public bool Bool => Value != 0;
            public double Number => Value;
            public int Int => (int)Math.Round(Value);
            public int Index => Int;
        }

        /// <summary>
        /// Capability is held under the key "owner/name". Publishing the same pair again replaces
        /// the earlier entry.
        /// </summary>
        sealed record Capability(int Version, Func<object> Provide, object Fallback, Func<object, bool> Validate);

        /// <summary>
        /// The mod id names the file that kept settings are stored in.
        /// </summary>
        public static Dictionary<string, object> MakeSpec(string modId)
        {
            var caps = new Dictionary<string, Capability>();
            var subs = new Dictionary<string, List<Action<object>>>();
            long tick = 0;
            // This counter is subscribed before any handler that ScheduleEvery adds, so it has
            // already advanced when those handlers run. With every = 3, work runs on ticks 3, 6, 9
            // and so on, and an every of zero or less never runs.
            ModHooks.Tick += () => tick++;
            // The loader keeps its mods' settings between starts, in a file of its own.
            string keptFile = Path.Combine(Path.GetTempPath(), modId + ".loader.settings.json");
            // With no file, kept starts empty and every setting begins at its default.
            var kept = File.Exists(keptFile) ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(keptFile)) : new();

            // Add links a setting to the menu. show formats the current value for display. parse
            // turns typed text into a value, or into null to reject it. onChanged runs only after
            // an accepted change has been stored.
            ISetting Add(string key, string label, double value, Func<string, double?> parse, Func<double, string> show, Action onChanged)
            {
                // A stored value wins over the default and is not clamped, because clamping
                // happens only inside a slider's parse.
                var s = new Setting { Value = kept.TryGetValue(key, out var k) ? k : value };
                ModSettingsMenu.Add(key, label, () => show(s.Value), text =>
                {
                    // When parse rejects the text, nothing is stored, nothing is written and no
                    // callback runs.
                    if (parse(text) is not double v) return;
                    s.Value = kept[key] = v;
                    // Each accepted change rewrites the whole file with every key this spec has
                    // kept.
                    File.WriteAllText(keptFile, JsonSerializer.Serialize(kept));
                    onChanged?.Invoke();
                });
                return s;
            }

            // Toggles parse with bool.TryParse. Sliders parse with the invariant culture, round
            // when integral, and then clamp, so "7.6" on an integral 0 to 5 slider becomes 8 and
            // then 5. Choices accept only an exact option text and store its index.
            return new Dictionary<string, object>
            {
                ["ModId"] = (Func<string>)(() => modId),
                ["Route"] = (Func<string>)(() => "RenriMex loader"),
                ["AddToggle"] = (Func<string, string, bool, string, Action, ISetting>)((key, label, def, tip, changed) =>
                    Add(key, label, def ? 1 : 0, t => bool.TryParse(t, out var b) ? (b ? 1 : 0) : null, v => (v != 0).ToString(), changed)),
                ["AddSlider"] = (Func<string, string, double, double, double, bool, string, Action, ISetting>)((key, label, min, max, def, integral, tip, changed) =>
                    Add(key, label, def,
                        t => double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
                            ? Math.Clamp(integral ? Math.Round(d) : d, min, max) : null,
                        v => v.ToString(System.Globalization.CultureInfo.InvariantCulture), changed)),
                ["AddChoice"] = (Func<string, string, string[], int, string, Action, ISetting>)((key, label, options, def, tip, changed) =>
                    Add(key, label, def, t => Array.IndexOf(options, t) is int i and >= 0 ? i : null, v => options[(int)v], changed)),
                ["OnGameTick"] = (Action<Action>)(h => ModHooks.Tick += h),
                ["ScheduleEvery"] = (Action<int, Action>)((every, work) =>
                    ModHooks.Tick += () => { if (every > 0 && tick % every == 0) work(); }),
                ["AddDevCommand"] = (Action<string, string, Action>)((c, l, a) => DevConsole.AddCommand(c, l, a)),
                ["AddPlayerCommand"] = (Action<string, string, Action>)((c, l, a) => PlayerCommands.AddCommand(c, l, a)),
                ["PublishCapability"] = (Action<string, string, int, Func<object>, object, Func<object, bool>, string,
                                         Func<object, double>, double, double, int>)(
                    (owner, name, version, provide, fallback, validate, unit, scalar, lo, hi, refresh) =>
                        caps[owner + "/" + name] = new Capability(version, provide, fallback, validate)),
                ["TryQuery"] = (Func<string, string, int, object>)((owner, name, version) =>
                {
                    // An unknown key, or a version that differs in either direction, yields null
                    // rather than the fallback.
                    if (!caps.TryGetValue(owner + "/" + name, out var c) || c.Version != version) return null;
                    // A null Validate accepts any value. A rejected value, or an exception from
                    // Provide or Validate, yields Fallback.
                    try { var v = c.Provide(); return c.Validate == null || c.Validate(v) ? v : c.Fallback; }
                    catch { return c.Fallback; }
                }),
                ["RegisterSaveData"] = (Action<string, int, Func<string>, Action<SaveLoad>>)((key, version, save, load) =>
                {
                    // The side file sits next to the save, for example "slot.sav.loader.KEY.json".
                    string Side(string path) => path + ".loader." + key + ".json";
                    ModHooks.Saved += path => File.WriteAllText(Side(path),
                        JsonSerializer.Serialize(new Dictionary<string, object> { ["version"] = version, ["data"] = save() }));
                    ModHooks.Loaded += path =>
                    {
                        // load still runs for a save that has no side file, with false, null and
                        // 0, so the mod can reset its state.
                        if (!File.Exists(Side(path))) { load(new SaveLoad(false, null, 0)); return; }
                        var doc = JsonDocument.Parse(File.ReadAllText(Side(path))).RootElement;
                        // The version passed to load is the one stored in the file, not the one
                        // registered now.
                        load(new SaveLoad(true, doc.GetProperty("data").GetString(), doc.GetProperty("version").GetInt32()));
                    };
                }),
                ["Subscribe"] = (Action<string, Action<object>>)((ev, h) =>
                {
                    // A handler's list is created on its first Subscribe. Adding the same handler
                    // twice makes it run twice.
                    if (!subs.TryGetValue(ev, out var l)) subs[ev] = l = new List<Action<object>>();
                    l.Add(h);
                }),
                ["Emit"] = (Action<string, object>)((ev, data) =>
                {
                    // Handlers are iterated over a copy of the list. A handler subscribed during
                    // an Emit first runs on the next Emit, and an event with no subscribers does
                    // nothing.
                    if (subs.TryGetValue(ev, out var l)) foreach (var h in l.ToList()) h(data);
                }),
            };
        }
    }
}
