// Stand-in for the game's AI: task decs and their workers, work categories and per-agent work
// priorities, the behaviour tree that picks an idle agent's next task. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using PathEndBehavior = Ascent.Maps.Pathfinder.PathEndBehavior;

namespace Ascent.AI
{
    /// <summary>A kind of task: its worker (what it offers an agent, by itself or on right-click),
    /// its work category (null: not work) and its context-menu settings.</summary>
    public partial class TaskDec : global::Dec.Dec
    {
        public string Label;
        public TaskWorker TaskWorker;
        public WorkCategoryDec Category;
        /// <summary>Its orders show for a drafted agent too.</summary>
        public bool AllowDrafted;
        /// <summary>Its orders show when the agent right-clicks itself.</summary>
        public bool CanTargetSelf;
        /// <summary>Its orders show for targets of an unknown (unseen) kind.</summary>
        public bool AllowUnknown;
        /// <summary>Sort key of its orders in the context menu (low first).</summary>
        public int ContextMenuOrder;
    }

    /// <summary>The logic of a TaskDec: a task for an agent on its own initiative, and the
    /// right-click orders for an agent on a target.</summary>
    public abstract partial class TaskWorker
    {
        public TaskDec TaskDec;

        public virtual bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            return false;
        }

        public virtual IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target) => Enumerable.Empty<ButtonData>();

        /// <summary>The order a button gives: the task replaces whatever the agent was doing.</summary>
        protected static ButtonData Order(string label, Agent agent, Func<Task> make, Func<bool> disabled = null) => new ButtonData
        {
            Label = label,
            OnClick = () => agent.Tasks.Enqueue(make(), true),
            ShouldDisable = disabled,
        };
    }

    /// <summary>Eat when hungry: the nearest reachable food no one else has reserved (the player's
    /// people only: others do not help themselves to the colony's food).</summary>
    public partial class TaskWorker_Eat : TaskWorker
    {
        /// <summary>Above the mod's 0.42 at which a warden keeps their food for themselves, so a warden too hungry to feed eats first.</summary>
        public const float HungryBelow = 0.45f;

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Faction != FactionDecOf.Player) return false;
            if (agent.Needs == null || agent.Needs.GetNormalizedValue(NeedDecOf.Food) >= HungryBelow) return false;
            var food = agent.Haul?.HauledItem is Item held && TaskUtility.NutritionOf(held) > 0f ? held : FindFood(agent);
            if (food == null) return false;
            task = new TaskEat(agent, food);
            return true;
        }

        public static Item FindFood(Agent agent) =>
            agent.Map?.GetSpawnedEntities<Item>()
                .Where(i => !i.IsDestroyed && TaskUtility.NutritionOf(i) > 0f
                            && !ReservationManager.IsReservedBySomeoneElse(i, agent))
                .OrderBy(i => i.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                .FirstOrDefault(i => agent.PathFinder.IsPathReachable(i.PositionWorld, PathEndBehavior.Adjacent));

        public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
        {
            if (target is Item item && TaskUtility.NutritionOf(item) > 0f)
                yield return Order("Eat " + item.ShortNameOrLabel, agent, () => new TaskEat(agent, item),
                    () => ReservationManager.IsReservedBySomeoneElse(item, agent));
        }
    }

    /// <summary>Sleep at night (BedHour to WakeHour) or when tired, in the best reachable free bed;
    /// right-click a bed to sleep in it.</summary>
    public partial class TaskWorker_Sleep : TaskWorker
    {
        public const int BedHour = 22;
        public const int WakeHour = 6;
        public const float TiredBelow = 0.25f;

        public static bool IsNight(int hour) => hour >= BedHour || hour < WakeHour;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Faction != FactionDecOf.Player || (agent.Combat?.IsDrafted ?? false)) return false;
            bool tired = (agent.Needs?.GetNormalizedValue(NeedDecOf.Rest) ?? 1f) < TiredBelow;
            if (!tired && !IsNight(World.Active?.Time?.CurrentHour ?? 12)) return false;
            var bed = agent.Map?.GetSpawnedEntities<Bed>()
                .Where(b => !b.IsDestroyed && !ReservationManager.IsReservedBySomeoneElse(b, agent)
                            && agent.PathFinder.IsPathReachable(b.PositionWorld, PathEndBehavior.Adjacent))
                .OrderByDescending(b => b.Stats?.GetValue(StatDecOf.RestQuality) ?? 0f)
                .ThenBy(b => b.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                .FirstOrDefault();
            if (bed == null) return false;
            task = new TaskSleep(agent, bed);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
        {
            if (!(target is Bed bed) || !(agent is Human)) return Enumerable.Empty<ButtonData>();
            return new[]
            {
                Order("Sleep in " + bed.ShortNameOrLabel, agent, () => new TaskSleep(agent, bed),
                    () => ReservationManager.IsReservedBySomeoneElse(bed, agent)
                          || !agent.PathFinder.IsPathReachable(bed.PositionWorld, PathEndBehavior.Adjacent)),
            };
        }
    }

    /// <summary>Chat with a nearby human not hostile to the talker, when both are free to talk.</summary>
    public partial class TaskWorker_Talk : TaskWorker
    {
        public const float Range = 12f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!(agent is Human talker) || (talker.Combat?.IsDrafted ?? false)) return false;
            var now = World.Active?.Time?.CurrentTime;
            if (now == null || !(talker.NextInteractionTime < now)) return false;
            var other = agent.Map?.GetSpawnedEntities<Human>()
                .Where(h => h != talker && !h.IsDestroyed && !(h.Health?.IsDowned ?? true)
                            && TaskUtility.IsFriendly(talker, h)
                            && h.NextInteractionTime < now
                            && h.PositionWorld.DistanceTo(talker.PositionWorld) <= Range
                            && !(h.ActiveTask is TaskTalk))
                .OrderBy(h => h.PositionWorld.DistanceSquaredTo(talker.PositionWorld))
                .FirstOrDefault(h => talker.PathFinder.IsPathReachable(h.PositionWorld, PathEndBehavior.Adjacent));
            if (other == null) return false;
            task = new TaskTalk(talker, other);
            return true;
        }

        public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
        {
            if (target is Human h && agent is Human && h != agent && !(h.Health?.IsDowned ?? true))
                yield return Order("Talk to " + h.ShortNameOrLabel, agent, () => new TaskTalk(agent, h));
        }
    }

    /// <summary>Fight the agent's set attack target; right-click: attack anyone, execute someone
    /// who is down.</summary>
    public partial class TaskWorker_Attack : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            var foe = agent.Combat?.AttackTarget as Agent;
            if (foe == null || foe.IsDestroyed || !foe.IsSpawned || (foe.Health?.IsDowned ?? true)) return false;
            task = new TaskFight(agent, foe);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
        {
            var list = new List<ButtonData>();
            if (!(target is Agent victim) || victim == agent || victim.IsDestroyed) return list;
            bool down = victim.Health?.IsDowned ?? false;
            if (!down)
                list.Add(Order("Attack " + victim.ShortNameOrLabel, agent, () => new TaskMeleeAttack(agent, victim)));
            else
                list.Add(Order("Execute " + victim.ShortNameOrLabel, agent, () => new TaskExecute(agent, victim),
                    () => !agent.PathFinder.IsPathReachable(victim.PositionWorld, PathEndBehavior.Adjacent)));
            return list;
        }
    }

    /// <summary>Doctor work: tend a bleeding member of one's own faction (oneself included).</summary>
    public partial class TaskWorker_Tend : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            var patient = agent.Map?.GetSpawnedEntities<Human>()
                .Where(h => !h.IsDestroyed && h.Faction == agent.Faction && TaskUtility.NeedsTending(h))
                .OrderBy(h => h.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                .FirstOrDefault(h => h == agent || agent.PathFinder.IsPathReachable(h.PositionWorld, PathEndBehavior.Adjacent));
            if (patient == null) return false;
            task = new TaskTendInjuries(agent, patient);
            return true;
        }

        public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
        {
            if (target is Agent p && TaskUtility.NeedsTending(p))
                yield return Order("Tend " + p.ShortNameOrLabel, agent, () => new TaskTendInjuries(agent, p));
        }
    }

    /// <summary>A kind of work; each agent gives it a priority (WorkPriorities).</summary>
    public partial class WorkCategoryDec : global::Dec.Dec
    {
        public string Label;
        /// <summary>Among categories of equal priority, higher goes first.</summary>
        public int PriorityOrder;
        /// <summary>The skill the work trains, if any.</summary>
        public SkillDec Skill;
        public List<TaskDec> Tasks = new List<TaskDec>();
    }

    /// <summary>An agent's work priorities: 0 = off, 1 = highest .. 4 = lowest enabled.</summary>
    public partial class WorkPriorities
    {
        public const int Off = 0, Default = 3, Lowest = 4;

        private readonly Dictionary<WorkCategoryDec, int> priorities = new Dictionary<WorkCategoryDec, int>();

        public int GetPriorityFor(WorkCategoryDec category) =>
            category != null && priorities.TryGetValue(category, out var p) ? p : Off;

        public void SetPriority(WorkCategoryDec category, int priority)
        {
            if (category == null) return;
            priorities[category] = Math.Clamp(priority, Off, Lowest);
        }

        /// <summary>Every category at the default priority.</summary>
        public void InitializeDefaults()
        {
            AiDecs.EnsureGameDecs();
            priorities.Clear();
            foreach (var c in Database<WorkCategoryDec>.List ?? Array.Empty<WorkCategoryDec>()) priorities[c] = Default;
        }

        /// <summary>Enabled categories, highest priority first, then by PriorityOrder.</summary>
        public IEnumerable<WorkCategoryDec> EnabledInOrder() =>
            priorities.Where(kv => kv.Value > Off && kv.Key != null)
                .OrderBy(kv => kv.Value).ThenByDescending(kv => kv.Key.PriorityOrder).Select(kv => kv.Key);

        public IReadOnlyDictionary<WorkCategoryDec, int> All => priorities;
    }

    /// <summary>How an idle agent picks its next task: queued orders, lying down when downed,
    /// urgent needs (fight the set target, eat, sleep), work by priority, then a chat.</summary>
    public partial class BehaviorTreeDec : global::Dec.Dec
    {
        public const string DefaultName = "Humanlike";
        /// <summary>Tried before work, in order.</summary>
        public List<TaskDec> Urgent = new List<TaskDec>();
        /// <summary>Tried after work, in order.</summary>
        public List<TaskDec> Leisure = new List<TaskDec>();

        public static BehaviorTreeDec For(Agent agent)
        {
            AiDecs.EnsureGameDecs();
            return Database<BehaviorTreeDec>.Get(DefaultName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent == null) return false;
            if (agent.Tasks != null && agent.Tasks.TryDequeue(ref task)) return true;
            if (agent.Health?.IsDowned ?? false)
            {
                task = new TaskIncapacitated(agent);
                return true;
            }
            if (TryList(Urgent, agent, out task)) return true;
            if (agent.Combat?.IsDrafted ?? false) return false;
            if (agent is Human human && human.Priorities != null && agent.Faction == FactionDecOf.Player)
            {
                foreach (var category in human.Priorities.EnabledInOrder().ToList())
                    if (TryList(category.Tasks, agent, out task)) return true;
            }
            return TryList(Leisure, agent, out task);
        }

        private static bool TryList(IEnumerable<TaskDec> decs, Agent agent, out Task task)
        {
            task = null;
            if (decs == null) return false;
            foreach (var dec in decs.ToList())
            {
                if (dec?.TaskWorker == null) continue;
                if ((agent.Combat?.IsDrafted ?? false) && !dec.AllowDrafted) continue;
                if (dec.TaskWorker.TryGetTaskFor(agent, out task) && task != null) return true;
            }
            task = null;
            return false;
        }
    }

    /// <summary>Small helpers the AI shares.</summary>
    public static partial class TaskUtility
    {
        /// <summary>Same tile or one of the eight around it (height ignored).</summary>
        public static bool IsNextTo(Vector3I a, Vector3I b) => Math.Abs(a.X - b.X) <= 1 && Math.Abs(a.Z - b.Z) <= 1;

        /// <summary>Nutrition of one unit of the item, 0 when it is not food.</summary>
        public static float NutritionOf(Item item)
        {
            if (item != null && item.TryGetComponent<EdibleComponent>(out var ec) && ec?.EdibleProps != null)
                return ec.EdibleProps.Nutrition;
            return 0f;
        }

        /// <summary>Not of a faction at war with the other's.</summary>
        public static bool IsFriendly(Agent a, Agent b) =>
            a.Faction == b.Faction || !(World.Active?.FactionManager?.IsRelationshipHostile(a.Faction, b.Faction) ?? false);

        /// <summary>Has a bleeding wound that is not tended.</summary>
        public static bool NeedsTending(Agent a) =>
            a != null && !a.IsDestroyed && a.Health is ComplexHealthTracker h && !h.IsDead && h.Injuries.Any(i => i.Bleeding);

        /// <summary>A standable tile next to the given one (the tile itself when none).</summary>
        public static Vector3I FreeTileNextTo(Map map, Vector3I tile, Agent agent)
        {
            if (map == null) return tile;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    var t = new Vector3I(tile.X + dx, tile.Y, tile.Z + dz);
                    if (map.IsWalkable(t)) return t;
                }
            return tile;
        }
    }

    /// <summary>The game's own AI decs: task decs with their workers, the Doctor work category and
    /// the default behaviour tree. Made once, when the database lacks them.</summary>
    public static partial class AiDecs
    {
        public static void EnsureGameDecs()
        {
            if (Database<BehaviorTreeDec>.Get(BehaviorTreeDec.DefaultName) != null) return;
            var eat = Make("Eat", new TaskWorker_Eat(), 10);
            var sleep = Make("Sleep", new TaskWorker_Sleep(), 20);
            var talk = Make("Talk", new TaskWorker_Talk(), 30);
            var attack = Make("Attack", new TaskWorker_Attack(), 40);
            attack.AllowDrafted = true;
            var tend = Make("TendInjuries", new TaskWorker_Tend(), 50);
            tend.AllowDrafted = true;

            var doctor = Database<WorkCategoryDec>.Get("Doctor") ?? Database.Create<WorkCategoryDec>("Doctor");
            doctor.Label = "Doctor";
            doctor.PriorityOrder = 90;
            doctor.Tasks = new List<TaskDec> { tend };
            tend.Category = doctor;

            var tree = Database.Create<BehaviorTreeDec>(BehaviorTreeDec.DefaultName);
            tree.Urgent = new List<TaskDec> { attack, eat, sleep };
            tree.Leisure = new List<TaskDec> { talk };
        }

        private static TaskDec Make(string name, TaskWorker worker, int order)
        {
            var dec = Database<TaskDec>.Get(name) ?? Database.Create<TaskDec>(name);
            dec.Label = name;
            dec.TaskWorker = worker;
            worker.TaskDec = dec;
            dec.ContextMenuOrder = order;
            return dec;
        }
    }
}
