using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using HarmonyLib;
using System;
using System.Linq;

namespace AshChains
{
    /// <summary>
    /// Makes sure the mod's runtime decs exist before a saved game starts loading.
    /// </summary>
    [GamePatch(typeof(Ascent.UI.SaveMenu), "StartLoadFromFile")]
    public static class Patch_SaveMenu_StartLoadFromFile
    {
        /// <summary>
        /// Skips this patch when the loader assembly is present, since the loader patches this
        /// method itself; the runtime decs then come from the InitializeDecs postfix alone.
        /// </summary>
        static bool Prepare()
        {
            // Detects the loader by assembly name only; renaming that assembly would make both
            // patches run.
            bool loaderPresent = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.GetName().Name == "AshLoader");
            if (!loaderPresent)
                return true;
            ChainsMod.Log("[patch:StartLoadFromFile] the RenriMex loader is present — pre-load guard "
                + "skipped (it patches this method itself); runtime decs come from the InitializeDecs "
                + "postfix alone.");
            // Returning false tells Harmony not to apply this patch class at all.
            return false;
        }

        public static void Prefix()
        {
            try {
                // Runs before the load starts so the saved references can resolve to decs that
                // already exist.
                RuntimeDecs.EnsureAll("pre-load");
            }
            catch (Exception ex) {
                // The exception is only logged, so a failed ensure never stops the load from
                // starting.
                ChainsMod.Log("[patch:StartLoadFromFile] " + ex.Message);
            }
        }
    }
}
