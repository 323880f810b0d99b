/*
 * Adapts IModHost2 onto a table of delegates that the loader supplies, keyed by member name, so
 * every host call is bound only when it runs. Each member passes its arguments in declaration
 * order through Call, which looks up the name, invokes the delegate with DynamicInvoke and casts
 * the result back. A name missing from the table is logged and yields null: the properties and
 * setting methods return null and TryQuery returns false. The generic members wrap their typed
 * callbacks as object-typed ones, since the table holds delegates of fixed shapes.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The RenriMex loader's route: the loader hands a spec dictionary, and every host member
    /// calls the delegate the loader put in it under that member's name.
    /// </summary>
    internal sealed class DelegateHost : IModHost2
    {
        /// <summary>
        /// Must not be null, because Call reads it without a check; it is only read here, never
        /// changed.
        /// </summary>
        readonly Dictionary<string, object> _spec;
        readonly Action<string> _log;

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            _spec = spec;
            _log = log;
        }

        /// <summary>
        /// The stored delegate must take these arguments in this order with matching types, or
        /// DynamicInvoke throws; an entry that is present but is not a Delegate is logged like a
        /// missing one.
        /// </summary>
        object Call(string member, params object[] args)
        {
            if (_spec.TryGetValue(member, out var d) && d is Delegate fn) return fn.DynamicInvoke(args);
            _log($"[loader] the loader gave no {member}");
            return null;
        }

        public string ModId => (string)Call(nameof(ModId));
        public string Route => (string)Call(nameof(Route));

        /// <summary>
        /// Optional arguments are passed even when left at their defaults, so the loader's delegate
        /// must accept every one of them.
        /// </summary>
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => (ISetting)Call(nameof(AddToggle), key, label, defaultValue, tooltip, onChanged);

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => (ISetting)Call(nameof(AddSlider), key, label, min, max, defaultValue, integral, tooltip, onChanged);

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => (ISetting)Call(nameof(AddChoice), key, label, options, defaultIndex, tooltip, onChanged);

        public void OnGameTick(Action handler) => Call(nameof(OnGameTick), handler);

        public void ScheduleEvery(int intervalTicks, Action work) => Call(nameof(ScheduleEvery), intervalTicks, work);

        public void AddDevCommand(string category, string label, Action action) => Call(nameof(AddDevCommand), category, label, action);

        public void AddPlayerCommand(string category, string label, Action action) => Call(nameof(AddPlayerCommand), category, label, action);

        /// <summary>The loader's delegate takes the provider and checks as objects.</summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
            => Call(nameof(PublishCapability), owner, name, version, (Func<object>)(() => provide()), fallback,
                validate == null ? null : (Func<object, bool>)(v => validate((T)v)), unit,
                scalar == null ? null : (Func<object, double>)(v => scalar((T)v)), scalarMin, scalarMax, refreshEveryTicks);

        /// <summary>The loader's delegate returns the value, or null when there is none.</summary>
        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            // A null result, or a value of a type other than T, fails the pattern, so value gets
            // T's default and the result is false; a boxed int matches T int directly.
            if (Call(nameof(TryQuery), owner, name, version) is T v)
            {
                value = v;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// The save and load callbacks are passed on unchanged, and the loader decides when they
        /// run.
        /// </summary>
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => Call(nameof(RegisterSaveData), key, currentVersion, save, load);

        public void Subscribe(string eventName, Action<object> handler) => Call(nameof(Subscribe), eventName, handler);

        public void Emit(string eventName, object data = null) => Call(nameof(Emit), eventName, data);
    }
}
