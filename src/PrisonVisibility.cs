using System;
using System.Runtime.CompilerServices;
using Ascent;
using Ascent.Entities;
using Ascent.Managers;
using Ascent.Maps;
using Ascent.Maps.Generation;
using Ascent.Worlds;
using Godot;
using HarmonyLib;
using RenriMex.NativeKit;

namespace AshChains
{
    /// <summary>
    /// Ties captives into the map's fog of war by registering them as vision casters,
    /// and removing them again when they leave.
    /// </summary>
    internal static class PrisonVisibility
    {
        /// <summary>
        /// Register a spawned captive that has a SightComponent as a vision caster on its map.
        /// </summary>
        public static void Register(Agent a)
        {
            try
            {
                // An unspawned agent or one without a map has no fog-of-war state to join.
                if (a == null || !a.IsSpawned || a.Map == null)
                    return;
                // Only agents with a SightComponent can cast vision.
                if (!a.HasComponent<SightComponent>())
                    return;
                a.Map.FogOfWar.RegisterVisionCaster(a);
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[fog] register vision caster failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The counterpart: removes an agent from the map's vision casters.
        /// </summary>
        public static void Unregister(Agent a)
        {
            try
            {
                // Unlike Register, this doesn't need the agent spawned, so a despawning agent can
                // still be removed.
                if (a == null || a.Map == null)
                    return;
                if (!a.HasComponent<SightComponent>())
                    return;
                a.Map.FogOfWar.UnregisterVisionCaster(a);
            }
            catch
            {
            }
        }
    }
}
