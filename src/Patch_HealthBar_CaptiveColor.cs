using System.Reflection;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.UI;
using Godot;
using HarmonyLib;
namespace AshChains
{
    /// Health bar turns ORANGE for a captive (healthy = orange, not green).
    /// Re-applied AFTER vanilla UpdateBarColor, on its fillStyleBox.BgColor.
    [GamePatch(typeof(HealthBar), "UpdateBarColor")]
    static class Patch_HealthBar_CaptiveColor
    {
        static readonly FieldInfo TargetF  = AccessTools.Field(typeof(HealthBar), "target");
        static readonly FieldInfo FillF    = AccessTools.Field(typeof(HealthBar), "fillStyleBox");

        public static void Postfix(HealthBar __instance)
        {
            try
            {
                // Only a captive's bar is recoloured; any other target keeps the colour vanilla
                // just set, and a missing or non-flat fill box is left alone.
                if (TargetF.GetValue(__instance) is not Entity e || !CaptiveColor.IsCaptiveThing(e)) return;
                if (FillF.GetValue(__instance) is StyleBoxFlat fill) fill.BgColor = CaptiveColor.Orange;
            }
            catch { }
        }
    }
}
