/*
 * Turns each GamePatch attribute on the assembly's types into one Harmony patch. For each
 * attribute, an optional Prepare decides whether to go on, Target resolves the method to patch,
 * and the class's Prefix and Postfix become the hooks. Each attribute has its own try, so a
 * failure is logged and the loop moves on.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Applies every [GamePatch] class of an assembly: each attribute names a target, found by its
    /// Kind; a class whose Prepare returns false is skipped; its Prefix and Postfix are applied.
    /// A target that cannot be found or patched is logged as a GamePatchException, and the rest
    /// still apply.
    /// </summary>
    internal static class GamePatches
    {
        /// <summary>
        /// Lets Prefix, Postfix and Prepare be found whatever their visibility, and whether they
        /// are static or instance.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static void Apply(Harmony harmony, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
                foreach (var patch in type.GetCustomAttributes<GamePatchAttribute>(false))
                {
                    try
                    {
                        var prepare = type.GetMethod("Prepare", Any, Type.EmptyTypes);
                        // Prepare is invoked with no target, so it must be static; only a literal
                        // false skips the attribute, and a void or non-bool result lets patching
                        // go on.
                        if (prepare != null && prepare.Invoke(null, null) is false) continue;
                        var target = Target(patch) ?? throw new GamePatchException(
                            $"{type.FullName}: target {patch.Type?.FullName}.{patch.Member} ({patch.Kind}) not found", null);
                        // If the name is overloaded, GetMethod throws AmbiguousMatchException,
                        // which the catch below logs.
                        var prefix = type.GetMethod("Prefix", Any);
                        var postfix = type.GetMethod("Postfix", Any);
                        harmony.Patch(target, prefix == null ? null : new HarmonyMethod(prefix),
                            postfix == null ? null : new HarmonyMethod(postfix));
                    }
                    catch (Exception ex)
                    {
                        var gx = ex as GamePatchException ?? new GamePatchException(
                            $"{type.FullName}: patching {patch.Type?.FullName}.{patch.Member} failed: {ex.GetBaseException().Message}", ex);
                        AshChains.ChainsMod.Log("[patch] " + gx.Message);
                    }
                }
        }

        static MethodBase Target(GamePatchAttribute patch)
        {
            if (patch.Type == null) return null;
            // Without Args, the default case takes the first method of that name declared on Type
            // itself, then falls back to AccessTools.Method, which also searches base types; with
            // Args it picks that exact overload.
            return patch.Kind switch
            {
                GamePatchKind.Getter => AccessTools.PropertyGetter(patch.Type, patch.Member),
                GamePatchKind.Setter => AccessTools.PropertySetter(patch.Type, patch.Member),
                GamePatchKind.Constructor => AccessTools.Constructor(patch.Type, patch.Args),
                _ => patch.Args != null
                    ? AccessTools.Method(patch.Type, patch.Member, patch.Args)
                    : AccessTools.GetDeclaredMethods(patch.Type).FirstOrDefault(m => m.Name == patch.Member)
                      ?? AccessTools.Method(patch.Type, patch.Member),
            };
        }
    }
}
