using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChainsOfAsh.Tests
{
    /// <summary>The tests' own temp folder, made fresh and set before anything reads the temp path,
    /// so the mod's log, dev file and settings of a run stay out of the user's temp folder.</summary>
    static class OwnTemp
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Set()
        {
            string temp = Path.Combine(AppContext.BaseDirectory, "tmp");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }
    }

    /// <summary>
    /// Plays the example as a person would: the mod loads once per process (a second start
    /// stands down), each test starts a new game on a map and types commands; what the example
    /// prints, the mod's log lines among it, comes back as text.
    /// </summary>
    public static class Play
    {
        public static readonly string DefaultMap = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "map.txt"));

        static Play() => Quiet(() => Program.Start(dev: true, loader: false));

        /// <summary>A new game on the map (the example's default map when none is given).</summary>
        public static string NewGame(string map = null) => Quiet(() => Program.NewGame(map ?? DefaultMap));

        /// <summary>Types each line; returns all that was printed.</summary>
        public static string Do(params string[] lines) => Quiet(() => { foreach (var l in lines) Program.Step(l); });

        static string Quiet(Action act)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { act(); }
            finally { Console.SetOut(was); }
            return sw.ToString();
        }
    }
}
