/*
 * Harmony postfixes recolour a captive's floating name plate and health-bar fill orange after the
 * game's own update. Each reads the widget's private target field by reflection and asks
 * CaptiveState whether that entity is held.
 */
using System.Reflection;
using Ascent.Entities;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshChains;

// A held captive reads orange on the floating name plates and the health bars. Guarded on
// CaptiveState.AnyCaptives so the per-frame cost is one bool check for colonies with no prisoners.

internal static class CaptiveColor
{
    internal static readonly Color Orange = new Color(0.95f, 0.5f, 0.05f, 1f);

    internal static bool IsCaptiveThing(Entity? t) => CaptiveState.AnyCaptives && t is Agent a && CaptiveState.IsCaptive(a);
}

// Floating name plate: recolor the caption text orange, keep its own alpha.
[GamePatch(typeof(NamePlate), "_Process")]
internal static class Patch_NamePlate_CaptiveColor
{
    private static readonly FieldInfo TargetF = AccessTools.Field(typeof(NamePlate), "target");

    public static void Postfix(NamePlate __instance)
    {
        try
        {
            // Hidden plates are skipped.
            if (!__instance.Visible) return;
            var t = TargetF.GetValue(__instance) as Entity;
            if (t == null || !CaptiveColor.IsCaptiveThing(t)) return;
            var c = CaptiveColor.Orange;
            c.A = __instance.Modulate.A;
            __instance.Modulate = c;
        }
        catch { }
    }
}

// Health bar fill: recolor when the tracked entity is a captive.
[GamePatch(typeof(HealthBar), "UpdateBarColor")]
internal static class Patch_HealthBar_CaptiveColor
{
    private static readonly FieldInfo TargetF   = AccessTools.Field(typeof(HealthBar), "target");
    private static readonly FieldInfo FillF     = AccessTools.Field(typeof(HealthBar), "fillStyleBox");

    public static void Postfix(HealthBar __instance)
    {
        try
        {
            var t = TargetF.GetValue(__instance) as Entity;
            if (t == null || !CaptiveColor.IsCaptiveThing(t)) return;
            // Only a flat style box fill is recoloured; any other kind is left as is. Because this
            // runs after UpdateBarColor, it overwrites the colour the game chose each time that
            // method runs.
            if (FillF.GetValue(__instance) is StyleBoxFlat fill) fill.BgColor = CaptiveColor.Orange;
        }
        catch { }
    }
}
