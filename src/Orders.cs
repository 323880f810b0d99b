using Ascent.AI;
using Ascent.Entities;

namespace AshChains;

/// <summary>
/// Giving an agent a task with the guard flag up, so the queue watch can tell the mod's own orders
/// from everyone else's. The flag is set across <c>agent.Tasks.Enqueue</c> itself.
/// </summary>
internal static class Orders
{
    internal static bool Issuing { get; private set; }

    /// <summary>Enqueue <paramref name="t"/> for <paramref name="a"/> with the guard flag up. Returns the
    /// task in progress instead when the queue kept an equivalent one, otherwise <paramref name="t"/>.</summary>
    internal static Task Give(Agent a, Task t)
    {
        // With a null agent or task, nothing is queued and t is returned.
        if (a == null || t == null)
        {
            return t;
        }

        // The flag is raised only across Enqueue. The finally clears it even when Enqueue throws,
        // so later orders are not mistaken for the mod's.
        Issuing = true;
        try
        {
            a.Tasks.Enqueue(t, clearPrevious: true);
        }
        finally
        {
            Issuing = false;
        }

        // When the queue kept an equivalent running task, that one is returned so callers track
        // what actually runs.
        Task? active = a.ActiveTask;
        if (active != null && !ReferenceEquals(active, t))
        {
            try
            {
                if (active.IsEquivalent(t))
                {
                    return active;   // the queue handed the new one to the task in progress
                }
            }
            catch
            {
            }
        }

        return t;
    }
}
