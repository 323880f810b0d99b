// Stand-in for the game's character generation: archetypes and hair styles. Not the real game.
using System;
using System.Collections.Generic;
using Godot;

namespace Ascent.Entities
{
    public partial class HairStyleDec : Dec.Dec
    {
        /// <summary>Style lists the character generator picks from (filled when the decs are made).</summary>
        public static readonly List<HairStyleDec> AllMaleStyles = new();
        public static readonly List<HairStyleDec> AllFemaleStyles = new();
    }

    /// <summary>A kind of person: makes a new, unspawned human with rolled looks and skills.</summary>
    public partial class ArchetypeDec : Dec.Dec
    {
        public string Label;
        public Dictionary<SkillDec, (int Min, int Max)> SkillRange = new();
        /// <summary>A new person: the next free name of the game's list; looks and skills rolled from
        /// a seed made of that name, so the same name always looks the same.</summary>
        public Human Create()
        {
            var (name, gender) = Spawning.NextPerson();
            int seed = 17;
            foreach (char c in name.First + name.Last) seed = seed * 31 + c;
            var Rng = new Random(seed);
            var h = new Human(EntityDecOf.Human) { Archetype = this, Name = name, Gender = gender };
            var styles = h.Gender == Gender.Male ? HairStyleDec.AllMaleStyles : HairStyleDec.AllFemaleStyles;
            h.Appearance = new Appearance
            {
                HairStyle = styles.Count > 0 ? styles[Rng.Next(styles.Count)] : null,
                HairColor = new Color((float)Rng.NextDouble(), (float)Rng.NextDouble() * 0.6f, (float)Rng.NextDouble() * 0.3f, 1f),
                SkinColor = new Color(0.45f + (float)Rng.NextDouble() * 0.5f, 0.35f + (float)Rng.NextDouble() * 0.4f, 0.3f + (float)Rng.NextDouble() * 0.35f, 1f),
            };
            foreach (var kv in SkillRange) h.Skills.SetLevel(kv.Key, Rng.Next(kv.Value.Min, kv.Value.Max + 1));
            return h;
        }
    }

    public static partial class ArchetypeDecOf
    {
        public static ArchetypeDec Survivor => Decs.Get<ArchetypeDec>("Survivor");
    }
}
