// Stand-in for the game's world: the active world, its maps, its clock and the per-tick loop. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;

namespace Ascent.Worlds
{
    /// <summary>The running game: maps, clock, factions, research and expeditions.</summary>
    public partial class World
    {
        /// <summary>Game seconds that one Tick advances.</summary>
        public const int SecondsPerTick = 10;

        public static World Active { get; set; }

        public readonly List<Map> Maps = new();
        public Map HomeMap { get; set; }
        public Map ActiveMap { get; set; }
        public WorldTime Time { get; } = new();
        public FactionManager FactionManager { get; } = new();
        public ResearchManager ResearchManager { get; } = new();
        public ExpeditionManager ExpeditionManager { get; } = new();

        /// <summary>One step of the game: the clock moves SecondsPerTick, every spawned agent on every map
        /// runs after the mods' tick handlers, deferred despawns happen, then the camera follows.</summary>
        public static void Tick()
        {
            var w = Active;
            if (w == null || w.Time.TimeScale <= 0f) return;
            w.Time.Advance(SecondsPerTick);
            ModHooks.RaiseTick();
            EntitySpawner.FlushDeferred();
            foreach (var map in w.Maps.ToList())
                foreach (var agent in map.Entities.OfType<Agent>().ToList())
                    if (agent.IsSpawned && agent.Map == map) agent.Tick();
            EntitySpawner.FlushDeferred();
            CameraManager.UpdateFollow();
        }
    }

    /// <summary>A point in game time, counted in seconds from the start of day 0.</summary>
    public partial struct GameTime : IComparable<GameTime>
    {
        public double TotalSeconds;
        public GameTime(double totalSeconds) { TotalSeconds = totalSeconds; }
        public int Days => (int)(TotalSeconds / 86400);
        public int Hour => (int)(TotalSeconds / 3600) % 24;
        /// <summary>Moves this time forward (mutates).</summary>
        public void AddTime(int days, int hours, int minutes, int seconds)
            => TotalSeconds += days * 86400.0 + hours * 3600.0 + minutes * 60.0 + seconds;
        public int CompareTo(GameTime o) => TotalSeconds.CompareTo(o.TotalSeconds);
        public static bool operator <(GameTime a, GameTime b) => a.TotalSeconds < b.TotalSeconds;
        public static bool operator >(GameTime a, GameTime b) => a.TotalSeconds > b.TotalSeconds;

        public override string ToString() => $"day {Days} {Hour:00}:{(int)(TotalSeconds / 60) % 60:00}";
    }

    /// <summary>The world clock. The game starts on day 0 at 08:00.</summary>
    public partial class WorldTime
    {
        public const double StartSeconds = 8 * 3600;
        private GameTime _now = new(StartSeconds);
        public GameTime CurrentTime => _now;
        public int CurrentHour => _now.Hour;

        public double TotalSeconds => _now.TotalSeconds;
        public float TimeScale { get; set; } = 1f;
        public void Advance(double seconds) => _now.TotalSeconds += seconds;
        public void SetTotalSeconds(double seconds) => _now.TotalSeconds = seconds;
    }
}
