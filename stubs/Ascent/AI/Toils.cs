// Stand-in for the game's AI: the toils (single steps) tasks are made of. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using PathEndBehavior = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace Ascent.AI
{
    /// <summary>Walks one tile per tick along the pathfinder's path (every other tick when
    /// limping) to a place or to an entity that may move; the path is found again each step.</summary>
    public partial class ToilMove : Toil
    {
        private readonly Vector3 destination;
        private readonly Entity target;
        private readonly PathEndBehavior endBehavior;
        private readonly bool limping;
        private readonly bool stopWhenAdjacent;
        private int ticks;

        public ToilMove(Agent agent, Vector3 destination, PathEndBehavior endBehavior, bool limping = false) : base(agent)
        { this.destination = destination; this.endBehavior = endBehavior; this.limping = limping; }

        public ToilMove(Agent agent, Entity target, PathEndBehavior endBehavior, bool limping = false, bool stopWhenAdjacent = false)
            : base(agent)
        { this.target = target; this.endBehavior = endBehavior; this.limping = limping; this.stopWhenAdjacent = stopWhenAdjacent; }

        private Vector3 Goal => target != null ? target.PositionWorld : destination;

        public override bool DoWork(double deltaTime)
        {
            var map = Agent.Map;
            if (map == null) return Fail("no map");
            if (target != null && (target.IsDestroyed || !target.IsSpawned)) return Fail(target.ShortNameOrLabel + " is gone");
            var here = Agent.PositionWorld.ToMapSpace();
            var goal = Goal.ToMapSpace();
            if (stopWhenAdjacent && TaskUtility.IsNextTo(here, goal)) return true;
            if (limping && (ticks++ % 2) == 1) return false;
            var path = map.Pathfinder.GetFullPath(here, goal, endBehavior, Agent).pathMapSpace;
            if (path == null || path.Count == 0) return Fail("no path to " + goal);
            int i = 0;
            while (i < path.Count && path[i].X == here.X && path[i].Z == here.Z) i++;
            if (i >= path.Count) return true;
            Agent.MoveTo(path[i].ToWorldSpace());
            Progress += (float)deltaTime;
            return i == path.Count - 1 || (stopWhenAdjacent && TaskUtility.IsNextTo(path[i], goal));
        }
    }

    /// <summary>Stands still for a number of ticks.</summary>
    public partial class ToilWait : Toil
    {
        private int ticksLeft;
        public ToilWait(Agent agent, int ticks) : base(agent) { ticksLeft = ticks; }
        public override bool DoWork(double deltaTime)
        {
            Progress += (float)deltaTime;
            return --ticksLeft <= 0;
        }
    }

    /// <summary>Lies still while downed; done when the agent is back on their feet.</summary>
    public partial class ToilIncapacitated : Toil
    {
        public ToilIncapacitated(Agent agent) : base(agent) { }
        public override bool DoWork(double deltaTime)
        {
            Progress += (float)deltaTime;
            return !(Agent.Health?.IsDowned ?? false);
        }
    }

    /// <summary>Picks up part of a stack (or all of it) into the agent's hands.</summary>
    public partial class ToilPickUpHaul : Toil
    {
        private readonly Item item;
        private readonly int count;

        public ToilPickUpHaul(Agent agent, Item item, int count) : base(agent) { this.item = item; this.count = count; }

        public override bool DoWork(double deltaTime)
        {
            if (item == null || item.IsDestroyed || !item.IsSpawned) return Fail("nothing to pick up");
            if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), item.PositionWorld.ToMapSpace()))
                return Fail(item.ShortNameOrLabel + " is out of reach");
            if (Agent.Haul == null) return Fail("cannot carry");
            if (Agent.Haul.HauledItem != null) Agent.Haul.StopHauling();
            Agent.Haul.StartHauling(item, Math.Max(1, Math.Min(count, item.StackCount)));
            if (Agent.Haul.HauledItem == null) return Fail("pick-up produced nothing");
            return true;
        }
    }

    /// <summary>Puts part of a stack (or all of it) within reach into the agent's inventory.</summary>
    public partial class ToilPickUp : Toil
    {
        private readonly Item item;
        private readonly int count;

        public ToilPickUp(Agent agent, Item item, int count) : base(agent) { this.item = item; this.count = count; }

        public override bool DoWork(double deltaTime)
        {
            if (item == null || item.IsDestroyed || !item.IsSpawned) return Fail("nothing to pick up");
            if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), item.PositionWorld.ToMapSpace()))
                return Fail(item.ShortNameOrLabel + " is out of reach");
            if (Agent.Inventory == null) return Fail("cannot carry");
            Agent.Inventory.AddItem(item.SplitOff(Math.Max(1, Math.Min(count, item.StackCount))));
            return true;
        }
    }

    /// <summary>Eats a food item (held or within reach; seated on the chair, when given one): after
    /// EatMinutes the food need rises by the item's nutrition times its count and the item is used up.</summary>
    public partial class ToilEat : Toil
    {
        public const float EatMinutes = 1f;
        private readonly Item edible;
        private readonly StaticEntity chair;

        public ToilEat(Agent agent, Item edible, StaticEntity chair) : base(agent) { this.edible = edible; this.chair = chair; }

        public override bool DoWork(double deltaTime)
        {
            if (edible == null || edible.IsDestroyed) return Fail("the food is gone");
            bool held = Agent.Haul?.HauledItem == edible;
            if (!held && !TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), edible.PositionWorld.ToMapSpace()))
                return Fail("the food is out of reach");
            // With a chair: sit on it (meal in hand), facing its way.
            if (chair != null && held && Agent.PositionWorld.ToMapSpace() != chair.PositionWorld.ToMapSpace())
            { Agent.MoveTo(chair.PositionWorld); Agent.Rotate(chair.Rotation); }
            Progress += (float)deltaTime;
            if (Progress < EatMinutes) return false;
            float gain = TaskUtility.NutritionOf(edible) * edible.StackCount;
            Agent.Needs?.AddValue(NeedDecOf.Food, gain);
            edible.Destroy();
            if (held) Agent.Haul.StopHauling();
            return true;
        }
    }

    /// <summary>Talks with another human: an idle listener stops for the talk; after TalkMinutes the
    /// talker gains Speech experience and neither may start another talk for a few hours. The talk
    /// fails when the two drift more than two tiles apart.</summary>
    public partial class ToilInteract : Toil
    {
        public const float TalkMinutes = 3f;
        public const int HoursBetweenTalks = 3;
        private readonly Human target;
        private bool holding;

        public ToilInteract(Agent agent, Human target) : base(agent) { this.target = target; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoWork(double deltaTime)
        {
            if (target == null || target.IsDestroyed || !target.IsSpawned) return Fail("no one to talk to");
            var a = Agent.PositionWorld.ToMapSpace();
            var b = target.PositionWorld.ToMapSpace();
            if (Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Z - b.Z)) > 2) return Fail(target.ShortNameOrLabel + " walked off");
            if (!holding && (target.ActiveTask == null || target.ActiveTask is TaskIdle) && target.Tasks != null)
            {
                holding = true;
                int ticks = (int)Math.Ceiling((TalkMinutes - Progress) / Math.Max(1e-3, deltaTime)) + 1;
                target.Tasks.Insert(new TaskIdle(target, b, ticks));
            }
            Progress += (float)deltaTime;
            if (Progress < TalkMinutes) return false;
            if (Agent is Human talker) talker.Skills?.GrantExp(SkillDecOf.Speech, 50f);
            target.NextInteractionTime = World.Active.Time.CurrentTime;
            target.NextInteractionTime.AddTime(0, HoursBetweenTalks, 0, 0);
            if (Agent is Human self) self.NextInteractionTime = target.NextInteractionTime;
            return true;
        }
    }

    /// <summary>Kills a held agent: the executioner, next to them, turns to face them, works, and
    /// kills them at half progress; the toil is Finished at full progress. When the target is no
    /// longer next to the executioner the step ends unfinished (the task closes in again).</summary>
    public partial class ToilExecute : Toil
    {
        public const float KillAt = 0.5f;
        private readonly Agent target;
        private bool killed;

        public ToilExecute(Agent agent, Agent target) : base(agent) { this.target = target; }

        public bool Finished { get; private set; }
        private bool holding;

        /// <summary>The executioner stands next to the target and faces them (within about 20 degrees).</summary>
        public bool IsFacingAligned
        {
            get
            {
                if (target == null) return false;
                if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace())) return false;
                var d = target.PositionWorld - Agent.PositionWorld;
                if (MathF.Abs(d.X) < 1e-4f && MathF.Abs(d.Z) < 1e-4f) return true;
                float diff = MathF.Abs(MathF.IEEERemainder(Agent.Rotation.Y - MathF.Atan2(d.X, d.Z), 2f * MathF.PI));
                return diff < 0.35f;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoWork(double deltaTime)
        {
            if (target == null || target.IsDestroyed) return killed ? Finished = true : Fail("no one to execute");
            if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace())) return true;
            if (!IsFacingAligned)
            {
                var d = target.PositionWorld - Agent.PositionWorld;
                Agent.Rotate(new Vector3(0f, MathF.Atan2(d.X, d.Z), 0f));
                return false;
            }
            if (!holding && !(target.Health?.IsDowned ?? true) && target.Tasks != null)
            {
                // A victim on their feet is held still for the rest of the work.
                holding = true;
                int ticks = (int)Math.Ceiling((1f - Progress) / Math.Max(1e-3, deltaTime)) + 2;
                target.Tasks.Insert(new TaskIdle(target, target.PositionWorld.ToMapSpace(), ticks));
            }
            Progress += (float)deltaTime;
            if (!killed && Progress >= KillAt)
            {
                killed = true;
                target.Health?.Kill();
            }
            return Finished = Progress >= 1f;
        }
    }

    /// <summary>Lies in a bed and sleeps: the Rest need fills over HoursToFull hours times the
    /// bed's RestQuality (at least 0.3); done once rested in the day, or after 12 hours.</summary>
    public partial class ToilSleep : Toil
    {
        public const float HoursToFull = 6f;
        private readonly Bed bed;
        public ToilSleep(Agent agent, Bed bed) : base(agent) { this.bed = bed; }

        public override bool DoWork(double deltaTime)
        {
            if (bed == null || bed.IsDestroyed) return Fail("the bed is gone");
            if (Agent.PositionWorld.ToMapSpace() != bed.PositionWorld.ToMapSpace()) Agent.MoveTo(bed.PositionWorld);
            Progress += (float)deltaTime;
            float quality = Math.Max(0.3f, bed.Stats?.GetValue(StatDecOf.RestQuality) ?? 1f);
            Agent.Needs?.AddValue(NeedDecOf.Rest, (float)deltaTime / (HoursToFull * 60f) * quality);
            bool night = TaskWorker_Sleep.IsNight(World.Active?.Time?.CurrentHour ?? 12);
            bool rested = (Agent.Needs?.GetNormalizedValue(NeedDecOf.Rest) ?? 1f) >= 0.98f;
            return Progress >= 12 * 60f || (Progress >= 60f && rested && !night);
        }
    }

    /// <summary>One melee strike at an adjacent agent: a hit chance from the Melee skill, damage
    /// to the target's health, Melee experience; an attacked agent who is free fights back.</summary>
    public partial class ToilMeleeAttack : Toil
    {
        private readonly Agent target;

        public ToilMeleeAttack(Agent agent, Agent target) : base(agent) { this.target = target; }

        public override bool DoWork(double deltaTime)
        {
            if (target == null || target.IsDestroyed || !target.IsSpawned) return Fail("the target is gone");
            if (!TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), target.PositionWorld.ToMapSpace())) return true;
            Progress += (float)deltaTime;
            float skill = Agent.Skills?.GetLevel(SkillDecOf.Melee) ?? 0;
            var blade = Agent.Inventory?.PrimaryWeapon?.WeaponDec;
            if (blade != null && blade.IsRanged) blade = null;
            if (GD.Randf() < 0.6f + 0.02f * skill)
            {
                target.Health?.Damage(new DamageData
                {
                    Amount = (blade?.Damage ?? 4f) + 0.3f * skill,
                    Penetration = 10f,
                    Type = blade?.DamageType ?? Database<DamageTypeDec>.Get("Slashing"),
                    ReportLabel = "melee strike by " + Agent.ShortNameOrLabel,
                });
            }
            Agent.Skills?.GrantExp(SkillDecOf.Melee, 20f);
            FightBack();
            return true;
        }

        internal void FightBack() => FightBack(Agent, target);

        /// <summary>An attacked agent who is free to act turns on the attacker (ahead of what it
        /// was doing).</summary>
        internal static void FightBack(Agent attacker, Agent target)
        {
            if (target.IsDestroyed || (target.Health?.IsDowned ?? true) || target.Tasks == null) return;
            if ((target.Combat?.IsDrafted ?? false) || (target.Mental?.InMentalState ?? false)) return;
            var t = target.ActiveTask;
            if ((t is TaskFight || t is TaskMeleeAttack) && Equals(t.Target, attacker)) return;
            target.Tasks.Insert(new TaskFight(target, attacker));
        }
    }

    /// <summary>One shot with a ranged weapon: uses up one round of its ammo (inventory first, then
    /// hands); hit chance falls with distance; damage is the weapon's.</summary>
    public partial class ToilShoot : Toil
    {
        private readonly Agent target;
        private readonly Weapon gun;

        public ToilShoot(Agent agent, Agent target, Weapon gun) : base(agent) { this.target = target; this.gun = gun; }

        public override bool DoWork(double deltaTime)
        {
            if (target == null || target.IsDestroyed || !target.IsSpawned) return Fail("the target is gone");
            var dec = gun?.WeaponDec;
            if (dec == null || !dec.IsRanged || !TakeRound(dec.Ammo)) return true;
            Progress += (float)deltaTime;
            float distance = Agent.PositionWorld.DistanceTo(target.PositionWorld);
            if (GD.Randf() < Math.Clamp(0.9f - 0.04f * distance, 0.2f, 0.9f))
                target.Health?.Damage(new DamageData
                {
                    Amount = dec.Damage,
                    Penetration = 30f,
                    Type = dec.DamageType ?? Database<DamageTypeDec>.Get("Slashing"),
                    ReportLabel = "shot by " + Agent.ShortNameOrLabel,
                });
            ToilMeleeAttack.FightBack(Agent, target);
            return true;
        }

        private bool TakeRound(AmmoDec ammo)
        {
            var stack = Agent.Inventory?.Items.FirstOrDefault(i => ReferenceEquals(i.Dec, ammo) && i.StackCount > 0);
            if (stack != null)
            {
                if (stack.StackCount > 1) stack.StackCount--;
                else Agent.Inventory.TryDropItem(stack, 1, out _, false, false);
                return true;
            }
            var held = Agent.Haul?.HauledItem;
            if (held == null || !ReferenceEquals(held.Dec, ammo) || held.StackCount <= 0) return false;
            if (held.StackCount > 1) held.StackCount--;
            else { held.Destroy(); Agent.Haul.StopHauling(); }
            return true;
        }
    }

    /// <summary>Takes up a weapon within reach as the primary weapon.</summary>
    public partial class ToilEquip : Toil
    {
        private readonly Weapon weapon;
        public ToilEquip(Agent agent, Weapon weapon) : base(agent) { this.weapon = weapon; }

        public override bool DoWork(double deltaTime)
        {
            if (weapon == null || weapon.IsDestroyed) return Fail("the weapon is gone");
            if (weapon.IsSpawned && !TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), weapon.PositionWorld.ToMapSpace()))
                return Fail(weapon.ShortNameOrLabel + " is out of reach");
            if (Agent.Inventory == null) return Fail("cannot hold a weapon");
            return Agent.Inventory.TryEquipWeapon(weapon, WeaponSlot.Primary, true) ? true : Fail("could not take up " + weapon.ShortNameOrLabel);
        }
    }

    /// <summary>Tends a patient's injuries: after TendMinutes their bleeding is tended.</summary>
    public partial class ToilTend : Toil
    {
        public const float TendMinutes = 2f;
        private readonly Agent patient;
        private bool holding;
        public ToilTend(Agent agent, Agent patient) : base(agent) { this.patient = patient; }

        public override bool DoWork(double deltaTime)
        {
            if (patient == null || patient.IsDestroyed) return Fail("no patient");
            if (patient != Agent && !TaskUtility.IsNextTo(Agent.PositionWorld.ToMapSpace(), patient.PositionWorld.ToMapSpace()))
                return Fail("the patient is out of reach");
            if (!holding && patient != Agent && !(patient.Health?.IsDowned ?? true) && patient.Tasks != null)
            {
                // A patient on their feet keeps still while being tended.
                holding = true;
                int ticks = (int)Math.Ceiling((TendMinutes - Progress) / Math.Max(1e-3, deltaTime)) + 1;
                patient.Tasks.Insert(new TaskIdle(patient, patient.PositionWorld.ToMapSpace(), ticks));
            }
            Progress += (float)deltaTime;
            if (Progress < TendMinutes) return false;
            (patient.Health as ComplexHealthTracker)?.TendAll();
            return true;
        }
    }
}
