// Stand-in for the game's save menu: writes the world to a JSON file and loads it back. Not the real game.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    /// <summary>An entity whose own state (beyond dec, position, rotation, stack, and an agent's name, gender,
    /// faction, archetype and appearance, which the save writes itself) goes into the save. LoadState runs on the
    /// new entity before it is spawned.</summary>
    public partial interface ISaveState
    {
        JsonObject SaveState();
        void LoadState(JsonObject state);
    }
}

namespace Ascent.UI
{
    /// <summary>Save and load of the whole world. Format (JSON): { version, seconds, timeScale, research {active,
    /// progress, completed[]}, destinations[], relations[[a,b,value]], maps[{ home, active, rows[], entities[{ type,
    /// dec, pos[3], rot[3], stack?, name?{first,nick,last}, gender?, faction?, archetype?, hair?, hairColor?[4],
    /// skinColor?[4], state? }] }] }.</summary>
    public static partial class SaveMenu
    {
        public const int Version = 1;

        /// <summary>Writes the active world to path, then raises ModHooks.Saved(path).</summary>
        public static void SaveToFile(string path)
        {
            var w = World.Active ?? throw new InvalidOperationException("no world to save");
            var root = new JsonObject
            {
                ["version"] = Version,
                ["seconds"] = w.Time.TotalSeconds,
                ["timeScale"] = w.Time.TimeScale,
                ["research"] = new JsonObject
                {
                    ["active"] = w.ResearchManager.ActiveResearch?.DecName,
                    ["progress"] = w.ResearchManager.Progress,
                    ["completed"] = new JsonArray(w.ResearchManager.Completed.Select(r => (JsonNode)r.DecName).ToArray()),
                },
                ["destinations"] = new JsonArray(w.ExpeditionManager.AvailableDestinations.Select(d => (JsonNode)d.Dec.DecName).ToArray()),
                ["relations"] = new JsonArray(w.FactionManager.Explicit.Select(kv => (JsonNode)new JsonArray(kv.Key.Item1.DecName, kv.Key.Item2.DecName, kv.Value)).ToArray()),
                ["maps"] = new JsonArray(w.Maps.Select(m => (JsonNode)new JsonObject
                {
                    ["home"] = m == w.HomeMap,
                    ["active"] = m == w.ActiveMap,
                    ["rows"] = new JsonArray(m.TileRows().Select(r => (JsonNode)r).ToArray()),
                    ["entities"] = new JsonArray(m.Entities.Where(e => !e.IsDestroyed).Select(e => (JsonNode)SaveEntity(e)).ToArray()),
                }).ToArray()),
            };
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            ModHooks.RaiseSaved(full);
        }

        /// <summary>Loads the world saved at path: it replaces World.Active, then ModHooks.Loaded(path) is raised.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartLoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            var root = JsonNode.Parse(File.ReadAllText(full))!.AsObject();
            if ((int?)root["version"] != Version) throw new InvalidDataException($"save version {(int?)root["version"]} is not {Version}");
            if (Dec.Database<FactionDec>.Get("Player") == null) Ascent.Engine.ArchitectUtility.InitializeDecs(); // not started yet
            EntitySpawner.FlushDeferred();
            CameraManager.Follow(null);
            World world = null;
            foreach (var mapNode in root["maps"]!.AsArray())
            {
                var map = MapText.BuildTiles(mapNode!["rows"]!.AsArray().Select(r => (string)r!).ToList());
                if (world == null) world = MapText.NewWorld(map); else world.Maps.Add(map);
                if ((bool?)mapNode["home"] == true) world.HomeMap = map;
                if ((bool?)mapNode["active"] == true) world.ActiveMap = map;
                foreach (var e in mapNode["entities"]!.AsArray()) LoadEntity(e!.AsObject(), map);
                map.RoomManager.UpdateDirtyPositions(true);
            }
            if (world == null) throw new InvalidDataException("save has no map");
            world.Time.SetTotalSeconds((double)root["seconds"]!);
            world.Time.TimeScale = (float?)root["timeScale"] ?? 1f;
            var research = root["research"]?.AsObject();
            if (research != null)
            {
                world.ResearchManager.ActiveResearch = Dec.Database<ResearchItemDec>.Get((string)research["active"]);
                world.ResearchManager.Progress = (float?)research["progress"] ?? 0f;
                foreach (var n in research["completed"]?.AsArray() ?? new JsonArray())
                    if (Dec.Database<ResearchItemDec>.Get((string)n) is { } r) world.ResearchManager.Completed.Add(r);
            }
            foreach (var n in root["destinations"]?.AsArray() ?? new JsonArray())
                world.ExpeditionManager.AddDestination(Dec.Database<DestinationDec>.Get((string)n));
            foreach (var n in root["relations"]?.AsArray() ?? new JsonArray())
            {
                var a = Dec.Database<FactionDec>.Get((string)n![0]); var b = Dec.Database<FactionDec>.Get((string)n[1]);
                if (a != null && b != null) world.FactionManager.SetRelationshipValue(a, b, (int)n[2]!);
            }
            ModHooks.RaiseLoaded(full);
        }

        static JsonObject SaveEntity(Entity e)
        {
            var o = new JsonObject
            {
                ["type"] = e.GetType().Name,
                ["dec"] = e.Dec?.DecName,
                ["pos"] = Vec(e.PositionWorld),
                ["rot"] = Vec(e.Rotation),
            };
            if (e is Item item) o["stack"] = item.StackCount;
            if (e is Agent a)
            {
                if (a.Name != null) o["name"] = new JsonObject { ["first"] = a.Name.First, ["nick"] = a.Name.Nick, ["last"] = a.Name.Last };
                o["gender"] = a.Gender.ToString();
                o["faction"] = a.Faction?.DecName;
            }
            if (e is Human h)
            {
                o["archetype"] = h.Archetype?.DecName;
                if (h.Appearance != null)
                {
                    o["hair"] = h.Appearance.HairStyle?.DecName;
                    o["hairColor"] = Col(h.Appearance.HairColor);
                    o["skinColor"] = Col(h.Appearance.SkinColor);
                }
            }
            if (e is ISaveState s) o["state"] = s.SaveState();
            return o;
        }

        static void LoadEntity(JsonObject o, Map map)
        {
            var dec = Dec.Database<EntityDec>.Get((string)o["dec"]);
            if (dec == null) return; // content gone: the entity is dropped
            string type = (string)o["type"];
            Entity e = type == nameof(Human) ? new Human(dec) : dec.MakeEntity();
            if (e is Item item && o["stack"] != null) item.StackCount = (int)o["stack"]!;
            if (e is Agent a)
            {
                if (o["name"] is JsonObject n) a.Name = new AgentName { First = (string)n["first"], Nick = (string)n["nick"], Last = (string)n["last"] };
                if (Enum.TryParse<Gender>((string)o["gender"], out var g)) a.Gender = g;
                a.Faction = Dec.Database<FactionDec>.Get((string)o["faction"]);
            }
            if (e is Human h)
            {
                h.Archetype = Dec.Database<ArchetypeDec>.Get((string)o["archetype"]);
                if (o["hairColor"] != null)
                    h.Appearance = new Appearance { HairStyle = Dec.Database<HairStyleDec>.Get((string)o["hair"]), HairColor = ToCol(o["hairColor"]), SkinColor = ToCol(o["skinColor"]) };
            }
            if (e is ISaveState s && o["state"] is JsonObject st) s.LoadState(st);
            e.Spawn(map, ToVec(o["pos"]), ToVec(o["rot"]), false);
        }

        static JsonArray Vec(Vector3 v) => new(v.X, v.Y, v.Z);
        static Vector3 ToVec(JsonNode n) => n == null ? Vector3.Zero : new Vector3((float)n[0]!, (float)n[1]!, (float)n[2]!);
        static JsonArray Col(Color c) => new(c.R, c.G, c.B, c.A);
        static Color ToCol(JsonNode n) => n == null ? Colors.White : new Color((float)n[0]!, (float)n[1]!, (float)n[2]!, (float)n[3]!);
    }
}
