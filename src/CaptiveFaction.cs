using Ascent.Worlds;

namespace AshChains;

/// <summary>
/// The dedicated CAPTIVE faction. <see cref="CaptiveState.Capture"/> moves every
/// captive into this faction.
/// </summary>
public static class CaptiveFaction {
    /// <summary>
    /// Lookup key for both resolving and creating the dec. A different value would not find a dec
    /// already created under this one and would create a second one.
    /// </summary>
    public const string DecName = "AshCaptive";

    private static FactionDec _dec;

    /// <summary>The captive faction dec, creating it on first use.</summary>
    public static FactionDec Get() {
        if (_dec != null) {
            // A cached handle can diverge from the live Database entry. Never
            // serve a diverged handle — drop it and resolve fresh by name.
            try {
                if (Dec.Database<FactionDec>.Get(DecName) == _dec) {
                    return _dec;
                }
                ChainsMod.Log("[faction] ★ cached captive dec diverged from Database — re-resolving");
                _dec = null;
            } catch {
                // If we can't even probe, give back the cache rather than
                // forcing a second dec into existence.
                return _dec;
            }
        }

        try {
            // Resolve BY NAME first.
            _dec = Dec.Database<FactionDec>.Get(DecName);

            if (_dec == null) {
                // Only create when the by-name lookup found nothing.
                _dec = Dec.Database.Create<FactionDec>(DecName);
                if (_dec != null) {
                    _dec.DisplayName = "Captive";
                    _dec.IsPlayer = false;
                    _dec.DefaultRelationship = 50;       // neutral at worst — captivity is not a war by itself
                    // Set by reflection only if the field exists. When it is absent, the dec is
                    // left without it and no error is raised.
                    _dec.GetType().GetField("NoRelationshipChange")?.SetValue(_dec, true);
                }
            }
        } catch (System.Exception ex) {
            ChainsMod.Log("[faction] create failed: " + ex.Message);
        }

        // Null when creation returned null or threw. Callers must check, as Capture and
        // RescanForCaptives do.
        return _dec;
    }

    /// <summary>True if this faction is the captive faction.</summary>
    public static bool Is(FactionDec f) => f != null && f == Dec.Database<FactionDec>.Get(DecName);
}
