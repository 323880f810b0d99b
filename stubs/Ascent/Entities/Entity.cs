// Stand-in for the game's entities: the base entity, components, stats and names. Not the real game.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    /// <summary>Anything that can stand on a map: position, rotation, health, components.</summary>
    public partial class Entity
    {
        public EntityDec Dec { get; protected set; }
        public Map Map { get; private set; }
        public Vector3 PositionWorld { get; private set; }
        /// <summary>Euler angles in radians (Y = facing).</summary>
        public Vector3 Rotation { get; set; }
        public bool IsSpawned => Map != null;
        public bool IsDestroyed { get; private set; }
        public HealthTracker Health { get; protected set; }
        public StatTracker Stats { get; }
        public EntityRenderer Renderer { get; protected set; }
        public readonly List<EntityComponent> Components = new();

        public Entity(EntityDec dec)
        {
            Dec = dec;
            Stats = new StatTracker(this);
            Health = new HealthTracker(this, dec?.MaxHealth ?? 50f);
        }

        public virtual string Label => Dec?.Label ?? Dec?.DecName ?? GetType().Name;
        public virtual string ShortNameOrLabel => Label;
        public override string ToString() => ShortNameOrLabel;

        public bool HasComponent<T>() where T : EntityComponent => Components.OfType<T>().Any();
        public bool TryGetComponent<T>(out T component) where T : EntityComponent
        {
            component = Components.OfType<T>().FirstOrDefault();
            return component != null;
        }
        public T AddComponent<T>(T component) where T : EntityComponent
        {
            component.Owner = this;
            Components.Add(component);
            return component;
        }

        /// <summary>Places the entity on the map at a world position. With snapToTile the position
        /// is rounded to its tile.</summary>
        public void Spawn(Map map, Vector3 position, bool snapToTile) => Spawn(map, position, Rotation, snapToTile);

        public virtual void Spawn(Map map, Vector3 position, Vector3 rotation, bool snapToTile)
        {
            if (map == null || IsDestroyed) return;
            if (IsSpawned) Despawn();
            PositionWorld = snapToTile ? position.ToMapSpace().ToWorldSpace() : position;
            Rotation = rotation;
            Map = map;
            if (!map.Entities.Contains(this)) map.Entities.Add(this);
            OnSpawned();
        }

        /// <summary>Takes the entity off its map (it can be spawned again).</summary>
        public virtual void Despawn()
        {
            if (Map == null) return;
            OnDespawning();
            Map.Entities.Remove(this);
            Map = null;
        }

        /// <summary>Despawns and marks the entity gone for good.</summary>
        public void Destroy()
        {
            if (IsDestroyed) return;
            Despawn();
            IsDestroyed = true;
        }

        protected virtual void OnSpawned() { }
        protected virtual void OnDespawning() { }

        public void MoveTo(Vector3 position) => PositionWorld = position;
        public void Rotate(Vector3 rotation) => Rotation = rotation;

        /// <summary>Map tiles the entity takes, from its dec's footprint turned by its rotation.</summary>
        public Vector3I[] GetOccupiedTiles()
        {
            var anchor = PositionWorld.ToMapSpace();
            var foot = Dec?.Footprint ?? new List<Vector3I> { new Vector3I(0, 0, 0) };
            var list = new List<Vector3I>();
            foreach (var f in foot)
            {
                var r = new Vector3(f.X, f.Y, f.Z).Rotated(Vector3.Up, Rotation.Y);
                list.Add(new Vector3I(anchor.X + Mathf.RoundToInt(r.X), anchor.Y + f.Y, anchor.Z + Mathf.RoundToInt(r.Z)));
            }
            return list.ToArray();
        }
    }

    public abstract partial class EntityComponent
    {
        public Entity Owner;
    }

    public partial class EdibleProps { public float Nutrition; }

    /// <summary>Makes an item edible.</summary>
    public partial class EdibleComponent : EntityComponent
    {
        public EdibleProps EdibleProps;
    }

    /// <summary>Lets an entity see: a vision caster in its map's fog of war.</summary>
    public partial class SightComponent : EntityComponent { }


    /// <summary>Stat values of an entity: its dec's values, else the stat's default.</summary>
    public partial class StatTracker
    {
        private readonly Entity owner;
        public StatTracker(Entity owner) { this.owner = owner; }
        public float GetValue(StatDec stat)
        {
            if (stat == null) return 0f;
            return owner.Dec?.Stats != null && owner.Dec.Stats.TryGetValue(stat, out var v) ? v : stat.DefaultValue;
        }
    }

    /// <summary>A person's name.</summary>
    public partial class AgentName
    {
        public string First, Nick, Last;
        public string ShortName => string.IsNullOrEmpty(Nick) ? First : Nick;
        public string FullName => string.IsNullOrEmpty(Nick) ? $"{First} {Last}" : $"{First} '{Nick}' {Last}";
        public override string ToString() => FullName;
    }
}
