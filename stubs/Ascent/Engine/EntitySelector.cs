// Stand-in for the game's entity queries and deferred spawner on the active map. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public static partial class EntitySelector
    {
        static IEnumerable<Entity> Spawned => World.Active?.ActiveMap?.Entities.ToList() ?? new List<Entity>();

        /// <summary>Every live entity of type T spawned on the active map that matches the predicate.</summary>
        public static IEnumerable<T> GetSpawned<T>(Func<T, bool> predicate = null) where T : Entity
            => Spawned.OfType<T>().Where(e => !e.IsDestroyed && e.IsSpawned && (predicate == null || predicate(e))).ToList();

        /// <summary>Items lying on the active map that match the predicate (this stand-in has no storage containers).</summary>
        public static IEnumerable<Item> GetSpawnedOrStoredItems(Func<Item, bool> predicate = null) => GetSpawned(predicate);

        /// <summary>The entities within radius (world units) of position.</summary>
        public static IEnumerable<T> Around<T>(IEnumerable<T> source, Vector3 position, float radius) where T : Entity
            => source.Where(e => e.PositionWorld.DistanceSquaredTo(position) <= radius * radius);

        /// <summary>The closest entity to position that passes the validator, or null.</summary>
        public static T Closest<T>(IEnumerable<T> source, Vector3 position, Func<T, bool> validator = null) where T : Entity
            => source.OrderBy(e => e.PositionWorld.DistanceSquaredTo(position)).FirstOrDefault(e => validator == null || validator(e));
    }

    /// <summary>Despawns and destroys asked for during a tick happen at its end (World.Tick flushes them).</summary>
    public static partial class EntitySpawner
    {
        private static readonly List<(Entity entity, bool destroy)> _pending = new();

        public static void DespawnDeferred(Entity entity) { if (entity != null) _pending.Add((entity, false)); }
        public static void DestroyDeferred(Entity entity) { if (entity != null) _pending.Add((entity, true)); }

        public static void FlushDeferred()
        {
            var now = _pending.ToList();
            _pending.Clear();
            foreach (var (e, destroy) in now)
            {
                if (destroy) { if (!e.IsDestroyed) e.Destroy(); }
                else if (e.IsSpawned) e.Despawn();
                ReservationManager.ForgetEntity(e);
            }
        }
    }
}
