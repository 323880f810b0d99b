// Stand-in for the game's AI: an agent's task queue and task loop. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;

namespace Ascent.AI
{
    /// <summary>An agent's active task plus the tasks queued after it. Tick runs the active task
    /// one toil step; an idle agent asks its behaviour tree (which takes queued tasks first).</summary>
    public partial class TaskQueue
    {
        private readonly Agent owner;
        private readonly List<Task> queue = new List<Task>();

        public TaskQueue(Agent owner) { this.owner = owner; }

        /// <summary>The task being carried out, or null when idle.</summary>
        public Task Active { get; private set; }


        /// <summary>Work time per tick handed to toils, in game minutes.</summary>
        public static double TickDelta => World.SecondsPerTick / 60.0;

        /// <summary>Adds a task. With clearPrevious the queue is emptied and the task replaces the
        /// active one at once, unless the active task is equivalent (then that one carries on).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enqueue(Task task, bool clearPrevious = false)
        {
            if (task == null) return;
            if (!clearPrevious)
            {
                queue.Add(task);
                return;
            }
            ClearQueue();
            if (Active != null && !Active.IsEnded && Active.IsEquivalent(task)) return;
            Interrupt();
            Active = task;
        }

        /// <summary>Puts a task in front: it becomes active now, and the interrupted task is
        /// queued again right behind it (it restarts from its first toil).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(Task task)
        {
            if (task == null) return;
            var previous = Active;
            if (previous != null && !previous.IsEnded)
            {
                previous.End(false, "interrupted");
                var again = previous.Restarted();
                if (again != null) queue.Insert(0, again);
            }
            Active = task;
        }

        /// <summary>Takes the first queued task.</summary>
        public bool TryDequeue(ref Task task)
        {
            while (queue.Count > 0)
            {
                var t = queue[0];
                queue.RemoveAt(0);
                if (t == null || t.IsEnded) continue;
                task = t;
                return true;
            }
            return false;
        }

        /// <summary>Ends the active task and forgets the queued ones.</summary>
        public void Clear()
        {
            ClearQueue();
            Interrupt();
        }

        /// <summary>Ends the active task only; the agent picks its next task on its next tick.</summary>
        public void StopCurrent() => Interrupt();

        /// <summary>Drops the active task and picks a new one right away.</summary>
        public void Refresh()
        {
            Interrupt();
            Decide();
        }

        private void ClearQueue()
        {
            foreach (var t in queue) t?.End(false, "cleared");
            queue.Clear();
        }

        private void Interrupt()
        {
            Active?.End(false, "interrupted");
            Active = null;
        }

        private void Decide()
        {
            if (owner == null || owner.IsDestroyed || !owner.IsSpawned) return;
            Task task = null;
            var tree = BehaviorTreeDec.For(owner);
            bool got = tree != null ? tree.TryGetTaskFor(owner, out task) : TryDequeue(ref task);
            if (got && task != null) Active = task;
        }

        /// <summary>One tick of the agent's AI: pick a task when idle, then run one toil step.</summary>
        public void Tick()
        {
            if (owner == null || owner.IsDestroyed || !owner.IsSpawned) return;
            if (Active != null && Active.IsEnded) Active = null;
            Task task = null;
            try
            {
                if (Active == null) Decide();
                task = Active;
                if (task == null) return;
                if (task.Step(TickDelta) && ReferenceEquals(Active, task)) Active = null;
            }
            catch (Exception ex)
            {
                // A broken task is dropped (and reported) rather than stopping the game.
                Console.Error.WriteLine($"[ai] {owner.ShortNameOrLabel}: {task?.ToString() ?? "deciding"} failed: {ex.Message}");
                task?.End(false, "error: " + ex.Message);
                if (ReferenceEquals(Active, task)) Active = null;
            }
        }
    }
}
