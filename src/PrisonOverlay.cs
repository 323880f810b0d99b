using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Maps.Generation;
using Ascent.Worlds;
using Godot;
using HarmonyLib;
using RenriMex.NativeKit;

namespace AshChains
{
    /// <summary>
    /// A translucent tile layer over every enclosed prison or slave room on the home map,
    /// tinted by the room's type.
    ///
    /// One Sprite3D per tile, a 1x1 white ImageTexture tinted through Modulate, lying flat (Axis = Y).
    /// Rooms are queried live on every refresh, never cached. The sprites hang under their own
    /// node attached to the game's main node.
    /// </summary>
    internal static class PrisonOverlay
    {
        /// <summary>
        /// Sprites keyed by map tile; a tile takes the colour of the last room written for it.
        /// </summary>
        static readonly Dictionary<Vector3I, Sprite3D> _tiles = new();
        static Node _root;
        static ImageTexture _tex;
        static int _tick;

        static readonly Color PrisonTint = new(0.95f, 0.45f, 0.08f, 0.16f); // orange
        static readonly Color SlaveTint = new(0.55f, 0.15f, 0.65f, 0.16f);  // violet

        static ImageTexture Tex()
        {
            if (_tex != null)
                return _tex;
            var img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
            img.Fill(Colors.White); // the Sprite3D's modulate supplies the actual colour
            _tex = ImageTexture.CreateFromImage(img);
            return _tex;
        }

        /// <summary>RenderTick postfix — throttled; a no-op while no tile is wanted and none exists.</summary>
        public static void OnTick()
        {
            // The refresh runs once every 15 render ticks.
            if ((_tick++ % 15) != 0)
                return;
            try
            {
                var wanted = WantedTiles();
                // Nothing wanted and nothing shown: EnsureRoot is never called, so no node is
                // made.
                if (wanted.Count == 0 && _tiles.Count == 0)
                    return;
                // Removals first — a tile whose room went away must not linger.
                foreach (var stale in _tiles.Keys.Where(t => !wanted.ContainsKey(t)).ToList())
                {
                    if (GodotObject.IsInstanceValid(_tiles[stale]))
                        _tiles[stale].QueueFree();
                    _tiles.Remove(stale);
                }
                // Tiles are freed even when none is wanted, but the emptied root node stays.
                if (wanted.Count == 0)
                    return;
                EnsureRoot();
                if (_root == null)
                    return;
                foreach (var kv in wanted)
                {
                    if (!_tiles.TryGetValue(kv.Key, out var sp) || !GodotObject.IsInstanceValid(sp))
                    {
                        var world = kv.Key.ToWorldSpace();
                        // Raised slightly above the tile so the sprite isn't hidden in the floor.
                        world.Y += 0.06f;
                        sp = new Sprite3D
                        {
                            Texture = Tex(),
                            Axis = Vector3.Axis.Y,
                            Position = world,
                            PixelSize = 1f,
                            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
                            Shaded = false,
                        };
                        _tiles[kv.Key] = sp;
                        _root.AddChild(sp);
                    }
                    // Set every refresh so a room whose type changes takes the new tint on its
                    // existing sprites.
                    sp.Modulate = kv.Value;
                }
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[overlay] refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Every tile of an enclosed, typed room holding at least one of our beds, tinted by the
        /// room's type. Home map only, queried fresh every time.
        /// </summary>
        static Dictionary<Vector3I, Color> WantedTiles()
        {
            var result = new Dictionary<Vector3I, Color>();
            var home = World.Active?.HomeMap;
            // While another map is active no tiles are wanted, so the next refresh removes the
            // home-map tiles.
            if (home == null || World.Active?.ActiveMap != home)
                return result;
            if (!RoomQuery.AnyCaptivityBed()) // no captivity bed anywhere: no overlay
                return result;
            var rooms = new HashSet<Room>();
            foreach (var bed in BedRoles.AllBeds())
            {
                var room = RoomQuery.RoomOf(bed);
                // The HashSet keeps a room with several beds from being typed and filled more than
                // once.
                if (room == null || !RoomQuery.IsEnclosed(room) || !rooms.Add(room))
                    continue; // seen this room, or it isn't a highlight subject
                var type = RoomQuery.TypeOf(room);
                if (type == RoomType.Untyped)
                    continue;
                var color = type == RoomType.Slave ? SlaveTint : PrisonTint;
                foreach (var tile in room.Tiles())
                    result[tile] = color;
            }
            return result;
        }

        static void EnsureRoot()
        {
            // The root is made again if Godot freed it, such as on a scene change.
            if (_root != null && GodotObject.IsInstanceValid(_root))
                return;
            try
            {
                _root = new Node { Name = "AshChainsPrisonOverlay" };
                GameRoot.MainNode.AddChild(_root);
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[overlay] could not attach: " + ex.Message);
                _root = null;
            }
        }

        public static void Clear()
        {
            try
            {
                foreach (var sp in _tiles.Values)
                    if (GodotObject.IsInstanceValid(sp))
                        sp.QueueFree();
                _tiles.Clear();
                if (_root != null && GodotObject.IsInstanceValid(_root))
                    _root.QueueFree();
                // Sprites already freed with the root are skipped by the validity check, not freed
                // a second time.
                _root = null;
            }
            catch
            {
                // teardown edge — the next tick restarts clean
            }
        }
    }
}
