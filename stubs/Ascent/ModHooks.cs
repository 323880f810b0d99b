// Stand-in for the game: the hooks the game offers native mods (tick, save, load), its dev
// console, its player command list and its mod settings menu. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent
{
    public static class ModHooks
    {
        /// <summary>Raised by World.Tick before the agents run, so what the mods decide applies that tick.</summary>
        public static event Action Tick;
        /// <summary>Raised after the world was written to the save file at the given path.</summary>
        public static event Action<string> Saved;
        /// <summary>Raised after the world in the save file at the given path is loaded and active.</summary>
        public static event Action<string> Loaded;

        public static void RaiseTick() => Tick?.Invoke();
        public static void RaiseSaved(string path) => Saved?.Invoke(path);
        public static void RaiseLoaded(string path) => Loaded?.Invoke(path);
    }
}

namespace Ascent.UI
{
    public sealed record ConsoleCommand(string Section, string Label, Action Action);

    /// <summary>The game's dev console: commands grouped in sections, run by label.</summary>
    public static class DevConsole
    {
        public static bool Enabled { get; set; }
        public static readonly List<ConsoleCommand> Commands = new()
        {
            new("Game", "Build bed beside SELECTED", GameDevTools.BuildBedBeside),
            new("Game", "Deconstruct SELECTED", GameDevTools.DeconstructSelected),
        };
        public static void AddCommand(string section, string label, Action action) => Commands.Add(new(section, label, action));
    }

    /// <summary>The game's player command menu.</summary>
    public static class PlayerCommands
    {
        public static readonly List<ConsoleCommand> Commands = new();
        public static void AddCommand(string section, string label, Action action) => Commands.Add(new(section, label, action));
    }

    public sealed record ModSetting(string Key, string Label, Func<string> Get, Action<string> Set);

    /// <summary>The game's mod settings menu: each setting shows its value and takes a new one.</summary>
    public static class ModSettingsMenu
    {
        public static readonly List<ModSetting> Settings = new();
        public static void Add(string key, string label, Func<string> get, Action<string> set) => Settings.Add(new(key, label, get, set));
        public static bool Set(string key, string value)
        {
            var s = Settings.FirstOrDefault(x => x.Key == key);
            if (s == null) return false;
            s.Set(value);
            return true;
        }
    }
}
