// Stand-in for the game's factions and their relations. Not the real game.
using System;
using System.Collections.Generic;

namespace Ascent.Worlds
{
    public partial class FactionDec : Dec.Dec
    {
        public string DisplayName;
        public bool IsPlayer;
        /// <summary>0..100: below 25 hostile, 75 and up friendly, neutral between.</summary>
        public int DefaultRelationship = 50;
    }

    public static partial class FactionDecOf
    {
        public static FactionDec Player => Make("Player", "Colony", true, 100);
        public static FactionDec Animals => Make("Animals", "Wildlife", false, 50);
        public static FactionDec Hostiles => Make("Hostiles", "Raiders", false, 0);

        /// <summary>Creates the game's factions in the Dec database if missing (game start).</summary>
        internal static void Initialize() { _ = Player; _ = Animals; _ = Hostiles; }

        static FactionDec Make(string name, string display, bool player, int rel)
        {
            var f = Dec.Database<FactionDec>.Get(name);
            if (f != null) return f;
            f = Dec.Database.Create<FactionDec>(name);
            f.DisplayName = display; f.IsPlayer = player; f.DefaultRelationship = rel;
            return f;
        }
    }

    public enum FactionRelationship { Hostile, Neutral, Friendly }

    /// <summary>Relations between factions: the lower of the two factions' default relationship,
    /// unless a pair has been set explicitly; a faction is friendly to itself.</summary>
    public partial class FactionManager
    {
        private readonly Dictionary<(FactionDec, FactionDec), int> _set = new();

        public int GetRelationshipValue(FactionDec a, FactionDec b)
        {
            if (a == null || b == null) return 50;
            if (a == b) return 100;
            if (_set.TryGetValue(Key(a, b), out var v)) return v;
            return Math.Min(a.DefaultRelationship, b.DefaultRelationship);
        }

        public void SetRelationshipValue(FactionDec a, FactionDec b, int value) => _set[Key(a, b)] = value;

        public FactionRelationship GetRelationship(FactionDec a, FactionDec b)
        {
            int v = GetRelationshipValue(a, b);
            return v < 25 ? FactionRelationship.Hostile : v >= 75 ? FactionRelationship.Friendly : FactionRelationship.Neutral;
        }

        public bool IsRelationshipHostile(FactionDec a, FactionDec b) => GetRelationship(a, b) == FactionRelationship.Hostile;


        internal IEnumerable<KeyValuePair<(FactionDec, FactionDec), int>> Explicit => _set;

        static (FactionDec, FactionDec) Key(FactionDec a, FactionDec b)
            => string.CompareOrdinal(a.DecName, b.DecName) <= 0 ? (a, b) : (b, a);
    }
}
