/*
 * Runs a diagnostic pass before saving, writing only to the mod log. It first counts repeated
 * names in the game's static male and female hairstyle lists and reports them beside the database
 * size. It then checks each spawned pawn on the active map to see whether its hairstyle is the
 * very object the database returns for that name, logging one line per mismatch and then a
 * summary. Any exception is swallowed, so the check cannot interrupt a save.
 */
using Ascent.Entities;
using Ascent.Maps;
using Dec;

namespace AshChains
{
    internal static class SaveCanary
    {
        public static void CheckBeforeSave()
        {
            try
            {
                Map map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null)
                    return;

                // ---- 1. the cache itself: does it have landmines in it? -------------------
                int dbCount = Database<HairStyleDec>.List.Length;
                // Counts surplus copies rather than distinct names: a name listed three times adds
                // 2.
                int duplicatesMale = CountDuplicateNames(Ascent.Entities.HairStyleDec.AllMaleStyles);
                int duplicatesFemale = CountDuplicateNames(Ascent.Entities.HairStyleDec.AllFemaleStyles);
                ChainsMod.Log(
                    $"[canary] hairstyle cache: db={dbCount}, " +
                    $"AllMaleStyles={Ascent.Entities.HairStyleDec.AllMaleStyles.Count} (dupes={duplicatesMale}), " +
                    $"AllFemaleStyles={Ascent.Entities.HairStyleDec.AllFemaleStyles.Count} (dupes={duplicatesFemale}) — " +
                    (duplicatesMale + duplicatesFemale > 0
                        ? "★★ POLLUTED: a name appears more than once ⇒ the decs were parsed more than once " +
                        "AND the loader's DecCacheGuard did not restore the cache between parses. The surplus " +
                        "copies are landmines the save writer will refuse — this save will not load."
                        : "clean (one entry per name ⇒ the cache agrees with the database)"));

                // ---- 2. the live pawns: is THEIR hairstyle instance the one Dec.Database knows? ----
                // The writer stores "<DecName>_DELETED" unless db.Get(name) is the instance it holds.
                int unsaveable = 0;
                // Only non-null, non-destroyed pawns are counted, and this count is the
                // denominator of the summary line.
                int checkedCount = 0;
                foreach (Human human in map.GetSpawnedEntities<Human>()) {
                    if (human == null || human.IsDestroyed) continue;
                    checkedCount++;
                    HairStyleDec style = human.Appearance?.HairStyle;
                    string why = null;
                    // At most one reason is recorded per pawn, tried in order: missing appearance,
                    // missing hairstyle, then a database entry that is not the same object.
                    if (human.Appearance == null)
                        why = "appearance is null";
                    else if (style == null)
                        why = "hairstyle is null";
                    else if (!ReferenceEquals(Database<HairStyleDec>.Get(style.DecName), style)) {
                        // Null means the name is not registered at all; non-null means the
                        // database holds another object under the same name.
                        HairStyleDec inDb = Database<HairStyleDec>.Get(style.DecName);
                        bool inList = System.Array.IndexOf(Database<HairStyleDec>.List, style) >= 0;
                        // Matched by reference so that an equal-looking but distinct copy in the
                        // static lists does not count as found.
                        bool inStaticList = ContainsByReference(Ascent.Entities.HairStyleDec.AllMaleStyles, style)
                            || ContainsByReference(Ascent.Entities.HairStyleDec.AllFemaleStyles, style);
                        why = $"hairstyle '{style.DecName}' → will serialize as '{style.DecName}_DELETED' and the save "
                            + $"will NOT load. db.Get={(inDb == null ? "NULL (not registered!)" : "a DIFFERENT instance")}, "
                            + $"pawnsInstanceIsInDbList={inList}, cameFromTheStaticCache={inStaticList}, "
                            + $"dbCount={Database<HairStyleDec>.List.Length}";
                    }

                    if (why != null) {
                        unsaveable++;
                        ChainsMod.Log($"[canary] ★★ {human.Name?.ShortName} ({human.Faction?.DecName}): {why}");
                    }
                }

                // Any pawn with a recorded reason counts here, including those with a null
                // appearance or hairstyle.
                if (unsaveable > 0)
                    ChainsMod.Log($"[canary] ★★ {unsaveable} of {checkedCount} pawn(s) ARE UNSAVEABLE — this save will not load. " +
                        $"Something has replaced dec instances underneath the live pawns. QUIT WITHOUT SAVING.");
                else
                    ChainsMod.Log($"[canary] appearance OK — {checkedCount} pawn(s) will serialize cleanly.");
            }
            catch
            {
                // The canary must never break a save. If the API differs, say nothing.
            }
        }

        /// <summary>
        /// Linear scan using reference identity only.
        /// </summary>
        private static bool ContainsByReference(System.Collections.Generic.List<HairStyleDec> list, HairStyleDec dec)
        {
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], dec))
                    return true;
            return false;
        }

        /// <summary>
        /// Uses ordinal name comparison and skips null entries; for names [a, b, a, a] the result
        /// is 2.
        /// </summary>
        private static int CountDuplicateNames(System.Collections.Generic.List<HairStyleDec> list)
        {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            int dupes = 0;
            foreach (HairStyleDec dec in list) {
                if (dec != null && !seen.Add(dec.DecName))
                    dupes++;
            }

            return dupes;
        }
    }
}
