// The example: the game's part only. Builds the world from a map text, loads the mod as the game does,
// then reads one command a line and prints what happened and the mod's new log lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Example
{
    /// <summary>
    /// Program drives the game from text. Main starts the game and builds the map, then Step
    /// handles each input line. Every step runs a command, flushes one frame and echoes new sounds
    /// and log text. Entity names stay stable for a session through _names and _counts.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// This is the mod's log file, which PrintLog reads from _logPos onward.
        /// </summary>
        static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ashchains.log");
        /// <summary>
        /// This is the byte offset already echoed. Start sets it to the file's current length, so
        /// lines from earlier runs are not printed.
        /// </summary>
        static long _logPos;
        /// <summary>
        /// This is how many entries of AudioManager.Played have been printed.
        /// </summary>
        static int _heard;

        public static int Main(string[] args)
        {
            // Flags are recognised anywhere in the arguments.
            bool dev = args.Contains("--dev"), loader = args.Contains("--loader");
            // The first argument that does not start with "--" is the map. Without one, map.txt
            // beside the program is used.
            string mapFile = args.FirstOrDefault(a => !a.StartsWith("--"))
                             ?? Path.Combine(AppContext.BaseDirectory, "map.txt");
            // This check runs before anything is started.
            if (!File.Exists(mapFile)) { Console.WriteLine("no map file: " + mapFile); return 1; }

            // Start must come first. It takes the log offset and loads the mod, so the mod's hooks
            // are in place for the first tick in NewGame.
            Start(dev, loader);
            NewGame(File.ReadAllText(mapFile));
            Console.WriteLine($"map {Path.GetFileName(mapFile)} loaded{(dev ? ", dev console on" : "")}. Type commands (quit to end).");

            string line;
            // A null line at the end of input stops the loop like "quit", so a piped script ends
            // by itself.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Lines starting with "//" are skipped, so command scripts can carry comments.
                if (line.Length == 0 || line.StartsWith("//")) continue;
                if (line == "quit") break;
                Step(line);
            }
            return 0;
        }

        /// <summary>The game's launch: the dev console, the UI, then the mod loaded as the game does.</summary>
        public static void Start(bool dev, bool loader)
        {
            _logPos = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            DevConsole.Enabled = dev;
            // Only the construction is needed. Later code reaches the UI through GameUI.Instance.
            _ = new GameUI();
            // Mods load before the game starts, so their patches see the game's own start. The mod's
            // folder (the parent of its Assemblies) gives its content first.
            ArchitectUtility.LoadModDecs(Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(typeof(AshChains.Native.Bootstrap).Assembly.Location)!, "..")));
            // With --loader, the mod starts through Loader.MakeSpec's delegates. Otherwise the
            // native Bootstrap runs, and its messages are printed with a "[load]" prefix.
            if (loader)
            {
                RenriMex.NativeKit.Shared.DevSession = dev;
                AshChains.ChainsMod.StartFromLoader(Loader.MakeSpec("renrimex.chains"));
            }
            else
                new AshChains.Native.Bootstrap().PostLoad(m => Console.WriteLine("[load] " + m));
        }

        /// <summary>A new game on the given map.</summary>
        public static void NewGame(string mapText)
        {
            // Selection, the info panel and open dialogs are cleared first, so nothing from the
            // previous map remains.
            SelectionInfo.Close(); Selection.Clear(); DialogMaker.Open.Clear();
            while (GameUI.Instance.GetChildCount() > 0) GameUI.Instance.GetChild(0).QueueFree();
            // Clearing these restarts numbering, so names such as Bed#1 are assigned afresh on
            // each new map.
            _names.Clear(); _counts.Clear();
            MapText.Build(mapText);
            // The game's first frame: the world runs one step before the player can act.
            World.Tick();
            // The frame after the first tick flushes deferred calls from building and ticking
            // before the log is echoed.
            Frame();
            PrintLog();
        }

        /// <summary>One typed command: echoed, run, then a frame and the mod's new log lines.</summary>
        public static void Step(string line)
        {
            Console.WriteLine("> " + line);
            // An exception from a command prints as one line, and the loop keeps reading.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message); }
            // The frame and the log echo run even when the command failed.
            Frame();
            PrintLog();
        }

        /// <summary>What the engine does each frame: deferred calls, live widgets.</summary>
        static void Frame()
        {
            // Deferred calls are flushed before the widgets refresh, so the widgets show their
            // results.
            Callable.FlushDeferred();
            if (GameUI.Instance != null) WidgetMaker.Refresh(GameUI.Instance);
        }

        static void PrintLog()
        {
            // What the game's audio played since the last command.
            foreach (var clip in AudioManager.Played.Skip(_heard)) Console.WriteLine("  sound| " + clip);
            _heard = AudioManager.Played.Count;
            if (!File.Exists(LogPath)) return;
            // ReadWrite sharing lets this reader open the file while another handle may still be
            // writing it.
            using var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than the offset has been truncated or replaced, so it is read from
            // the start.
            if (fs.Length < _logPos) _logPos = 0;
            fs.Seek(_logPos, SeekOrigin.Begin);
            using var r = new StreamReader(fs);
            string text = r.ReadToEnd();
            // The offset moves to the length at the time of reading, so the next call prints only
            // text added after it.
            _logPos = fs.Length;
            // Carriage returns are trimmed and empty lines dropped, so CRLF and LF logs print
            // alike.
            foreach (var l in text.Split('\n'))
                if (l.TrimEnd('\r').Length > 0) Console.WriteLine("  log| " + l.TrimEnd('\r'));
        }

        // ---- commands ---------------------------------------------------------------------

        static void Run(string line)
        {
            // Runs of spaces collapse, and p[0] is the command word.
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Rest rejoins words from i onward with single spaces. "order A B Take  to bed" gives
            // "Take to bed" from Rest(3).
            string Rest(int i) => string.Join(" ", p.Skip(i));
            // A missing or non-numeric word throws, and Step prints it as an error line.
            int Num(int i) => p.Length > i && int.TryParse(p[i], out var n) ? n : throw new ArgumentException("a number is needed");
            switch (p[0])
            {
                case "tick": Ticks(p.Length > 1 ? Num(1) : 1); break;
                // Whole hours become ticks by integer division. With 60 seconds per tick, "hours
                // 2" gives 7200 / 60 = 120 ticks.
                case "hours": Ticks(Num(1) * 3600 / (int)World.SecondsPerTick); break;
                case "show": Show(); break;
                case "select":
                {
                    // Find has already printed why nothing was found.
                    var e = Find(Rest(1)); if (e == null) return;
                    Selection.Clear(); Selection.Select(e);
                    Console.WriteLine("selected " + NameOf(e));
                    break;
                }
                case "dev":
                    if (!DevConsole.Enabled) { Console.WriteLine("the dev console is off (start with --dev)"); return; }
                    RunCommand(DevConsole.Commands, Rest(1));
                    break;
                case "cmd": RunCommand(PlayerCommands.Commands, Rest(1)); break;
                case "menu":
                {
                    if (p.Length < 3) { Console.WriteLine("usage: menu AGENT TARGET"); return; }
                    // Pair prints at most one reason line when either name fails.
                    if (!Pair(p[1], p[2], out var a, out var t)) return;
                    var items = ContextMenu.For(a, t);
                    if (items.Count == 0) Console.WriteLine("(no orders)");
                    foreach (var b in items) Console.WriteLine("  " + b.Label + (b.IsDisabled ? " (disabled)" : ""));
                    break;
                }
                case "order":
                {
                    if (p.Length < 4) { Console.WriteLine("usage: order AGENT TARGET LABEL"); return; }
                    if (!Pair(p[1], p[2], out var a, out var t)) return;
                    // The label is matched exactly first, then by prefix, so "order A B Carry"
                    // picks the first order starting with Carry.
                    var b = Match(ContextMenu.For(a, t), x => x.Label, Rest(3));
                    if (b == null) { Console.WriteLine("no order " + Rest(3)); return; }
                    // A disabled order is reported and its OnClick is not run.
                    if (b.IsDisabled) { Console.WriteLine("order disabled: " + b.Label); return; }
                    b.OnClick?.Invoke();
                    Console.WriteLine("ordered: " + b.Label);
                    break;
                }
                case "tabs":
                {
                    var e = Find(Rest(1)); if (e == null) return;
                    foreach (var b in EntityInfo.GetButtons(e))
                        Console.WriteLine("  " + b.Label + (b.Icon == null ? "" : "  [icon " + Path.GetFileName(b.Icon.ResourcePath) + "]"));
                    break;
                }
                case "open":
                {
                    if (p.Length < 3) { Console.WriteLine("usage: open ENTITY TAB"); return; }
                    var e = Find(p[1]); if (e == null) return;
                    var b = Match(EntityInfo.GetButtons(e).ToList(), x => x.Label, Rest(2));
                    if (b == null) { Console.WriteLine("no tab " + Rest(2)); return; }
                    b.OnClick?.Invoke();
                    // A frame runs before printing, so whatever the tab click deferred is built
                    // into the panel first.
                    Frame();
                    Panel();
                    break;
                }
                case "panel": Panel(); break;
                case "click":
                {
                    // Clickable widgets are matched by node name first. Only when no name matches
                    // is a button's visible text tried.
                    var w = Match(Widgets().Where(n => WidgetMaker.InfoOf(n)?.Kind is "button" or "toggle").ToList(),
                                  n => n.Name.ToString(), Rest(1))
                            ?? Match(Widgets().Where(n => WidgetMaker.InfoOf(n)?.Kind is "button" or "toggle").ToList(),
                                     n => n is Button bt ? bt.Text : "", Rest(1));
                    if (w == null) { Console.WriteLine("no widget " + Rest(1)); return; }
                    // A null result means the click went through; otherwise the text is the reason
                    // it did not.
                    string err = WidgetMaker.Click(w);
                    Console.WriteLine(err == null ? "clicked " + w.Name : $"cannot click {w.Name}: {err}");
                    Frame();
                    Panel();
                    break;
                }
                case "alerts":
                {
                    var shown = Alerts.Active();
                    if (shown.Count == 0) Console.WriteLine("(no alerts)");
                    foreach (var a in shown) Console.WriteLine($"  {a.Label} [{a.Severity?.DecName}] — {a.Description}");
                    break;
                }
                case "alert":
                {
                    var a = Match(Alerts.Active(), x => x.Label, Rest(1));
                    if (a == null) { Console.WriteLine("no alert " + Rest(1)); return; }
                    Alerts.Click(a);
                    // Every entity is named first, so new names follow map order rather than the
                    // order of the selection.
                    foreach (var x in Entities()) NameOf(x);
                    // The camera position is reported as a map tile.
                    var cam = CameraManager.Position.ToMapSpace();
                    Console.WriteLine("clicked alert " + a.Label + "; selected: " + string.Join(", ", Selection.Entities.Select(NameOf)) + $"; camera over ({cam.X},{cam.Z})");
                    break;
                }
                case "dialogs":
                    if (DialogMaker.Open.Count == 0) Console.WriteLine("(no dialogs)");
                    foreach (var d in DialogMaker.Open) Console.WriteLine($"  {d.Title}: {d.Text}");
                    break;
                case "confirm":
                {
                    var d = DialogMaker.ConfirmFirst();
                    Console.WriteLine(d == null ? "no dialog to confirm" : "confirmed: " + d.Title);
                    break;
                }
                case "priority":
                {
                    if (p.Length < 4) { Console.WriteLine("usage: priority NAME CATEGORY N"); return; }
                    // The first Find prints for a missing name. The quiet second Find only tells a
                    // non-human entity apart, so at most one line is printed.
                    if (!(Find(p[1]) is Human h)) { if (Find(p[1], quiet: true) != null) Console.WriteLine(p[1] + " is no human"); return; }
                    var cats = Database<WorkCategoryDec>.List.ToList();
                    // The category is matched by label first, then by dec name.
                    var cat = Match(cats, c => c.Label, p[2]) ?? Match(cats, c => c.DecName, p[2]);
                    if (cat == null) { Console.WriteLine($"no work category {p[2]} (have: {string.Join(", ", cats.Select(c => c.Label ?? c.DecName))})"); return; }
                    h.Priorities.SetPriority(cat, Num(3));
                    // The priority printed is read back after setting it.
                    Console.WriteLine($"{NameOf(h)}: {cat.Label ?? cat.DecName} = {h.Priorities.GetPriorityFor(cat)}");
                    break;
                }
                case "set":
                    // With no key and value, every mod setting is listed instead.
                    if (p.Length < 3)
                    {
                        foreach (var s in ModSettingsMenu.Settings) Console.WriteLine($"  {s.Key} = {s.Get()}  ({s.Label})");
                        return;
                    }
                    // Everything after the key is the value text, and the setting's own parser
                    // decides whether it is accepted.
                    Console.WriteLine(ModSettingsMenu.Set(p[1], Rest(2)) ? $"{p[1]} = {ModSettingsMenu.Settings.First(s => s.Key == p[1]).Get()}" : "no setting " + p[1]);
                    break;
                // A relative path is resolved against the working directory.
                case "save": SaveMenu.SaveToFile(Path.GetFullPath(Rest(1))); Console.WriteLine("saved " + Rest(1)); break;
                case "load":
                {
                    string path = Path.GetFullPath(Rest(1));
                    if (!File.Exists(path)) { Console.WriteLine("no file " + Rest(1)); return; }
                    SelectionInfo.Close(); Selection.Clear();
                    SaveMenu.StartLoadFromFile(path);
                    // Names restart after loading, because the loaded world's entities are new
                    // objects.
                    _names.Clear(); _counts.Clear();
                    Console.WriteLine("loaded " + Rest(1));
                    break;
                }
                case "clipboard": { var c = DisplayServer.ClipboardGet(); Console.WriteLine(string.IsNullOrEmpty(c) ? "(clipboard empty)" : c); break; }
                default: Console.WriteLine("unknown command: " + p[0]); break;
            }
        }

        static void Ticks(int n)
        {
            // Each tick is followed by a frame, as in the running game.
            for (int i = 0; i < n; i++) { World.Tick(); Frame(); }
            Console.WriteLine($"{n} ticks; now {World.Active.Time.CurrentTime}");
        }

        static void RunCommand(List<ConsoleCommand> list, string label)
        {
            // An empty label lists every command, grouped by section.
            if (label.Length == 0)
            {
                foreach (var g in list.GroupBy(c => c.Section))
                    Console.WriteLine($"  [{g.Key}] " + string.Join(" | ", g.Select(c => c.Label)));
                return;
            }
            var cmd = Match(list, c => c.Label, label);
            if (cmd == null) { Console.WriteLine("no command " + label); return; }
            // "ran" is printed before the action, so anything the command prints follows it.
            Console.WriteLine("ran " + cmd.Label);
            cmd.Action();
        }

        // ---- panels -----------------------------------------------------------------------

        static IEnumerable<Node> Widgets() => GameUI.Instance == null ? Enumerable.Empty<Node>()
            : WidgetMaker.Walk(GameUI.Instance).Select(x => x.node);

        static void Panel()
        {
            // Walk yields each node with its depth under the UI root.
            var all = WidgetMaker.Walk(GameUI.Instance).ToList();
            if (all.Count == 0) { Console.WriteLine("(no panel open)"); return; }
            foreach (var (n, depth) in all)
            {
                // An entity panel prints as a header with its tab and entity.
                if (n is EntityInfo ei) { Console.WriteLine($"{new string(' ', depth * 2)}== {ei.TabLabel}: {NameOf(ei.Entity)} =="); continue; }
                var w = WidgetMaker.InfoOf(n);
                // Top-level nodes print only as headers.
                if (depth == 0) { Console.WriteLine($"== {n.Name} =="); continue; }
                // Layout-only kinds are skipped, but their children still print at their own
                // depth.
                if (w?.Kind is "box" or "panel" or "spacer") continue;
                string pad = new string(' ', depth * 2);
                // Multi-line descriptions keep later lines indented under the widget.
                Console.WriteLine(pad + WidgetMaker.Describe(n).Replace("\n", "\n" + pad + "  "));
            }
        }

        // ---- names ------------------------------------------------------------------------

        static List<Entity> Entities() => World.Active?.ActiveMap?.Entities.Where(e => e != null && !e.IsDestroyed).ToList()
                                          ?? new List<Entity>();

        /// <summary>
        /// This maps an entity to the name it was first given in this session.
        /// </summary>
        static readonly Dictionary<Entity, string> _names = new();
        /// <summary>
        /// This holds the last number handed out per kind. Numbers are not reused until NewGame or
        /// load clears it.
        /// </summary>
        static readonly Dictionary<string, int> _counts = new();

        /// <summary>A human by short name; anything else by its kind and a number kept for the session,
        /// e.g. Bed#2, Table#1, HuntingRifle#1 (kind = Bed for every bed, else the dec name).</summary>
        static string NameOf(Entity e)
        {
            if (e == null) return "-";
            // Humans with a short name use it unnumbered.
            if (e is Human h && !string.IsNullOrEmpty(h.Name?.ShortName)) return h.Name.ShortName;
            if (_names.TryGetValue(e, out var n)) return n;
            // All beds share the kind "Bed". Other entities use the dec name, or the type name
            // without a dec, with spaces removed.
            string key = e is Bed ? "Bed" : (e.Dec?.DecName ?? e.GetType().Name).Replace(" ", "");
            _counts[key] = _counts.TryGetValue(key, out var c) ? c + 1 : 1;
            // Numbers follow first sight: the third new table seen becomes Table#3.
            return _names[e] = key + "#" + _counts[key];
        }

        /// <summary>An agent and a target by name; false (one line printed) when either is missing.</summary>
        static bool Pair(string agent, string target, out Agent a, out Entity t)
        {
            // The agent must be an Agent. The target may be any entity.
            var e = Find(agent); a = e as Agent; t = null;
            if (e != null && a == null) Console.WriteLine(agent + " is no agent");
            // The target is looked up only when the agent was found, so one failure prints one
            // line.
            return a != null && (t = Find(target)) != null;
        }

        static Entity Find(string name, bool quiet = false)
        {
            // Naming every entity first keeps numbers independent of which name is being searched.
            foreach (var x in Entities()) NameOf(x);
            // The comparison ignores case. A bare kind such as "bed" falls back to "bed#1", the
            // first bed named.
            var e = Entities().FirstOrDefault(x => string.Equals(NameOf(x), name, StringComparison.OrdinalIgnoreCase))
                    ?? (name.Contains('#') ? null : Entities().FirstOrDefault(x => string.Equals(NameOf(x), name + "#1", StringComparison.OrdinalIgnoreCase)));
            if (e == null && !quiet) Console.WriteLine("no such entity: " + name);
            return e;
        }

        /// <summary>The exact label first, else the first one the text starts (case and runs of spaces ignored).</summary>
        static T Match<T>(IList<T> items, Func<T, string> label, string text) where T : class
        {
            // An empty text returns null, since every label would start with it.
            if (string.IsNullOrEmpty(text)) return null;
            static string N(string s) => s == null ? null : string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            text = N(text);
            // An exact match wins over a prefix: for text "Ca", the label "Ca" is chosen over an
            // earlier "Carry".
            return items.FirstOrDefault(x => string.Equals(N(label(x)), text, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(x => N(label(x))?.StartsWith(text, StringComparison.OrdinalIgnoreCase) == true);
        }

        static void Show()
        {
            var map = World.Active?.ActiveMap;
            if (map == null) { Console.WriteLine("no map"); return; }
            Console.WriteLine("now " + World.Active.Time.CurrentTime);
            foreach (var e in Entities())
            {
                var tile = e.PositionWorld.ToMapSpace();
                string at = $"({tile.X},{tile.Z})";
                if (e is Human h)
                {
                    var hp = h.Health;
                    // State reads as dead, downed or up, followed by the health ratio as a
                    // percentage.
                    string state = hp == null ? "?" : (hp.IsDead ? "dead" : hp.IsDowned ? "downed" : "up") + $" {hp.HealthRatio:P0}";
                    string food = h.Needs != null ? $"{h.Needs.GetNormalizedValue(NeedDecOf.Food):0.00}" : "-";
                    string task = h.ActiveTask?.ToString() ?? "idle";
                    Console.WriteLine($"  {NameOf(h),-10} {h.Faction?.DecName,-9} {at,-8} {state}, food {food}, task {task}");
                }
                else Console.WriteLine($"  {NameOf(e),-10} {at}");
            }
            // Only layers with children are listed, and each child counts as a tile.
            for (int i = 0; i < GameRoot.MainNode.GetChildCount(); i++)
            {
                var layer = GameRoot.MainNode.GetChild(i);
                if (layer.GetChildCount() > 0) Console.WriteLine($"  layer {layer.Name}: {layer.GetChildCount()} tiles");
            }
        }
    }
}
