// Stand-in for the game's AI: the tasks agents carry out (move, idle, eat, sleep, talk, execute,
// fight, pick up, equip, tend, lie incapacitated). Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Maps;
using Godot;
using PathEndBehavior = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace Ascent.AI
{
    /// <summary>Walk to a place, one tile per tick (every other tick when limping).</summary>
    public partial class TaskMove : Task
    {
        private readonly Vector3 destination;
        private readonly bool limping;
        private readonly bool exact;

        /// <param name="exact">Stand exactly on the destination; otherwise on it or, when it
        /// cannot be stood on, next to it.</param>
        public TaskMove(Agent agent, Vector3 destination, bool limping, bool exact = false) : base(agent)
        { this.destination = destination; this.limping = limping; this.exact = exact; }

        private PathEndBehavior EndAt => exact ? PathEndBehavior.ExactPosition : PathEndBehavior.CanStandOnTargetPosition;
        public override object Target => destination.ToMapSpace();

        public override bool CanComplete() => base.CanComplete() && Agent.PathFinder.IsPathReachable(destination, EndAt);

        public override IEnumerable<Toil> GetToils()
        {
            yield return new ToilMove(Agent, destination, EndAt, limping);
        }
    }

    /// <summary>Go to a tile and stand there for a number of ticks (0: done on arrival).</summary>
    public partial class TaskIdle : Task
    {
        private readonly Vector3I tile;
        private readonly int ticks;

        public TaskIdle(Agent agent, Vector3I tile, int ticks) : base(agent) { this.tile = tile; this.ticks = ticks; }

        public override object Target => tile;

        public override IEnumerable<Toil> GetToils()
        {
            if (Agent.PositionWorld.ToMapSpace() != tile)
                yield return new ToilMove(Agent, tile.ToWorldSpace(), PathEndBehavior.CanStandOnTargetPosition);
            if (ticks > 0) yield return new ToilWait(Agent, ticks);
        }
    }

    /// <summary>Lie where one fell while downed.</summary>
    public partial class TaskIncapacitated : Task
    {
        public TaskIncapacitated(Agent agent) : base(agent) { }

        public override IEnumerable<Toil> GetToils()
        {
            yield return new ToilIncapacitated(Agent);
        }
    }

    /// <summary>Eat a food item: reserve it, walk to it, pick up a portion, eat it.</summary>
    public partial class TaskEat : Task
    {
        private Item edible;
        private FailOnEntityUnreachable edibleUnreachable;
        private FailOnEntityReserved edibleReserved;
        private bool edibleEating;

        public TaskEat(Agent agent, Item edible) : base(agent)
        {
            this.edible = edible;
            edibleUnreachable = new FailOnEntityUnreachable(agent, edible, PathEndBehavior.Adjacent);
            edibleReserved = new FailOnEntityReserved(agent, edible);
            AddFailCondition(edibleUnreachable);
            AddFailCondition(edibleReserved);
        }

        public override object Target => edible;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Toil> GetToils() => EatToils();

        private IEnumerable<Toil> EatToils()
        {
            if (edible == null) yield break;
            if (Agent.Haul?.HauledItem != edible)
            {
                ReservationManager.ReserveFor(edible, Agent);
                yield return new ToilMove(Agent, edible.PositionWorld, PathEndBehavior.Adjacent);
                float nutrition = TaskUtility.NutritionOf(edible);
                int want = nutrition > 0f
                    ? Mathf.RoundToInt((1f - Agent.Needs.GetNormalizedValue(NeedDecOf.Food)) / nutrition)
                    : edible.StackCount;
                var onFloor = edible;
                yield return new ToilPickUpHaul(Agent, edible, Mathf.Clamp(want, 1, edible.StackCount));

                // From here on the task is about what the agent holds.
                RemoveFailCondition(edibleUnreachable);
                RemoveFailCondition(edibleReserved);
                ReservationManager.CleanReservationForAgent(onFloor, Agent);
                edible = Agent.Haul?.HauledItem;
                if (edible == null) yield break;
                edibleUnreachable = new FailOnEntityUnreachable(Agent, edible, PathEndBehavior.Adjacent);
                edibleReserved = new FailOnEntityReserved(Agent, edible);
                AddFailCondition(edibleUnreachable);
                AddFailCondition(edibleReserved);
            }
            edibleEating = true;
            yield return new ToilEat(Agent, edible, null);
        }

        protected override void OnEnded(bool succeeded)
        {
            if (edible == null || edible.IsDestroyed) return;
            ReservationManager.CleanReservationForAgent(edible, Agent);
            // An interrupted meal in hand is set down.
            if (Agent.Haul?.HauledItem == edible) Agent.Haul.StopHauling();
        }
    }

    /// <summary>Go to a bed and sleep in it until morning.</summary>
    public partial class TaskSleep : Task
    {
        private readonly Bed bed;

        public TaskSleep(Agent agent, Bed bed) : base(agent)
        {
            this.bed = bed;
            AddFailCondition(new FailOnEntityGone(bed));
            AddFailCondition(new FailOnEntityReserved(agent, bed));
        }

        public override object Target => bed;

        public override IEnumerable<Toil> GetToils()
        {
            if (bed == null) yield break;
            ReservationManager.ReserveFor(bed, Agent);
            yield return new ToilMove(Agent, bed.PositionWorld, PathEndBehavior.CanStandOnTargetPosition);
            yield return new ToilSleep(Agent, bed);
        }

        protected override void OnEnded(bool succeeded)
        {
            if (bed != null) ReservationManager.CleanReservationForAgent(bed, Agent);
            // Getting up: off the bed onto a free tile beside it.
            if (bed != null && Agent.PositionWorld.ToMapSpace() == bed.PositionWorld.ToMapSpace())
                Agent.MoveTo(TaskUtility.FreeTileNextTo(Agent.Map, bed.PositionWorld.ToMapSpace(), Agent).ToWorldSpace());
        }
    }

    /// <summary>Walk up to another human and talk with them.</summary>
    public partial class TaskTalk : Task
    {
        private readonly Human target;

        public TaskTalk(Agent agent, Human target) : base(agent)
        {
            this.target = target;
            AddFailCondition(new FailOnEntityGone(target));
            AddFailCondition(new FailOnEntityUnreachable(agent, target, PathEndBehavior.Adjacent));
        }

        public override object Target => target;

        public override IEnumerable<Toil> GetToils()
        {
            yield return new ToilMove(Agent, target, PathEndBehavior.Adjacent);
            yield return new ToilInteract(Agent, target);
        }
    }

    /// <summary>Walk up to a (downed or held) agent and kill them; a target who moves off is
    /// followed and the work goes on where it stopped.</summary>
    public partial class TaskExecute : Task
    {
        private readonly Agent target;

        public TaskExecute(Agent agent, Agent target) : base(agent)
        {
            this.target = target;
        }

        public override object Target => target;

        public override IEnumerable<Toil> GetToils()
        {
            var execute = new ToilExecute(Agent, target);
            while (!execute.Finished)
            {
                if (target == null || target.IsDestroyed || !target.IsSpawned) yield break;
                if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace()))
                    yield return new ToilMove(Agent, target, PathEndBehavior.Adjacent, stopWhenAdjacent: true);
                else
                    yield return execute;
            }
        }
    }

    /// <summary>Fight an agent until they are down, dead or gone: shoot from up to ShootRange
    /// tiles with a ranged weapon that has ammo, else close in and strike, again and again (the
    /// target may move).</summary>
    public partial class TaskFight : Task
    {
        public const float ShootRange = 12f;
        protected readonly Agent target;

        public TaskFight(Agent agent, Agent target) : base(agent)
        {
            this.target = target;
            AddFailCondition(new FailOnEntityGone(target));
        }

        public override object Target => target;

        public override IEnumerable<Toil> GetToils()
        {
            if (Agent.Combat != null) Agent.Combat.AttackTarget = target;
            while (target != null && !target.IsDestroyed && target.IsSpawned && !(target.Health?.IsDowned ?? true))
            {
                var gun = Agent.Inventory?.PrimaryWeapon;
                if (gun?.WeaponDec != null && gun.WeaponDec.IsRanged && gun.HasAmmoAvailable
                    && Agent.PositionWorld.DistanceTo(target.PositionWorld) <= ShootRange)
                    yield return new ToilShoot(Agent, target, gun);
                else if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace()))
                    yield return new ToilMove(Agent, target, PathEndBehavior.Adjacent, stopWhenAdjacent: true);
                else
                    yield return new ToilMeleeAttack(Agent, target);
            }
        }

        protected override void OnEnded(bool succeeded)
        {
            if (Agent.Combat != null && Agent.Combat.AttackTarget == target) Agent.Combat.AttackTarget = null;
        }
    }

    /// <summary>A melee attack on an agent: the same close-in-and-strike loop as a fight, with
    /// bare hands or a melee weapon only.</summary>
    public partial class TaskMeleeAttack : Task
    {
        private readonly Agent target;

        public TaskMeleeAttack(Agent agent, Agent target) : base(agent)
        {
            this.target = target;
            AddFailCondition(new FailOnEntityGone(target));
        }

        public override object Target => target;

        public override IEnumerable<Toil> GetToils()
        {
            while (target != null && !target.IsDestroyed && target.IsSpawned && !(target.Health?.IsDowned ?? true))
            {
                if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace()))
                    yield return new ToilMove(Agent, target, PathEndBehavior.Adjacent, stopWhenAdjacent: true);
                else
                    yield return new ToilMeleeAttack(Agent, target);
            }
        }
    }

    /// <summary>Walk to an item and put some of it into the inventory.</summary>
    public partial class TaskPickUp : Task
    {
        private readonly Item item;
        private readonly int count;

        public TaskPickUp(Agent agent, Item item, int count) : base(agent)
        {
            this.item = item;
            this.count = count;
            AddFailCondition(new FailOnEntityUnreachable(agent, item, PathEndBehavior.Adjacent));
            AddFailCondition(new FailOnEntityReserved(agent, item));
        }

        public override object Target => item;

        public override IEnumerable<Toil> GetToils()
        {
            ReservationManager.ReserveFor(item, Agent);
            yield return new ToilMove(Agent, item.PositionWorld, PathEndBehavior.Adjacent);
            yield return new ToilPickUp(Agent, item, count);
        }

        protected override void OnEnded(bool succeeded)
        {
            if (item != null) ReservationManager.CleanReservationForAgent(item, Agent);
        }
    }

    /// <summary>Walk to a weapon and take it up as the primary weapon.</summary>
    public partial class TaskEquipWeapon : Task
    {
        private readonly Weapon weapon;

        public TaskEquipWeapon(Agent agent, Weapon weapon) : base(agent)
        {
            this.weapon = weapon;
            AddFailCondition(new FailOnEntityUnreachable(agent, weapon, PathEndBehavior.Adjacent));
            AddFailCondition(new FailOnEntityReserved(agent, weapon));
        }

        public override object Target => weapon;

        public override IEnumerable<Toil> GetToils()
        {
            ReservationManager.ReserveFor(weapon, Agent);
            yield return new ToilMove(Agent, weapon.PositionWorld, PathEndBehavior.Adjacent);
            yield return new ToilEquip(Agent, weapon);
        }

        protected override void OnEnded(bool succeeded)
        {
            if (weapon != null) ReservationManager.CleanReservationForAgent(weapon, Agent);
        }
    }

    /// <summary>Walk to a wounded agent (or stay, for oneself) and tend their injuries.</summary>
    public partial class TaskTendInjuries : Task
    {
        private readonly Agent patient;

        public TaskTendInjuries(Agent agent, Agent patient) : base(agent)
        {
            this.patient = patient;
            AddFailCondition(new FailOnEntityGone(patient));
        }

        public override object Target => patient;

        public override IEnumerable<Toil> GetToils()
        {
            if (patient != Agent) yield return new ToilMove(Agent, patient, PathEndBehavior.Adjacent);
            yield return new ToilTend(Agent, patient);
        }
    }
}
