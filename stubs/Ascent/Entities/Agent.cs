// Stand-in for the game's agents (people): faction, needs, skills, traits, mental state, combat
// state, the per-tick update. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public enum Gender { Male, Female }

    /// <summary>An entity that acts: it has a mind (task queue), a body (complex health) and a faction.</summary>
    public partial class Agent : Entity
    {
        public AgentName Name { get; set; }
        public Gender Gender { get; set; }
        public FactionDec Faction { get; set; }
        public AgentGroup Group { get; set; }
        public TaskQueue Tasks { get; }
        public NeedsTracker Needs { get; }
        public SkillTracker Skills { get; }
        public MentalStateTracker Mental { get; }
        public CombatTracker Combat { get; }
        public HaulTracker Haul { get; }
        public Inventory Inventory { get; }
        public Ascent.Maps.Pathfinder.AgentPathFinder PathFinder { get; }
        public NamePlate NamePlate { get; }
        public HealthBar HealthBar { get; }

        public Agent(EntityDec dec) : base(dec)
        {
            Health = new ComplexHealthTracker(this);
            Tasks = new TaskQueue(this);
            Needs = new NeedsTracker();
            Skills = new SkillTracker();
            Mental = new MentalStateTracker(this);
            Combat = new CombatTracker(this);
            Haul = new HaulTracker(this);
            Inventory = new Inventory(this);
            PathFinder = new Ascent.Maps.Pathfinder.AgentPathFinder(this);
            AddComponent(new SightComponent());
            Renderer = new RigRenderer(this);
            NamePlate = new NamePlate(this);
            HealthBar = new HealthBar(this);
        }

        public override string ShortNameOrLabel => Name?.ShortName ?? Label;

        public Task ActiveTask => Tasks.Active;
        public void ClearAllTasks() => Tasks.Clear();
        public void RefreshActiveTask() => Tasks.Refresh();
        private void StopCurrentTask() => Tasks.StopCurrent();

        /// <summary>Switches faction; a player agent is a vision caster in its map's fog of war.</summary>
        public virtual void ChangeFaction(FactionDec faction)
        {
            if (faction == Faction) return;
            bool wasPlayer = Faction == FactionDecOf.Player;
            Faction = faction;
            if (Map != null && HasComponent<SightComponent>())
            {
                if (wasPlayer && faction != FactionDecOf.Player) Map.FogOfWar.UnregisterVisionCaster(this);
                if (!wasPlayer && faction == FactionDecOf.Player) Map.FogOfWar.RegisterVisionCaster(this);
            }
        }

        protected override void OnSpawned()
        {
            Spawning.Spawned(this);
            if (Faction == FactionDecOf.Player && HasComponent<SightComponent>()) Map.FogOfWar.RegisterVisionCaster(this);
        }

        protected override void OnDespawning()
        {
            Map.FogOfWar.UnregisterVisionCaster(this);
            Group?.RemoveAgent(this);
        }

        /// <summary>One game tick (World.SecondsPerTick): body and needs over time, then the mind,
        /// then the visuals (rig, name plate, health bar).</summary>
        public void Tick()
        {
            if (IsDestroyed || !IsSpawned) return;
            float dt = World.SecondsPerTick;
            (Health as ComplexHealthTracker)?.Tick(dt);
            if (IsDestroyed || !IsSpawned) return;
            Needs.Tick(dt);
            Mental.Tick();
            if (!(Mental.InMentalState && Mental.CurrentState.StopsActivity)) Tasks.Tick();
            if (IsDestroyed || !IsSpawned) return;
            (Renderer as RigRenderer)?.OnUpdate(dt);
            NamePlate._Process(dt);
            HealthBar.UpdateBarColor();
        }

        /// <summary>Called by HealthTracker.Kill: the body stops acting and leaves the map.</summary>
        internal virtual void OnKilled()
        {
            Tasks.Clear();
            Haul.StopHauling();
            foreach (var w in new[] { Inventory.PrimaryWeapon, Inventory.SecondaryWeapon })
                if (w != null) Inventory.TryDropItem(w, 1, out _, true, false);
            Combat.AttackTarget = null;
            Destroy();
        }
    }

    /// <summary>A person.</summary>
    public partial class Human : Agent
    {
        public ArchetypeDec Archetype { get; set; }
        public Appearance Appearance { get; set; }
        public TraitTracker Traits { get; } = new();
        public WorkPriorities Priorities { get; private set; }
        /// <summary>Earliest time another agent may start a social interaction with this one.</summary>
        public GameTime NextInteractionTime;

        public Human(EntityDec dec) : base(dec) { InitializeDefaultWorkPriorities(); }

        /// <summary>Sets every work category to its default priority (called for each new person and
        /// again when one joins the player).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeDefaultWorkPriorities()
        {
            Priorities ??= new WorkPriorities();
            Priorities.InitializeDefaults();
        }

        public override void ChangeFaction(FactionDec faction)
        {
            bool joins = faction == FactionDecOf.Player && Faction != FactionDecOf.Player;
            base.ChangeFaction(faction);
            if (joins) InitializeDefaultWorkPriorities();
        }
    }

    public partial class Appearance
    {
        public HairStyleDec HairStyle;
        public Color HairColor, SkinColor;
    }

    /// <summary>Agents that arrived and act together (a raid party).</summary>
    public partial class AgentGroup
    {
        public readonly List<Agent> Agents = new();
        public void AddAgent(Agent a) { if (a == null || Agents.Contains(a)) return; a.Group?.RemoveAgent(a); Agents.Add(a); a.Group = this; }
        public void RemoveAgent(Agent a) { if (Agents.Remove(a) && a.Group == this) a.Group = null; }
    }

    /// <summary>Needs as normalized values 0..1 (1 = fully satisfied); each falls by its dec's rate.</summary>
    public partial class NeedsTracker
    {
        private readonly Dictionary<NeedDec, float> values = new();

        public float GetNormalizedValue(NeedDec need) => need == null ? 0f : values.TryGetValue(need, out var v) ? v : 1f;
        public void SetNormalizedValue(NeedDec need, float value) { if (need != null) values[need] = Math.Clamp(value, 0f, 1f); }
        public void AddValue(NeedDec need, float amount) => SetNormalizedValue(need, GetNormalizedValue(need) + amount);
        public IEnumerable<NeedDec> Tracked => values.Keys;

        public void Tick(float seconds)
        {
            foreach (var need in Dec.Database<NeedDec>.List)
                if (need.FallPerDay > 0f) AddValue(need, -need.FallPerDay * seconds / 86400f);
        }
    }

    /// <summary>Skill experience; a level is every 1000 experience, up to 20.</summary>
    public partial class SkillTracker
    {
        public const float ExpPerLevel = 1000f;
        private readonly Dictionary<SkillDec, float> exp = new();

        public float GetExp(SkillDec skill) => skill != null && exp.TryGetValue(skill, out var e) ? e : 0f;
        public int GetLevel(SkillDec skill) => Math.Min(20, (int)(GetExp(skill) / ExpPerLevel));
        public void SetLevel(SkillDec skill, int level) { if (skill != null) exp[skill] = Math.Clamp(level, 0, 20) * ExpPerLevel; }
        public void GrantExp(SkillDec skill, float amount) { if (skill != null) exp[skill] = Math.Max(0f, GetExp(skill) + amount); }
        public IEnumerable<SkillDec> Tracked => exp.Keys;
    }

    public partial class TraitTracker
    {
        public readonly List<TraitDec> Traits = new();
        public bool HasTrait(TraitDec trait) => trait != null && Traits.Contains(trait);
        public void AddTrait(TraitDec trait) { if (trait != null && !Traits.Contains(trait)) Traits.Add(trait); }
    }

    /// <summary>The agent's mental state. A hurt enemy gives up once: it surrenders, stops fighting
    /// and does nothing until the state is ended (by capture, or by the game).</summary>
    public partial class MentalStateTracker
    {
        private readonly Agent owner;
        private bool surrenderedOnce;
        public MentalStateTracker(Agent owner) { this.owner = owner; }

        public MentalStateDec CurrentState { get; private set; }
        public bool InMentalState => CurrentState != null;

        public void StartMentalState(MentalStateDec state)
        {
            if (state == null) return;
            CurrentState = state;
            if (state.StopsActivity) owner.ClearAllTasks();
        }

        public void EndMentalState() => CurrentState = null;

        public void Tick()
        {
            if (InMentalState || surrenderedOnce || owner.Faction == null || owner.Faction.IsPlayer) return;
            var fm = World.Active?.FactionManager;
            if (fm == null || FactionDecOf.Player == null || !fm.IsRelationshipHostile(FactionDecOf.Player, owner.Faction)) return;
            if (owner.Health is not ComplexHealthTracker h || h.IsDead || h.IsDowned) return;
            if (h.Pain >= 0.35f || h.HealthRatio < 0.5f)
            {
                surrenderedOnce = true;
                StartMentalState(MentalStateDecOf.Surrendered);
            }
        }
    }

    /// <summary>Drafted (under direct player control) and the current attack target. Drafting or
    /// undrafting drops what the agent was doing, as in the game.</summary>
    public partial class CombatTracker
    {
        private readonly Agent owner;
        private bool drafted;
        public CombatTracker(Agent owner = null) { this.owner = owner; }
        public bool IsDrafted { get => drafted; set { if (drafted == value) return; drafted = value; owner?.ClearAllTasks(); } }
        public Entity AttackTarget { get; set; }
    }
}
