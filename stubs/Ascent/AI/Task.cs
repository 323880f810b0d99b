// Stand-in for the game's AI: the task base, toil base and fail conditions. Not the real game.
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using PathEndBehavior = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace Ascent.AI
{
    /// <summary>A job an agent carries out: a lazy list of toils run one after the other, one
    /// DoWork call per tick, ended early when a fail condition holds.</summary>
    public abstract partial class Task
    {
        /// <summary>The agent doing the task.</summary>
        public Agent Agent;
        private List<FailCondition> failConditions = new List<FailCondition>();
        private IEnumerator<Toil> toils;
        private bool started;

        public Toil CurrentToil { get; private set; }
        public bool IsEnded { get; private set; }
        public bool Succeeded { get; private set; }
        /// <summary>Why the task failed, when it did.</summary>
        public string FailReason { get; private set; }

        protected Task(Agent agent) { Agent = agent; }

        public abstract IEnumerable<Toil> GetToils();

        public void AddFailCondition(FailCondition condition)
        {
            if (condition != null && !failConditions.Contains(condition)) failConditions.Add(condition);
        }

        public void RemoveFailCondition(FailCondition condition) => failConditions.Remove(condition);

        /// <summary>Same kind of task aimed at the same thing.</summary>
        public virtual bool IsEquivalent(Task other) =>
            other != null && other.GetType() == GetType() && other.Agent == Agent && Equals(other.Target, Target);

        /// <summary>What the task is aimed at (entity or tile), for equivalence and display.</summary>
        public virtual object Target => null;

        /// <summary>Whether the task can be done from where the agent stands now.</summary>
        public virtual bool CanComplete() => Agent != null && !Agent.IsDestroyed && Agent.IsSpawned;

        /// <summary>Runs one tick of the task; true once it has ended (done or failed).</summary>
        internal bool Step(double deltaTime)
        {
            if (IsEnded) return true;
            if (!started)
            {
                started = true;
                toils = GetToils()?.GetEnumerator();
                if (!NextToil()) { End(true, null); return true; }
            }
            foreach (var fc in failConditions.ToArray())
            {
                if (fc.ShouldFail()) { End(false, fc.Describe()); return true; }
            }
            bool done = CurrentToil.DoWork(deltaTime);
            if (CurrentToil.Failed) { End(false, CurrentToil.FailReason ?? CurrentToil.GetType().Name + " failed"); return true; }
            if (done && !NextToil()) { End(true, null); return true; }
            return IsEnded;
        }

        private bool NextToil()
        {
            CurrentToil = null;
            while (toils != null && toils.MoveNext())
            {
                if (toils.Current == null) continue;
                CurrentToil = toils.Current;
                CurrentToil.Task = this;
                return true;
            }
            return false;
        }

        /// <summary>Ends the task (when interrupted too), letting it clean up once.</summary>
        internal void End(bool succeeded, string reason)
        {
            if (IsEnded) return;
            IsEnded = true;
            Succeeded = succeeded;
            FailReason = reason;
            try { CurrentToil?.OnEnd(); } catch { }
            try { OnEnded(succeeded); } catch { }
            try { toils?.Dispose(); } catch { }
        }

        /// <summary>A fresh copy of this task that starts again from its first toil.</summary>
        internal Task Restarted()
        {
            var t = (Task)MemberwiseClone();
            t.failConditions = new List<FailCondition>(failConditions);
            t.toils = null; t.started = false; t.CurrentToil = null;
            t.IsEnded = false; t.Succeeded = false; t.FailReason = null;
            return t;
        }

        /// <summary>Clean-up when the task ends, done or not.</summary>
        protected virtual void OnEnded(bool succeeded) { }

        public override string ToString() => GetType().Name + (Target is Entity e ? " " + e.ShortNameOrLabel : "");
    }

    /// <summary>One step of a task. DoWork runs once per tick and says when the step is done.</summary>
    public abstract partial class Toil
    {
        /// <summary>The agent doing the toil.</summary>
        public Agent Agent;
        public Task Task;
        /// <summary>Work done so far, in game minutes of work.</summary>
        public float Progress { get; set; }
        public bool Failed { get; protected set; }
        public string FailReason { get; protected set; }

        protected Toil(Agent agent) { Agent = agent; }

        /// <summary>One tick of work (deltaTime in game minutes); true when the toil is done.</summary>
        public abstract bool DoWork(double deltaTime);

        public virtual void OnEnd() { }

        protected bool Fail(string reason) { Failed = true; FailReason = reason; return false; }
    }

    /// <summary>A condition that ends its task as failed when it holds.</summary>
    public abstract partial class FailCondition
    {
        public abstract bool ShouldFail();
        public virtual string Describe() => GetType().Name;
    }

    /// <summary>Fails when the entity is gone or the agent can no longer reach it (something the
    /// agent hauls itself counts as reachable).</summary>
    public partial class FailOnEntityUnreachable : FailCondition
    {
        private readonly Agent agent;
        private readonly Entity entity;
        private readonly PathEndBehavior endBehavior;

        public FailOnEntityUnreachable(Agent agent, Entity entity, PathEndBehavior endBehavior)
        { this.agent = agent; this.entity = entity; this.endBehavior = endBehavior; }

        public override bool ShouldFail()
        {
            if (entity == null || entity.IsDestroyed) return true;
            if (agent?.Haul != null && ReferenceEquals(agent.Haul.HauledItem, entity)) return false;
            if (!entity.IsSpawned) return true;
            return !agent.PathFinder.IsPathReachable(entity.PositionWorld, endBehavior);
        }

        public override string Describe() => (entity?.ShortNameOrLabel ?? "target") + " is unreachable";
    }

    /// <summary>Fails when another agent holds a reservation on the entity and its current task is
    /// aimed at it (a reservation kept for someone who is not using it does not count).</summary>
    public partial class FailOnEntityReserved : FailCondition
    {
        private readonly Agent agent;
        private readonly Entity entity;

        public FailOnEntityReserved(Agent agent, Entity entity) { this.agent = agent; this.entity = entity; }

        public override bool ShouldFail()
        {
            if (entity == null || !ReservationManager.IsReservedBySomeoneElse(entity, agent)) return false;
            var other = ReservationManager.ReservedBy(entity)?.ActiveTask;
            return other != null && !other.IsEnded && Equals(other.Target, entity);
        }

        public override string Describe() => (entity?.ShortNameOrLabel ?? "target") + " is reserved by someone else";
    }

    /// <summary>Fails when the entity was destroyed or left the map.</summary>
    public partial class FailOnEntityGone : FailCondition
    {
        private readonly Entity entity;
        public FailOnEntityGone(Entity entity) { this.entity = entity; }
        public override bool ShouldFail() => entity == null || entity.IsDestroyed || !entity.IsSpawned;
        public override string Describe() => (entity?.ShortNameOrLabel ?? "target") + " is gone";
    }
}
