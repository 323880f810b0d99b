using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The shared Harmony home: makes sure Harmony can be loaded before any patch is applied, and
    /// writes a start-up problem to the mod's log in the temp folder.
    /// </summary>
    internal static class HarmonyHome
    {
        public static bool Ensure(string modName, string logFile)
        {
            try
            {
                LoadHarmony();
                return true;
            }
            catch (Exception ex)
            {
                Report(modName, logFile, "Harmony could not be loaded, no patches applied: " + ex.Message);
                return false;
            }
        }

        /// <summary>Kept out of line, so a missing Harmony assembly fails here, inside Ensure's try.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LoadHarmony() => _ = typeof(HarmonyLib.Harmony).Assembly;

        public static void Report(string modName, string logFile, string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile),
                    DateTime.Now.ToString("HH:mm:ss") + "  [" + modName + "] " + message + Environment.NewLine);
            }
            catch { /* reporting never throws */ }
        }
    }
}
