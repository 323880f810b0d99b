/*
 * Builds the mod's runtime decs through one entry point, EnsureAll, which the InitializeDecs
 * postfix calls with a label that prefixes each log line.
 */
using System;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Generation;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using HarmonyLib;
using Dec;

namespace AshChains;

internal static class RuntimeDecs
{
    /// <summary>
    /// The dec calls run in order, and an exception skips the remaining ones and is logged with the
    /// label.
    /// </summary>
    internal static void EnsureAll(string why)
    {
        try
        {
            // Without the captive faction none of the other decs are made, and only a warning is
            // logged.
            if (CaptiveFaction.Get() == null)
            {
                ChainsMod.Log($"[decs] ({why}) ★ captive faction NOT ready — a save with captives will fail to load");
                return;
            }
            WardenWork.Ensure();
            MalnutritionDamage.Get();
            TortureDamage.Get();
            PrisonAlerts.Ensure();
            // The hostile dec is made only in a dev session.
            if (ChainsMod.IsDevSession)
                CaptiveDevCommands.EnsureHostileDec();
            ChainsMod.Log($"[decs] ({why}) runtime decs ready");
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[decs] ({why}) failed: {ex.Message}");
        }
    }
}

/// <summary>
/// Creates the mod's runtime decs right after the game initializes its decs, so they exist
/// before any save is loaded.
/// </summary>
[GamePatch(typeof(ArchitectUtility), nameof(ArchitectUtility.InitializeDecs))]
internal static class DecsReadyPatch
{
    static void Postfix()
    {
        try
        {
            RuntimeDecs.EnsureAll("decs-ready");
        }
        catch (Exception ex)
        {
            ChainsMod.Log($"[decs] InitializeDecs postfix failed: {ex.Message}");
        }
    }
}
