// Stand-in for the game's rooms: found by flood fill between walls and doors. Not the real game.
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Ascent.Maps
{
    /// <summary>A connected area bounded by walls and doors; one touching the map edge is the outdoors.</summary>
    public partial class Room
    {
        public readonly int Id;
        private readonly HashSet<Vector3I> _tiles;
        public bool IsOutdoors { get; }
        public Room(int id, HashSet<Vector3I> tiles, bool outdoors) { Id = id; _tiles = tiles; IsOutdoors = outdoors; }
        public IEnumerable<Vector3I> Tiles() => _tiles;

        public bool Contains(Vector3I tile) => _tiles.Contains(tile);
        public override string ToString() => $"Room#{Id}({_tiles.Count} tiles{(IsOutdoors ? ", outdoors" : "")})";
    }

    /// <summary>What the room manager knows of one tile.</summary>
    public partial class RoomData
    {
        public Room parentRoom;
    }

    /// <summary>Keeps the rooms of a map; recomputes them when tiles changed.</summary>
    public partial class RoomManager
    {
        private readonly Map _map;
        private readonly Dictionary<Vector3I, RoomData> _data = new();
        private readonly List<Room> _rooms = new();
        private bool _dirty = true;
        public RoomManager(Map map) { _map = map; }


        public void MarkDirty() => _dirty = true;

        public bool TryGetRoomData(Vector3I tile, out RoomData data)
        {
            UpdateDirtyPositions(false);
            return _data.TryGetValue(new Vector3I(tile.X, 0, tile.Z), out data);
        }

        /// <summary>Recomputes rooms if the tiles changed (or always, when forced).</summary>
        public void UpdateDirtyPositions(bool force)
        {
            if (!_dirty && !force) return;
            _dirty = false;
            _data.Clear(); _rooms.Clear();
            for (int x = 0; x < _map.Width; x++)
                for (int z = 0; z < _map.Depth; z++)
                {
                    var start = new Vector3I(x, 0, z);
                    if (_data.ContainsKey(start) || !Fillable(start)) continue;
                    var tiles = new HashSet<Vector3I> { start };
                    var queue = new Queue<Vector3I>(); queue.Enqueue(start);
                    bool edge = false;
                    while (queue.Count > 0)
                    {
                        var t = queue.Dequeue();
                        if (_map.IsBorder(t)) edge = true;
                        foreach (var n in new[] { new Vector3I(t.X + 1, 0, t.Z), new Vector3I(t.X - 1, 0, t.Z), new Vector3I(t.X, 0, t.Z + 1), new Vector3I(t.X, 0, t.Z - 1) })
                            if (Fillable(n) && tiles.Add(n)) queue.Enqueue(n);
                    }
                    var room = new Room(_rooms.Count + 1, tiles, edge);
                    _rooms.Add(room);
                    foreach (var t in tiles) _data[t] = new RoomData { parentRoom = room };
                }
        }

        bool Fillable(Vector3I t)
        {
            var tile = _map.GetTileAt(t);
            return tile != null && tile.Kind != TileKind.Wall && tile.Kind != TileKind.Door;
        }
    }
}
