/*
 * Runs a starvation clock for each captive from the render tick. Every 60 ticks it samples game
 * time, and for each captive on the active map whose food need is empty it adds the elapsed
 * seconds to that captive's CaptiveState record. The total decides when a Torso malnutrition
 * injury lands and when the captive is killed. Eating zeroes the clock, whether seen through OnFed
 * or as a food value above the empty threshold. MalnutritionDamage supplies the damage type that
 * Injure needs, the class also builds the medical and warden text lines, and a patch adds a
 * Prisoner tab with its own icon to a captive's info panel.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Managers;
using Ascent.Maps;
using Ascent.Maps.Generation;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using RenriMex.NativeKit;
using Dec;
using JsonProperty = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace AshChains
{
    /// <summary>
    /// Keeps track of captives' hunger: while a captive's belly is empty a starvation clock runs,
    /// a malnutrition injury lands every 6h of it, and the captive dies at 72h.
    /// Injury and death go through Health, never Destroy.
    /// </summary>
    internal static class PrisonerNeeds
    {
        /// <summary>
        /// Game-time seconds per hour; also the most elapsed time a single sample may count.
        /// </summary>
        private const double Hour = 3600.0;
        /// <summary>
        /// A normalized food value at or below this counts as an empty belly and lets the clock
        /// advance.
        /// </summary>
        private const float EmptyBelly = 0.001f;
        private const double DamageEveryHours = 6.0;
        private const double DeathAfterHours = 72.0;
        /// <summary>
        /// At one hit per 6h this cap is reached at 60h, so the last 12h before the 72h death add
        /// no further injuries.
        /// </summary>
        private const int MaxHits = 10;
        private const float DamagePerHit = 5f;
        private const float Penetration = 100f; // pierce armour — nobody is armoured in a cell

        /// <summary>
        /// Game time at the previous sample, in seconds; -1 means unseeded, so the next sample only
        /// records the time and advances no clock.
        /// </summary>
        static double _lastSeconds = -1;
        static int _tick;
        const int SampleEveryTicks = 60;

        /// <summary>The empty-belly clock restarts when a captive eats.</summary>
        public static void OnFed(Agent captive)
        {
            var rec = CaptiveState.RecordOf(captive);
            if (rec == null)
                return;
            // Both the seconds and the hit count reset, so the next fast earns its first injury
            // only after another full 6h.
            rec.StarveSeconds = 0.0;
            rec.StarveHits = 0;
        }

        /// <summary>RenderTick postfix: one sampling step every 60 ticks, off until a captive exists.</summary>
        public static void OnTick()
        {
            try
            {
                var world = World.Active;
                if (world == null)
                {
                    // Clearing the seed whenever there is no world or no captive keeps the gap
                    // before the next real sample from being counted as starvation.
                    _lastSeconds = -1;
                    return;
                }
                if (!CaptiveState.AnyCaptives)
                { _lastSeconds = -1; return; }
                // The tick counter only advances while captives exist and is never reset, so the
                // throttle phase carries over between sessions.
                if ((_tick++ % SampleEveryTicks) != 0)
                    return;

                var now = world.Time.CurrentTime.TotalSeconds;
                if (_lastSeconds < 0)
                {
                    _lastSeconds = now;
                    return;
                }
                double dt = now - _lastSeconds;
                _lastSeconds = now;
                if (dt <= 0) return;
                // Example: a 5-hour jump between samples counts as 3600 s, so one sample adds at
                // most one hour to any clock.
                if (dt > Hour) dt = Hour; // a time skip / load gap: at most an hour of clock

                var map = world.ActiveMap;
                foreach (var a in CaptiveState.All)
                {
                    // Captives on a map other than the active one are skipped, so their clocks
                    // pause instead of running.
                    if (!(a is Human captive) || captive.IsDestroyed || captive.Needs == null
                        || captive.Health == null || captive.Map != map)
                        continue;
                    var rec = CaptiveState.RecordOf(captive);
                    if (rec == null)
                        continue;
                    // Coercion is updated for every eligible captive on each sample, fed or not,
                    // before the food check.
                    Coercion.Update(captive, rec);
                    if (captive.Needs.GetNormalizedValue(NeedDecOf.Food) > EmptyBelly)
                    {
                        if (rec.StarveSeconds > 0) // fed by any path: the clock restarts
                        {
                            rec.StarveSeconds = 0;
                            rec.StarveHits = 0;
                        }
                        continue;
                    }
                    rec.StarveSeconds += dt;
                    if (rec.StarveSeconds >= DeathAfterHours * Hour)
                    {
                        Starve(captive);
                        continue;
                    }
                    // Example: after 13h of empty belly hitsDue is 2; with StarveHits at 1 the
                    // count becomes 2 and one injury is dealt. The count is raised before Injure
                    // runs, so a hit skipped by the torso cap or lost to a failure still uses up
                    // that slot.
                    int hitsDue = (int)(rec.StarveSeconds / (DamageEveryHours * Hour));
                    if (hitsDue > rec.StarveHits && rec.StarveHits < MaxHits)
                    {
                        rec.StarveHits = Math.Min(hitsDue, MaxHits);
                        Injure(captive);
                    }
                }
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[needs] tick failed: " + ex.Message);
            }
        }

        static void Injure(Human captive)
        {
            try
            {
                var dec = MalnutritionDamage.Get();
                if (dec == null)
                    return;
                // The near-death cap applies only with a ComplexHealthTracker; any other tracker
                // takes every hit.
                if (captive.Health is ComplexHealthTracker complex)
                {
                    float have = complex.GetTotalDamageFor("Torso");
                    float cap = complex.GetScaledMaxHealthFor("Torso");
                    // Example: with a Torso cap of 40 and 34 damage already taken, 34 + 5 >= 39,
                    // so the hit is skipped.
                    if (have + DamagePerHit >= cap - 1f)
                        return; // a starving captive stops worsening a little shy of the kill line
                }
                captive.Health.Damage(new DamageData
                {
                    Amount = DamagePerHit,
                    Penetration = Penetration,
                    Type = dec,
                    HitPart = "Torso",
                    ReportLabel = "malnutrition",
                });
                ChainsMod.Log($"[needs] {Name(captive)} is starving — malnutrition worsens");
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[needs] injure failed: " + ex.Message);
            }
        }

        static void Starve(Human captive)
        {
            try
            {
                // The log line is written first so it appears even if the preparation or the kill
                // throws.
                ChainsMod.Log($"[needs] ★ {Name(captive)} has starved to death");
                CaptiveState.PrepareForVanillaExecute(captive);
                captive.Health.Kill();
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[needs] starvation death failed: " + ex.Message);
            }
        }

        /// <summary>Only the sampling clock is per-session.</summary>
        public static void Reset()
        {
            // The tick counter and every record's StarveSeconds and StarveHits are left as they
            // are; the next sample only reseeds the time.
            _lastSeconds = -1;
        }

        /// <summary>Medical-tab line: the food % vanilla shows, with a starvation note when it applies.</summary>
        public static string FoodLine(Human captive)
        {
            try
            {
                if (captive?.Needs == null)
                    return "Food: —";
                // Example: a food value of 0.004 rounds to 0%, yet it lies above the empty
                // threshold, so no clock runs.
                int pct = (int)Math.Round(captive.Needs.GetNormalizedValue(NeedDecOf.Food) * 100f);
                double starve = CaptiveState.RecordOf(captive)?.StarveSeconds ?? 0.0;
                if (starve <= 0)
                    return $"Food: {pct}%";
                // Whole hours are rounded up: after 10.5h of starving, 72 - 10.5 = 61.5 is shown
                // as 62h; the clamp keeps it from going below 0.
                int hoursLeft = (int)Math.Max(0, Math.Ceiling(DeathAfterHours - starve / Hour));
                return $"Food: {pct}% — STARVING (dies in {hoursLeft}h)";
            }
            catch
            {
                return "Food: —";
            }
        }

        /// <summary>Medical-tab injury line — bleeding urgency above everything else.</summary>
        public static string HealthLine(Human captive)
        {
            try
            {
                if (!(captive?.Health is ComplexHealthTracker h))
                    return "";
                // Bleeding takes precedence over the unconscious and downed lines.
                if (h.BleedRate > 0f)
                {
                    double secsLeft = h.TimeUntilBleedout;
                    double hoursLeft = secsLeft / Hour;
                    // A bleed-out time outside the 0 to 1000 hour range falls back to a generic
                    // prompt instead of a number.
                    return hoursLeft > 0 && hoursLeft < 1000
                        ? $"BLEEDING — dies in {hoursLeft:0.#}h without treatment"
                        : "BLEEDING — treat them";
                }
                if (CaptiveState.RecordOf(captive) is { } rec && rec.CapturedAt > 0) // older saves: 0, so no line
                {
                    // Days left are IncapDays minus the days since capture, counted at 86400 s per
                    // day; the plural is dropped below 1.5, so 1.4 reads as "1.4 day".
                    double left = ChainsTunables.IncapDays - (CaptiveState.NowSeconds() - rec.CapturedAt) / 86400.0;
                    if (left > 0)
                        return $"Unconscious — coming round in about {left:0.#} day{(left < 1.5 ? "" : "s")}";
                }
                // Once the countdown has run out or there is no record, IsDowned chooses between
                // the injured and awake lines.
                return h.IsDowned ? "Injured — still unable to stand" : "Awake";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Warden-detail line: empty once a Warden is assigned; a warning while food is low and nobody holds the job.</summary>
        public static string WardenLine(Human captive)
        {
            try
            {
                if (WardenWork.AnyWardenAssigned())
                    return "";
                // No warning while needs are missing or food is at 75% or above.
                if (captive?.Needs == null || captive.Needs.GetNormalizedValue(NeedDecOf.Food) >= 0.75f)
                    return "";
                return "No colonist is assigned to Warden work — this prisoner will not be fed.";
            }
            catch
            {
                return "";
            }
        }

        static string Name(Agent captive)
        {
            return captive?.Name?.ShortName ?? "captive";
        }
    }

    /// <summary>
    /// Damage type for a malnourished captive: a DamageTypeDec fetched or created at runtime.
    /// </summary>
    internal static class MalnutritionDamage
    {
        internal const string DecName = "AshMalnutrition";
        static DamageTypeDec _dec;

        public static DamageTypeDec Get()
        {
            try
            {
                // The cached dec is reused only while the database still returns that same
                // instance; otherwise it is fetched or created again.
                if (_dec != null && Database<DamageTypeDec>.Get(DecName) == _dec)
                    return _dec;
                var dec = Database<DamageTypeDec>.Get(DecName) ?? Database.Create<DamageTypeDec>(DecName);
                if (dec == null)
                {
                    ChainsMod.Log("[needs] could not get/create malnutrition DamageTypeDec");
                    return null;
                }
                // These fields are set on every refetch, so a dec already present in the database
                // also gets these values.
                dec.InjuryLabel = "malnutrition";
                dec.CausesBleed = false;
                dec.PainPerSeverity = 0.01f;
                dec.DeflectsTo = null;
                _dec = dec;
                return _dec;
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[needs] malnutrition dec failed: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Prisoner tab in the entity info panel, added to captives only.
    /// </summary>
    [GamePatch(typeof(EntityInfo), nameof(EntityInfo.GetButtons), new Type[] { typeof(Entity) })]
    internal static class PrisonerTabPatch
    {
        static Texture2D _icon;
        static bool _tried;

        static void Postfix(Entity entity, ref IEnumerable<ButtonData> __result)
        {
            // Non-human entities and humans who are not captives keep the stock buttons unchanged.
            if (!(entity is Human h) || !CaptiveState.IsCaptive(h))
                return;
            var button = new ButtonData
            {
                Label = "Prisoner",
                Icon = ChainsIcon(),
                OnClick = () =>
                {
                    // Each click builds a new PrisonerInfo, and EnsureContent runs only after
                    // OpenEntityInfo has attached it to the entity.
                    var panel = new PrisonerInfo();
                    SelectionInfo.OpenEntityInfo(panel, entity);
                    panel.EnsureContent();
                },
            };
            // Concat adds the Prisoner button after the game's own buttons.
            __result = __result.Concat(new[] { button });
        }

        /// <summary>
        /// The Prisoner tab's icon, loaded once from the mod's Textures folder.
        /// Falls back to the vanilla health icon if loading fails.
        /// </summary>
        static Texture2D ChainsIcon()
        {
            if (_tried)
                return _icon;
            // _tried is set before loading, so a missing or failing file is logged once and never
            // retried; later calls return whatever _icon ended up as.
            _tried = true;
            try
            {
                string dll = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The PNG is looked up in a Textures folder one level above the directory holding
                // the assembly.
                string png = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(dll, "..", "Textures", "prisoner_chains.png"));
                if (System.IO.File.Exists(png))
                {
                    var img = Image.LoadFromFile(png);
                    if (img != null)
                        _icon = ImageTexture.CreateFromImage(img);
                }
                else
                    ChainsMod.Log("[icon] not found: " + png);
            }
            catch (Exception ex)
            {
                ChainsMod.Log("[icon] load failed: " + ex.Message);
            }
            // The fallback also covers a file that exists but yields no image.
            _icon ??= ResourceLoader.Load<Texture2D>("res://UI/Health/HealthIcon.png",
                cacheMode: ResourceLoader.CacheMode.Reuse);
            return _icon;
        }
    }
}
