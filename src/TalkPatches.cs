/*
 * Harmony patches that watch task queues and drop talk jobs aimed at captives. The Enqueue and
 * Insert prefixes report to CarryManager any task given to an agent while Orders.Issuing is down,
 * i.e. not issued through Orders.Give. Enqueue only counts when clearPrevious is set. The talk
 * postfix cancels any TaskTalk the worker found for a captive target.
 */
using System;
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshChains;

[GamePatch(typeof(TaskQueue), nameof(TaskQueue.Enqueue))]
internal static class Patch_TaskQueue_Enqueue
{
    static void Prefix(Task task, bool clearPrevious, Agent ___owner)
    {
        try
        {
            // Tasks the mod issues itself, and enqueues that keep the previous tasks, are ignored.
            if (!clearPrevious || task == null || Orders.Issuing || ___owner == null)
            {
                return;
            }

            CarryManager.NoteForeignOrder(___owner, task);
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[orders] enqueue watch failed: " + ex.Message);
        }
    }
}

[GamePatch(typeof(TaskQueue), nameof(TaskQueue.Insert))]
internal static class Patch_TaskQueue_Insert
{
    static void Prefix(Task task, Agent ___owner)
    {
        try
        {
            if (task == null || Orders.Issuing || ___owner == null)
            {
                return;
            }

            CarryManager.NoteForeignOrder(___owner, task);
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[orders] insert watch failed: " + ex.Message);
        }
    }
}

[GamePatch(typeof(TaskWorker_Talk), nameof(TaskWorker_Talk.TryGetTaskFor))]
public static class Patch_TaskWorkerTalk
{
    public static void Postfix(ref bool __result, ref Task? task)
    {
        try
        {
            if (!__result || task is not TaskTalk)
            {
                return;
            }

            Agent? target = TalkTarget(task);
            if (target == null || !CaptiveState.IsCaptive(target))
            {
                return;
            }

            // Clearing both makes the worker report that it found no talk task for this agent.
            task = null;
            __result = false;
        }
        catch (Exception ex)
        {
            ChainsMod.Log("[talk] TaskWorker_Talk postfix failed: " + ex.Message);
        }
    }

    /// <summary>The target of a TaskTalk, read off the game's own private field.</summary>
    public static Human? TargetOf(TaskTalk? t)
    {
        try
        {
            // Any exception while reading the field gives null.
            return t == null ? null : TargetRef(t);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Bound once, this reads TaskTalk's private "target" field directly.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<TaskTalk, Human> TargetRef =
        HarmonyLib.AccessTools.FieldRefAccess<TaskTalk, Human>("target");

    private static Agent? TalkTarget(Task t)
    {
        return TargetOf(t as TaskTalk);
    }
}
