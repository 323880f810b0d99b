// Stand-in for the game's map generation: builds a world from map text. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps
{
    /// <summary>Map text, one row a line (row = Z, column = X): '#' wall, '+' door, '.' floor, ',' outdoor ground
    /// (a space too); any other char is an entity placed by Ascent.Entities.Spawning.Place on ground beneath it.</summary>
    public static partial class MapText
    {
        /// <summary>Starts a game: runs ArchitectUtility.InitializeDecs, builds the map, makes the new world
        /// World.Active (home and active map) and places the entities (a Door on each door tile).</summary>
        public static World Build(string text)
        {
            ArchitectUtility.InitializeDecs();
            var rows = Rows(text);
            var world = NewWorld(BuildTiles(rows));
            var map = world.HomeMap;
            PlaceDoors(map);
            for (int z = 0; z < rows.Count; z++)
                for (int x = 0; x < rows[z].Length; x++)
                    if (!IsTileChar(rows[z][x])) Spawning.Place(rows[z][x], map, new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z));
            FaceChairsToTables(map);
            map.RoomManager.UpdateDirtyPositions(true);
            return world;
        }

        /// <summary>A chair placed beside a table is turned to face it.</summary>
        static void FaceChairsToTables(Map map)
        {
            var all = map.GetSpawnedEntities<StaticEntity>().ToList();
            foreach (var chair in all.Where(s => s.StaticEntityDec?.IsSittable == true))
            {
                var table = all.FirstOrDefault(t => t.StaticEntityDec?.IsEatSurface == true && t.PositionWorld.DistanceTo(chair.PositionWorld) < 1.01f);
                if (table == null) continue;
                var d = table.PositionWorld - chair.PositionWorld;
                chair.Rotate(new Vector3(0f, MathF.Atan2(d.X, d.Z), 0f));
            }
        }

        /// <summary>A Door on each door tile (new game and load: doors are not saved).</summary>
        internal static void PlaceDoors(Map map)
        {
            for (int z = 0; z < map.Depth; z++)
                for (int x = 0; x < map.Width; x++)
                    if (map.GetTileAt(x, z).Kind == TileKind.Door)
                        new Door(Door.DefaultDec).Spawn(map, new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z).ToWorldSpace(), true);
        }

        internal static World NewWorld(Map map)
        {
            var world = new World();
            world.Maps.Add(map);
            world.HomeMap = world.ActiveMap = map;
            world.ResearchManager.ActiveResearch = Dec.Database<ResearchItemDec>.List?.FirstOrDefault();
            ReservationManager.Clear();
            World.Active = world;
            return world;
        }

        internal static List<string> Rows(string text)
        {
            var rows = (text ?? "").Replace("\r", "").Split('\n').Select(r => r.TrimEnd()).ToList();
            while (rows.Count > 0 && rows[^1].Length == 0) rows.RemoveAt(rows.Count - 1);
            if (rows.Count == 0) throw new ArgumentException("map text is empty");
            return rows;
        }

        internal static bool IsTileChar(char c) => c is '#' or '+' or '.' or ',' or ' ';

        internal static Map BuildTiles(List<string> rows)
        {
            int width = rows.Max(r => r.Length);
            var map = new Map(width, rows.Count);
            char At(int x, int z) => z >= 0 && z < rows.Count && x >= 0 && x < rows[z].Length ? rows[z][x] : ',';
            for (int z = 0; z < rows.Count; z++)
                for (int x = 0; x < width; x++)
                {
                    char c = At(x, z);
                    TileKind kind = c switch
                    {
                        '#' => TileKind.Wall,
                        '+' => TileKind.Door,
                        '.' => TileKind.Floor,
                        ',' or ' ' => TileKind.Outdoor,
                        // an entity stands on floor when a floor tile touches it, else on outdoor ground
                        _ => new[] { At(x + 1, z), At(x - 1, z), At(x, z + 1), At(x, z - 1) }.Contains('.') ? TileKind.Floor : TileKind.Outdoor,
                    };
                    map.SetTile(x, z, kind);
                }
            return map;
        }
    }
}
