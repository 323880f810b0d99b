using Ascent.Entities;
using Dec;

namespace AshChains;

/// <summary>
/// Gets or creates the damage type used by <see cref="Coercion"/>'s torture wound:
/// labelled "torture wound", it causes bleeding and a little pain per severity.
/// </summary>
internal static class TortureDamage
{
    internal const string DecName = "AshTorture";
    static DamageTypeDec _dec;

    public static DamageTypeDec Get()
    {
        try
        {
            // Compares by reference with the database entry, so a replaced entry is set up again.
            if (_dec is not null && Database<DamageTypeDec>.Get(DecName) == _dec) return _dec;

            var dec = Database<DamageTypeDec>.Get(DecName) ?? Database.Create<DamageTypeDec>(DecName);
            if (dec is null) { ChainsMod.Log("[coerce] could not get/create the torture DamageTypeDec"); return null; }

            // Re-applied every time the entry is set up, which overwrites any values loaded with
            // it.
            dec.InjuryLabel = "torture wound";
            dec.CausesBleed = true;
            dec.PainPerSeverity = 0.02f;
            _dec = dec;
            return _dec;
        }
        catch (System.Exception e)
        {
            ChainsMod.Log("[coerce] torture dec failed: " + e.Message);
            return null;
        }
    }
}
