using RenriMex.NativeKit;
using Dec;
using System;
using System.Runtime.CompilerServices;

namespace AshChains.Native
{
    /// <summary>
    /// Entry point of Chains of Ash: once the shared Harmony home is ready, the mod's patches
    /// are applied.
    /// </summary>
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try {
                // Stops without applying patches when the shared Harmony home is not ready.
                if (!HarmonyHome.Ensure("Chains of Ash", "ashchains.log"))
                    return;
                Start();
            }
            catch (Exception ex) {
                HarmonyHome.Report("Chains of Ash", "ashchains.log", "could not start: " + ex);
            }
        }

        /// <summary>
        /// Kept out of line, so the types used by Start load only when it is called, inside
        /// PostLoad's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start()
        {
            ChainsMod.ApplyAll("game mod loader");
        }
    }
}
