/*
 * Harmony patches that route executions of captives through CaptiveState. The DoWork prefix
 * records each execution tick and steps the captive off its bed while progress is zero. Once
 * facing is aligned and this tick would reach the kill point, it prepares the captive for the
 * vanilla kill. A second postfix strips the vanilla Execute buttons from context actions on
 * captive humans.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.UI;
using Godot;

namespace AshChains;

[GamePatch(typeof(ToilExecute), nameof(ToilExecute.DoWork))]
public static class Patch_ToilExecute {
    /// <summary>
    /// Progress mark that preparation anticipates. For example, progress 0.45 plus deltaTime 0.1
    /// gives 0.55, so preparation happens before this tick's work crosses 0.5.
    /// </summary>
    private const float KillAtProgress = 0.5f;
    private static readonly FieldInfo TargetF = AccessTools.Field(typeof(ToilExecute), "target");

    public static void Prefix(ToilExecute __instance, double deltaTime) {
        try {
            var executed = TargetF?.GetValue(__instance) as Agent;
            if (executed == null) return;
            if (!CaptiveState.IsCaptive(executed)) return;
            if (CaptiveState.IsSanctioned(executed)) return;

            CaptiveState.NoteExecution(executed);

            if (__instance.Progress == 0f) CaptiveState.StepOffBed(executed);

            if (__instance.IsFacingAligned
                && __instance.Progress + (float)deltaTime >= KillAtProgress) {
                CaptiveState.PrepareForVanillaExecute(executed);
            }
        }
        catch (System.Exception e) { ChainsMod.Log("[patch:ToilExecute] " + e.Message); }
    }
}

[GamePatch(typeof(TaskWorker_Attack), nameof(TaskWorker_Attack.GetContextActionsFor))]
public static class Patch_SuppressVanillaExecute {
    public static void Postfix(Entity target, ref IEnumerable<ButtonData> __result) {
        try {
            if (__result == null || !(target is Human h) || !CaptiveState.IsCaptive(h)) return;
            // Buttons with a null label are kept, and only labels beginning with "Execute " are
            // removed.
            __result = __result.Where(b => b.Label == null || !b.Label.StartsWith("Execute ")).ToList();
        }
        catch (System.Exception e) { ChainsMod.Log("[patch:SuppressExec] " + e.Message); }
    }
}
