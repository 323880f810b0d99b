namespace AshChains;

/// <summary>
/// The balance knobs in one place.
/// </summary>
internal static class ChainsTunables
{
    /// <summary>Days a captured prisoner stays unconscious before they can get up.
    /// Set from the mod's settings menu at runtime (ChainsSettings); this is the
    /// default.</summary>
    public static double IncapDays = 3.0;

    /// <summary>Below this pain a captive counts as recovered.</summary>
    public static float RecoveredPainBelow = 0.85f;

    /// <summary>Resistance worn off per day by recruiting sessions, spread over the
    /// day's visits. This is the base of the break curve.</summary>
    public static float BreakPerDay = 2f;

    /// <summary>Extra break per day added per level of the warden's speech skill.</summary>
    public static float BreakPerSocialLevelPerDay = 0.25f;

    /// <summary>Expected number of visits a warden makes per day.
    /// Used to spread BreakPerDay across the day.</summary>
    public static int WardenVisitsPerDay = 3;

    /// <summary>
    /// Minimum game hours between warden visits.
    /// </summary>
    public static int HoursBetweenVisits = 8;
    /// <summary>
    /// Minimum game hours between interrogation or torture sessions.
    /// </summary>
    public static int HoursBetweenCoercions = 24;

    /// <summary>Chance a single interrogation turns up something useful, before
    /// skill is added. Per visit.</summary>
    public static float InterrogateInfoChance = 0.25f;

    /// <summary>Chance a single torture session turns up something useful, before
    /// skill is added.</summary>
    public static float TortureInfoChance = 0.45f;

    /// <summary>Warden speech skill adds this much per level to either chance.</summary>
    public static float InfoChancePerSocialLevel = 0.02f;

    /// <summary>A successful session banks this fraction of the active
    /// ResearchItemDec's cost as progress.</summary>
    public static float InterrogateResearchFraction = 0.10f;
    /// <summary>
    /// Twice the interrogation fraction: a successful torture banks 20 percent of the research
    /// cost.
    /// </summary>
    public static float TortureResearchFraction = 0.20f;

    /// <summary>What a session does to a captive's resistance and trauma.</summary>
    public static float InterrogateResistance = 2f;
    /// <summary>
    /// Trauma and resistance added per session; torture adds three times as much as interrogation.
    /// </summary>
    public static float InterrogateTrauma = 0.4f;
    public static float TortureResistance = 6f;
    public static float TortureTrauma = 1.2f;

    /// <summary>Torso damage dealt by one torture session.</summary>
    public static float TortureDamage = 6f;

    /// <summary>Trauma is capped rather than left to climb without bound.</summary>
    public static float TraumaCap = 6f;

    /// <summary>Trauma healed per game day while the captive is neither hungry nor bleeding.</summary>
    public static float TraumaHealPerDay = 0.10f;

    /// <summary>Trauma added per game day spent hungry or bleeding.</summary>
    public static float NeglectTraumaPerDay = 0.15f;
    /// <summary>
    /// A captive whose normalised food need is below this counts as hungry for neglect trauma.
    /// </summary>
    public static float NeglectHungerBelow = 0.25f;

    /// <summary>How far up a blocker chain an escape attempt will clear before
    /// giving up.</summary>
    public static int EscapeBlockerLookahead = 6;

    /// <summary>How far an escaping prisoner will go looking for a weapon.</summary>
    public static float EscapeWeaponSearchRange = 12f;

    /// <summary>Below this leg capability a pawn is too hobbled to keep fighting.</summary>
    public static float SubdueHobbledBelow = 0.75f;

    /// <summary>Pain above this counts a hostile as subduable.</summary>
    public static float SubduePainAbove = 0.4f;

    /// <summary>Below this move capability a pawn counts as down.</summary>
    public static float SubdueMinCapability = 0.15f;

    /// <summary>Health below which an escaping prisoner limps.</summary>
    public static float EscapeLimpBelowHealth = 0.5f;

    /// <summary>How much melee experience counts toward the subdue odds, and the flat
    /// bonus on top of it.</summary>
    public static float SubdueMeleeExp = 150f;
    /// <summary>
    /// Flat amount added to the subdue odds, whatever the melee experience.
    /// </summary>
    public static float SubdueBaseGrip = 5f;
}
