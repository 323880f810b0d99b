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

namespace Ascent.UI
{
    /// <summary>Save and load of the whole world. Format (JSON): { version, seconds, timeScale, research {active,
    /// progress, completed[]}, destinations[], relations[[a,b,value]], maps[{ home, active, rows[], entities[
    /// Entity.Capture() each, doors left out: they are rebuilt from the door tiles] }] }.</summary>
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
                    ["entities"] = new JsonArray(m.Entities.Where(e => !e.IsDestroyed && e is not Door).Select(e => JsonSerializer.SerializeToNode(e.Capture())).ToArray()),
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
                MapText.PlaceDoors(map);
                foreach (var e in mapNode["entities"]!.AsArray()) Spawning.Restore(e.Deserialize<EntityState>(), map);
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
    }
}
