// Stand-in for the game's reservations: one agent may claim an entity so others leave it. Not the real game.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;

namespace Ascent.Maps
{
    public static partial class ReservationManager
    {
        private static readonly Dictionary<Entity, Agent> _by = new();

        public static void ReserveFor(Entity target, Agent agent) { if (target != null && agent != null) _by[target] = agent; }
        public static Agent ReservedBy(Entity target) => target != null && _by.TryGetValue(target, out var a) ? a : null;


        /// <summary>Reserved by a live agent other than agent.</summary>
        public static bool IsReservedBySomeoneElse(Entity target, Agent agent)
        {
            var by = ReservedBy(target);
            if (by == null) return false;
            if (by.IsDestroyed || !by.IsSpawned) { _by.Remove(target); return false; }
            return by != agent;
        }

        /// <summary>Reserved by an agent of that faction.</summary>
        public static bool IsReservedBy(Entity target, FactionDec faction) => ReservedBy(target)?.Faction == faction && faction != null;

        /// <summary>Drops agent's reservation of target (another agent's stays).</summary>
        public static void CleanReservationForAgent(Entity target, Agent agent)
        {
            if (target != null && _by.TryGetValue(target, out var a) && a == agent) _by.Remove(target);
        }

        /// <summary>Drops every reservation agent holds.</summary>
        public static void CleanAllReservationsFor(Agent agent)
        {
            foreach (var k in _by.Where(kv => kv.Value == agent).Select(kv => kv.Key).ToList()) _by.Remove(k);
        }

        internal static void ForgetEntity(Entity e)
        {
            _by.Remove(e);
            if (e is Agent a) CleanAllReservationsFor(a);
        }

        internal static void Clear() => _by.Clear();
    }
}
