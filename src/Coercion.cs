using System;
using System.Linq;
using Godot;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.UI;
using Dec;

namespace AshChains;

/// <summary>
/// Warden sessions on captives.
///
///   Recruit      — wears resistance down; trauma lets less of each session through.
///   Interrogate  — may turn up research progress or an unknown location, at a
///                  chance that scales with the warden's speech skill. Adds a
///                  little resistance and trauma.
///   Torture      — pays out more often, adds more resistance and trauma, and
///                  wounds the captive.
/// </summary>
internal static class Coercion
{
    /// <summary>
    /// How much of a recruiting session gets through, given the captive's trauma:
    /// 1 / (1 + trauma), so 1.0 at zero trauma and less as trauma grows.
    /// </summary>
    public static float BreakMultiplier(CaptiveRecord rec)
        => rec is null ? 1f : 1f / (1f + Math.Max(0f, rec.Trauma));

    /// <summary>
    /// Run one coercion session. Returns a line for the overlay; null for an
    /// unknown mode.
    /// </summary>
    public static string Session(Human warden, Human prisoner, PrisonerMode mode, CaptiveRecord rec)
    {
        float social = 0f;
        // A missing skill tracker or a failing lookup leaves the skill at zero, the base rate.
        try { social = warden.Skills?.GetLevel(SkillDecOf.Speech) ?? 0f; } catch { }

        switch (mode)
        {
            case PrisonerMode.Recruit:
            {
                // Clamped to at least one, so a zero or negative visit count cannot divide by
                // zero.
                int visits = Math.Max(1, ChainsTunables.WardenVisitsPerDay);
                // Example: speech 8 gives (2 + 8 × 0.25) / 3 ≈ 1.33 per visit; with trauma 1 only
                // half, about 0.67, gets through.
                float raw = (ChainsTunables.BreakPerDay
                             + social * ChainsTunables.BreakPerSocialLevelPerDay) / visits;
                float eff = raw * BreakMultiplier(rec);
                bool broken = CaptiveState.Break(prisoner, eff);
                // The note appears only above 0.05 trauma, where the multiplier falls below about
                // 95 percent.
                string hurtNote = rec is not null && rec.Trauma > 0.05f
                    ? $" (only {BreakMultiplier(rec)*100f:0}% of {raw:0.00} got through — they have been hurt)"
                    : "";
                return $"talked to {prisoner.Name?.ShortName} (-{eff:0.00} resistance){hurtNote}"
                       + (broken ? " — THEY ARE READY TO RECRUIT" : "");
            }

            case PrisonerMode.Interrogate:
            {
                // Example: speech 10 gives 0.25 + 0.2 = 0.45; torture at the same skill gives
                // 0.65.
                float chance = ChainsTunables.InterrogateInfoChance
                               + social * ChainsTunables.InfoChancePerSocialLevel;
                bool found = TryLearnSomething(prisoner, chance,
                    ChainsTunables.InterrogateResearchFraction);
                // Resistance and trauma are added whether or not the captive talked.
                Harden(rec, ChainsTunables.InterrogateResistance, ChainsTunables.InterrogateTrauma);
                return $"interrogated {prisoner.Name?.ShortName} "
                       + $"(+{ChainsTunables.InterrogateResistance:0.#} resistance, +{ChainsTunables.InterrogateTrauma:0.0} trauma)"
                       + (found ? " — THEY TALKED" : " — they gave you nothing");
            }

            case PrisonerMode.Torture:
            {
                float chance = ChainsTunables.TortureInfoChance
                               + social * ChainsTunables.InfoChancePerSocialLevel;
                bool found = TryLearnSomething(prisoner, chance,
                    ChainsTunables.TortureResearchFraction);
                Harden(rec, ChainsTunables.TortureResistance, ChainsTunables.TortureTrauma);
                // A false result means the hit was skipped to keep the torso short of its limit;
                // the rest of the session still applies.
                bool wounded = Wound(prisoner);
                return $"tortured {prisoner.Name?.ShortName} "
                       + $"(+{ChainsTunables.TortureResistance:0.#} resistance, +{ChainsTunables.TortureTrauma:0.0} trauma"
                       + (wounded ? ", wounded" : ", too badly hurt to survive more") + ")"
                       + (found ? " — THEY TALKED" : " — they gave you nothing");
            }

            default:
                return null;
        }
    }

    static void Harden(CaptiveRecord rec, float resistance, float trauma)
    {
        if (rec is null) return;
        // Resistance has no upper bound; only trauma is capped.
        rec.Resistance += resistance;
        rec.Trauma = Math.Min(ChainsTunables.TraumaCap, rec.Trauma + trauma);
    }

    /// <summary>
    /// Rolls whether a session turns up something: progress on the active research
    /// or an unknown destination, each granted through a confirmation dialog.
    /// </summary>
    static bool TryLearnSomething(Human prisoner, float chance, float researchFraction)
    {
        try
        {
            // The chance is capped at 0.95, so high speech skill can never make a payout certain.
            if (GD.Randf() >= Math.Clamp(chance, 0f, 0.95f)) return false;

            var world = World.Active;
            var expeditions = world?.ExpeditionManager;
            var research = world?.ResearchManager;
            // The managers are read with null-propagation, so this returns before either of them
            // is used.
            if (world is null) return false;

            DestinationDec dest = UnknownDestination(expeditions);
            ResearchItemDec item = research?.ActiveResearch;
            bool canResearch = item is not null && research is not null;

            if (dest is null && !canResearch)
            {
                ChainsMod.Log("[coerce] they talked, but there was nothing useful to learn " +
                              "(no research underway, and no locations left unknown)");
                return false;
            }

            // With both payouts possible, each is picked half the time; with only one, that one is
            // used.
            if (canResearch && (dest is null || GD.Randf() < 0.5f))
            {
                // At least one point of progress, so a low-cost item still gains from a success.
                float amount = Math.Max(1f, item.Cost * researchFraction);
                DialogMaker.MakeTextBoxWithConfirm("They talked",
                    prisoner.Name?.FullName + " gives up what they know about " + item.Label
                    + " — your researchers make progress.",
                    () => research.AddProgress(amount));
                return true;
            }

            DialogMaker.MakeTextBoxWithConfirm("They talked",
                prisoner.Name?.FullName + " gives up a location: " + dest.Description?.Replace("\\n", "\n"),
                () => expeditions.AddDestination(dest));
            return true;
        }
        catch (Exception e)
        {
            ChainsMod.Log("[coerce] payout failed: " + e.Message);
            return false;
        }
    }

    static DestinationDec UnknownDestination(ExpeditionManager expeditions)
    {
        try
        {
            var all = Database<DestinationDec>.List;
            if (all is null || all.Length == 0 || expeditions?.AvailableDestinations is null) return null;

            // Skip destinations that are already available.
            var seen = expeditions.AvailableDestinations;
            // A destination counts as known when any available entry's Dec is the same instance.
            var fresh = all.Where(d => d is not null && seen.All(a => a.Dec != d)).ToArray();
            // The random range includes both ends, so fresh.Length - 1 is the last valid index.
            return fresh.Length == 0 ? null : fresh[GD.RandRange(0, fresh.Length - 1)];
        }
        catch { return null; }
    }

    /// <summary>
    /// Damages the captive's torso with the torture damage type, unless the hit would
    /// bring the torso within a point of its maximum. Returns whether the damage landed.
    /// </summary>
    static bool Wound(Human prisoner)
    {
        try
        {
            var dec = TortureDamage.Get();
            if (dec is null) return false;

            var health = prisoner.Health as ComplexHealthTracker;
            if (health is null) return false;

            float damage = health.GetTotalDamageFor("Torso");
            float max = health.GetScaledMaxHealthFor("Torso");
            // Example: torso max 40 and damage 28: 28 + 6 = 34 < 39 lands; at damage 33 the hit is
            // skipped.
            if (damage + ChainsTunables.TortureDamage >= max - 1f) return false;

            prisoner.Health.Damage(new DamageData
            {
                Amount = ChainsTunables.TortureDamage,
                Type = dec,
                HitPart = "Torso",
                ReportLabel = "torture",
            });
            return true;
        }
        catch (Exception e)
        {
            ChainsMod.Log("[coerce] wound failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Trauma drifts with game time: it grows while the captive is hungry or bleeding
    /// and heals otherwise.
    /// </summary>
    public static void Update(Human captive, CaptiveRecord rec)
    {
        if (rec is null || captive is null) return;

        double now = CaptiveState.NowSeconds();
        // The first call only stamps the time; trauma starts changing from the next call.
        if (rec.TraumaAt <= 0)
        {
            rec.TraumaAt = now;
            return;
        }

        // 86400 seconds in a day; one game hour gives about 0.0417 days.
        double days = (now - rec.TraumaAt) / 86400.0;
        // Zero or negative elapsed time leaves the stamp alone, so a clock going backwards changes
        // nothing.
        if (days <= 0) return;
        rec.TraumaAt = now;

        bool hungry = false, bleeding = false;
        try
        {
            hungry = captive.Needs is not null
                     && captive.Needs.GetNormalizedValue(NeedDecOf.Food) < ChainsTunables.NeglectHungerBelow;
        }
        catch { }
        try { bleeding = (captive.Health as ComplexHealthTracker)?.BleedRate > 0f; }
        catch { }

        // Either condition blocks healing for the whole elapsed span, which is judged by the state
        // at this call.
        if (hungry || bleeding)
        {
            rec.Trauma = Math.Min(ChainsTunables.TraumaCap, rec.Trauma + (float)(ChainsTunables.NeglectTraumaPerDay * days));
            return;
        }
        rec.Trauma = Math.Max(0f, rec.Trauma - (float)(ChainsTunables.TraumaHealPerDay * days));
    }
}
