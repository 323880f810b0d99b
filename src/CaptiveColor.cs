using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshChains;

internal static class CaptiveColor {
    // Golden-orange.
    internal static readonly Color Orange = new Color(0.95f, 0.5f, 0.05f, 1f);

    /// <summary>
    /// AnyCaptives is checked first so frames with no captives skip the set lookup.
    /// </summary>
    internal static bool IsCaptiveThing(Entity t) =>
        CaptiveState.AnyCaptives && t is Agent ag && CaptiveState.IsCaptive(ag);
}

[GamePatch(typeof(NamePlate), "_Process")]
internal static class Patch_NamePlate_CaptiveColor {
    private static readonly FieldInfo TargetF = AccessTools.Field(typeof(NamePlate), "target");
    /// <summary>
    /// Runs after each _Process, overriding the colour the plate set that frame.
    /// </summary>
    public static void Postfix(NamePlate __instance) {
        try {
            if (!__instance.Visible) return;
            // Any error, including a missing field, is swallowed and the plate keeps its colour.
            var target = TargetF.GetValue(__instance) as Entity;
            if (target == null || !CaptiveColor.IsCaptiveThing(target)) return;
            var c = CaptiveColor.Orange;
            c.A = __instance.Modulate.A;          // keep the current alpha
            __instance.Modulate = c;
        }
        catch {}
    }
}
