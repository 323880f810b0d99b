/*
 * Declares what a native mod sees of its host: an enum telling methods, property getters, property
 * setters and constructors apart; IModHost for settings, tick hooks, commands and versioned
 * capabilities; IModHost2, which adds save data and named events; and ISetting for reading a
 * setting's value back.
 */
using System;

namespace RenriMex.NativeKit
{
    internal enum GamePatchKind
    {
        Method,
        Getter,
        Setter,
        Constructor,
    }

    /// <summary>
    /// What a native mod can ask of its host: settings, ticks, commands and shared capabilities.
    /// </summary>
    public interface IModHost
    {
        string ModId { get; }

        string Route { get; }

        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);

        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);

        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);

        void OnGameTick(Action handler);

        void ScheduleEvery(int intervalTicks, Action work);

        void AddDevCommand(string category, string label, Action action);

        void AddPlayerCommand(string category, string label, Action action);

        /// <summary>
        /// A capability is keyed by owner, name and version, and fallback is typed like the
        /// provided value; leaving out scalarMin and scalarMax passes NaN for each, and leaving out
        /// refreshEveryTicks passes zero.
        /// </summary>
        void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0);

        /// <summary>
        /// Looks up by the same owner, name and version triple that PublishCapability takes,
        /// returning the value through the out parameter.
        /// </summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    /// <summary>
    /// Adds save data and events to <see cref="IModHost"/>.
    /// </summary>
    public interface IModHost2 : IModHost
    {
        /// <summary>
        /// The save callback returns the data as a single string, registered under a key together
        /// with a version number.
        /// </summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);

        void Subscribe(string eventName, Action<object> handler);

        void Emit(string eventName, object data = null);
    }

    public interface ISetting
    {
        bool Bool { get; }

        double Number { get; }

        int Int { get; }

        int Index { get; }
    }
}
