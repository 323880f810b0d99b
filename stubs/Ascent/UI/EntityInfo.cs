// Stand-in for the game's UI model (no drawing): entity info tabs and the panel each tab opens.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.UI
{
    /// <summary>One tab of the entity info window. Opening it fills <see cref="Content"/>.</summary>
    public abstract partial class EntityInfo : Control
    {
        protected virtual string ButtonIconPath => null;
        protected virtual string ButtonLabelText => GetType().Name;
        public virtual Vector2I GetWindowSize() => new Vector2I(360, 400);
        protected virtual bool IsCompatible(Entity thing) => thing != null;
        protected virtual void GenerateContent() { }

        /// <summary>The entity shown.</summary>
        public Entity Entity { get; internal set; }
        /// <summary>The node the tab's widgets go in; made when the tab opens.</summary>
        public BoxContainer Content { get; internal set; }

        public string TabLabel => ButtonLabelText;
        internal bool Accepts(Entity e) => e != null && IsCompatible(e);
        internal void Build() => GenerateContent();

        /// <summary>The game's own tabs, in order.</summary>
        static readonly System.Func<EntityInfo>[] GameTabs = { () => new OverviewInfo(), () => new HealthInfo(), () => new JobsInfo() };

        /// <summary>The tab buttons for an entity: every game tab that accepts it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<ButtonData> GetButtons(Entity entity)
        {
            var list = new List<ButtonData>();
            foreach (var make in GameTabs)
            {
                var probe = make();
                if (!probe.Accepts(entity)) continue;
                list.Add(new ButtonData
                {
                    Label = probe.ButtonLabelText,
                    OnClick = () => SelectionInfo.OpenEntityInfo(make(), entity),
                });
            }
            return list;
        }
    }

    /// <summary>Game tab: what the entity is and where.</summary>
    public partial class OverviewInfo : EntityInfo
    {
        protected override string ButtonLabelText => "Overview";
        protected override void GenerateContent()
        {
            var e = Entity;
            WidgetMaker.MakeText("Header", e.ShortNameOrLabel, Content);
            WidgetMaker.MakeText("Position", () => "Tile: " + e.PositionWorld.ToMapSpace(), Content);
            if (e is Agent a)
                WidgetMaker.MakeText("Faction", () => "Faction: " + a.Faction?.DecName, Content);
        }
    }

    /// <summary>Game tab: an agent's health.</summary>
    public partial class HealthInfo : EntityInfo
    {
        protected override string ButtonLabelText => "Health";
        protected override bool IsCompatible(Entity thing) => thing is Agent a && a.Health != null;
        protected override void GenerateContent()
        {
            var a = (Agent)Entity;
            WidgetMaker.MakeText("Header", "Health", Content);
            WidgetMaker.MakeText("State", () => a.Health.IsDead ? "Dead" : a.Health.IsDowned ? "Downed" : "Up", Content);
            if (a.Health is ComplexHealthTracker h)
                WidgetMaker.MakeText("Injuries", () => $"Pain {h.Pain:P0}, blood loss {h.BloodLoss:P0}"
                    + string.Concat(h.Injuries.Select(i => $"; {i.Label} {i.Severity:0.#}{(i.Bleeding ? " bleeding" : "")}")), Content);
        }
    }

    /// <summary>Game tab: a colonist's work priorities (0 off, 1 highest .. 4 lowest).</summary>
    public partial class JobsInfo : EntityInfo
    {
        protected override string ButtonLabelText => "Jobs";
        protected override bool IsCompatible(Entity thing) => thing is Human h && h.Faction == Ascent.Worlds.FactionDecOf.Player;
        protected override void GenerateContent()
        {
            var p = ((Human)Entity).Priorities;
            foreach (var c in p.All.Keys.ToList())
                WidgetMaker.MakeText(c.DecName, () => $"{c.Label ?? c.DecName}: {p.GetPriorityFor(c)}", Content);
        }
    }

    /// <summary>The entity info window: at most one tab open at a time.</summary>
    public static partial class SelectionInfo
    {
        public static EntityInfo Current { get; private set; }

        public static void OpenEntityInfo(EntityInfo info, Entity entity)
        {
            Close();
            info.Name = info.GetType().Name;
            info.Entity = entity;
            info.Content = WidgetMaker.MakeBoxContainer("Content", info, WidgetMaker.Orientation.Vertical);
            GameUI.Instance?.AddChild(info);
            Current = info;
            if (info.Accepts(entity)) info.Build();
        }

        /// <summary>Rebuilds the open tab, or closes it when its entity no longer fits.</summary>
        public static void Refresh()
        {
            var c = Current;
            if (c == null) return;
            if (!GodotObject.IsInstanceValid(c)) { Current = null; return; }
            if (c.Entity == null || c.Entity.IsDestroyed || !c.Accepts(c.Entity)) { Close(); return; }
            var old = c.Content;
            c.RemoveChild(old);
            old.QueueFree();
            c.Content = WidgetMaker.MakeBoxContainer("Content", c, WidgetMaker.Orientation.Vertical);
            c.Build();
        }

        public static void Close()
        {
            var c = Current;
            Current = null;
            if (c != null && GodotObject.IsInstanceValid(c))
            {
                c.GetParent()?.RemoveChild(c);
                c.QueueFree();
            }
        }
    }

    /// <summary>What the player has selected.</summary>
    public static partial class Selection
    {
        static readonly List<Entity> _entities = new();
        public static IReadOnlyList<Entity> Entities => _entities;
        public static void Select(Entity entity) { if (entity != null && !_entities.Contains(entity)) _entities.Add(entity); }
        public static void Clear() => _entities.Clear();
    }

    /// <summary>The root of the game's UI; free panels are added under it.</summary>
    public partial class GameUI : Control
    {
        public static GameUI Instance { get; private set; }
        public GameUI() { Name = "GameUI"; Instance = this; }
    }
}
