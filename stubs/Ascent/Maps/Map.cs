// Stand-in for the game's map: a flat grid of tiles, the entities spawned on it, rooms and fog-of-war casters. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public enum TileKind { Floor, Outdoor, Wall, Door }

    /// <summary>One map cell (X, Z) at the terrain height.</summary>
    public partial class Tile
    {
        public readonly Map Map;
        public readonly Vector3I Position;
        public TileKind Kind;
        public Tile(Map map, Vector3I position, TileKind kind) { Map = map; Position = position; Kind = kind; }
        public bool IsNavigationObstructed => Map.HasNavigationObstructionAt(Position);
        public IEnumerable<Entity> Entities => Map.EntitiesAt(Position);
        public Entity GetEntityOnTile(Func<Entity, bool> predicate) => Entities.FirstOrDefault(e => predicate == null || predicate(e));
    }

    public partial class Map
    {
        public readonly int Width, Depth;
        private readonly Tile[,] _tiles;
        /// <summary>Every entity spawned on this map (Entity.Spawn adds, despawn removes).</summary>
        public readonly List<Entity> Entities = new();
        public IEnumerable<Entity> SpawnedEntities => Entities;
        public RoomManager RoomManager { get; }
        public FogOfWar FogOfWar { get; } = new();
        public Ascent.Maps.Pathfinder.MapPathfinder Pathfinder { get; }

        public Map(int width, int depth)
        {
            Width = width; Depth = depth;
            _tiles = new Tile[width, depth];
            for (int x = 0; x < width; x++)
                for (int z = 0; z < depth; z++)
                    _tiles[x, z] = new Tile(this, new Vector3I(x, 0, z), TileKind.Outdoor);
            RoomManager = new RoomManager(this);
            Pathfinder = new Ascent.Maps.Pathfinder.MapPathfinder(this);
        }

        public bool InBounds(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;
        public bool IsBorder(Vector3I t) => InBounds(t.X, t.Z) && (t.X == 0 || t.Z == 0 || t.X == Width - 1 || t.Z == Depth - 1);

        public Tile GetTileAt(int x, int z) => InBounds(x, z) ? _tiles[x, z] : null;
        public Tile GetTileAt(Vector3I tile) => GetTileAt(tile.X, tile.Z);
        public Tile GetTileAt(Vector3 world) => GetTileAt(world.ToMapSpace());

        public void SetTile(int x, int z, TileKind kind)
        {
            _tiles[x, z].Kind = kind;
            RoomManager.MarkDirty();
        }

        /// <summary>The map is flat: height 0 everywhere.</summary>
        public int GetTerrainHeightAtPosition(int x, int z) => 0;

        /// <summary>Something to stand on: floor, outdoor ground or a door, at the terrain height.</summary>
        public bool HasGroundSupportAt(Vector3I t)
        {
            var tile = GetTileAt(t);
            return tile != null && t.Y == GetTerrainHeightAtPosition(t.X, t.Z) && tile.Kind != TileKind.Wall;
        }

        /// <summary>Walls, off-map cells and obstructing furniture block walking; door tiles never do.</summary>
        public bool HasNavigationObstructionAt(Vector3I t)
        {
            var tile = GetTileAt(t);
            if (tile == null || tile.Kind == TileKind.Wall) return true;
            if (tile.Kind == TileKind.Door) return false;
            return EntitiesAt(t).Any(BlocksNavigation);
        }

        /// <summary>Furniture whose dec obstructs (beds, tables) blocks; agents, items and the rest do not.</summary>
        public static bool BlocksNavigation(Entity e) => !e.IsDestroyed && e.Dec != null && e.Dec.ObstructsNavigation;

        /// <summary>Standable and free to walk through.</summary>
        public bool IsWalkable(Vector3I t) => HasGroundSupportAt(t) && !HasNavigationObstructionAt(t);

        /// <summary>The tiles (X, Z) obstructing furniture takes right now: one pass over the entities, for searches.</summary>
        internal HashSet<(int, int)> FurnitureTiles()
        {
            var set = new HashSet<(int, int)>();
            foreach (var e in Entities)
                if (e != null && BlocksNavigation(e))
                    foreach (var p in e.GetOccupiedTiles()) set.Add((p.X, p.Z));
            return set;
        }

        /// <summary>IsWalkable against a FurnitureTiles snapshot.</summary>
        internal bool IsWalkable(Vector3I t, HashSet<(int, int)> furniture)
        {
            var tile = GetTileAt(t);
            if (tile == null || tile.Kind == TileKind.Wall || t.Y != GetTerrainHeightAtPosition(t.X, t.Z)) return false;
            return tile.Kind == TileKind.Door || !furniture.Contains((t.X, t.Z));
        }

        public IEnumerable<Entity> EntitiesAt(Vector3I t)
            => Entities.Where(e => e != null && !e.IsDestroyed && e.GetOccupiedTiles().Any(p => p.X == t.X && p.Z == t.Z)).ToList();

        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity
            => Entities.OfType<T>().Where(e => !e.IsDestroyed).ToList();

        /// <summary>The map as text rows ('#', '+', '.', ','), as read by MapText.</summary>
        public string[] TileRows()
        {
            var rows = new string[Depth];
            for (int z = 0; z < Depth; z++)
            {
                var c = new char[Width];
                for (int x = 0; x < Width; x++)
                    c[x] = _tiles[x, z].Kind switch { TileKind.Wall => '#', TileKind.Door => '+', TileKind.Floor => '.', _ => ',' };
                rows[z] = new string(c);
            }
            return rows;
        }
    }

    /// <summary>The entities that reveal the fog of war around them.</summary>
    public partial class FogOfWar
    {
        private readonly List<Entity> _casters = new();

        public IReadOnlyList<Entity> VisionCasters => _casters;
        public void RegisterVisionCaster(Entity caster) { if (caster != null && !_casters.Contains(caster)) _casters.Add(caster); }
        public void UnregisterVisionCaster(Entity caster) => _casters.Remove(caster);

    }
}
