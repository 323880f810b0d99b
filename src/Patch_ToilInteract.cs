/*
 * Takes over ToilInteract.DoWork when the target is a captive. Other targets, and ticks that leave
 * progress below 1.5 s, run the game's own method. Once progress reaches the threshold, the prefix
 * grants Speech experience and schedules the captive's next interaction. For wardens it also runs
 * a coercion session. It then reports the toil finished without running the original.
 */
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshChains;

[GamePatch(typeof(ToilInteract), nameof(ToilInteract.DoWork))]
public static class Patch_ToilInteract
{
    private const float TalkSeconds = 1.5f;

    /// <summary>
    /// ___Agent and ___target are the toil's private fields, supplied by Harmony. Returning true
    /// runs the original method and false skips it.
    /// </summary>
    public static bool Prefix(ToilInteract __instance, double deltaTime, ref bool __result,
        Agent ___Agent, Human ___target)
    {
        try
        {
            if (___target == null || !CaptiveState.IsCaptive(___target))
            {
                return true;
            }

            // Progress is only added here on the tick that crosses the threshold. On earlier ticks
            // the original method runs for that tick.
            if (__instance.Progress + (float)deltaTime < TalkSeconds)
            {
                return true;
            }

            __instance.Progress += (float)deltaTime;

            if (___Agent is Human warden)
            {
                warden.Skills.GrantExp(Ascent.Entities.SkillDecOf.Speech, 100f);

                var mode = CaptiveState.ModeOf(___target);
                int gap = mode == PrisonerMode.Interrogate || mode == PrisonerMode.Torture
                    ? ChainsTunables.HoursBetweenCoercions
                    : ChainsTunables.HoursBetweenVisits;
                // Next interaction is now plus gap hours, using the longer coercion gap for
                // Interrogate and Torture.
                ___target.NextInteractionTime = World.Active.Time.CurrentTime;
                ___target.NextInteractionTime.AddTime(0, gap, 0, 0);

                if (WardenWork.IsWarden(warden))
                {
                    var rec = CaptiveState.RecordOf(___target);
                    var report = Coercion.Session(warden, ___target, CaptiveState.ModeOf(___target), rec);
                    if (report != null)
                    {
                        ChainsMod.Log("[coerce] " + warden.Name?.ShortName + " " + report);
                    }
                }
            }

            __result = true;
            return false;
        }
        catch (System.Exception ex)
        {
            ChainsMod.Log("[talk] ToilInteract prefix failed: " + ex.Message);
            // A failure still ends the toil and skips the original.
            __result = true;
            return false;
        }
    }
}
