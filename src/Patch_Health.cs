/*
 * Harmony patches that keep captives alive and downed. The Kill prefix skips the original Kill for
 * any tracker whose OwnerOf resolves an agent, unless CaptiveState already sanctions that agent or
 * the body has fully bled out, in which case the bleed-out is sanctioned first. The Kill postfix
 * then purges sanctioned owners. The IsDowned getter postfix only ever turns false into true,
 * while the owner is still incapacitated or being carried. Each patch falls back to vanilla
 * behavior when it catches an exception.
 */
using HarmonyLib;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Engine;

namespace AshChains;

[GamePatch(typeof(HealthTracker), nameof(HealthTracker.Kill))]
public static class Patch_Health_Kill {
    /// <summary>
    /// __state carries the owner from the prefix to the postfix, so Purge runs only after the
    /// original Kill has actually executed.
    /// </summary>
    public static bool Prefix(HealthTracker __instance, out Agent __state) {
        __state = null;
        try {
            if (!CaptiveState.AnyCaptives) return true;
            var owner = CaptiveState.OwnerOf(__instance);
            if (owner == null) return true;
            __state = owner;
            if (CaptiveState.IsSanctioned(owner)) return true;
            if (IsBleedingOut(__instance)) {
                CaptiveState.SanctionBleedout(owner);
                return true;
            }
            // Returning false skips the original Kill, so an unsanctioned captive who is not bled
            // out survives.
            return false;
        } catch (System.Exception e) { ChainsMod.Log("[patch:Kill] " + e.Message); }
        return true;
    }

    private static bool IsBleedingOut(HealthTracker ht) {
        try { return ht is ComplexHealthTracker c && c.BloodLoss >= 1f; }
        catch { return false; }
    }

    public static void Postfix(Agent __state) {
        try { if (__state != null && CaptiveState.IsSanctioned(__state)) CaptiveState.Purge(__state); }
        catch (System.Exception e) { ChainsMod.Log("[patch:Kill:post] " + e.Message); }
    }
}

[GamePatch(typeof(ComplexHealthTracker), nameof(ComplexHealthTracker.IsDowned), GamePatchKind.Getter)]
public static class Patch_Health_IsDowned {
    public static void Postfix(ComplexHealthTracker __instance, ref bool __result) {
        try {
            if (__result) return;
            if (!CaptiveState.AnyCaptives) return;
            var owner = CaptiveState.OwnerOf(__instance);
            if (owner == null) return;
            if (CaptiveState.StillIncapacitated(owner, __instance) || CarryManager.IsCarrying(owner))
                __result = true;
        }
        catch (System.Exception e) { ChainsMod.Log("[patch:IsDowned] " + e.Message); }
    }
}
