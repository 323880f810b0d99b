// Stand-in for the game's entity content definitions (decs) and their Of-lookups. Not the real game.
using System.Collections.Generic;
using Dec;
using Godot;

namespace Ascent.Entities
{
    /// <summary>What an entity is: label, stats, and how to make one.</summary>
    public partial class EntityDec : Dec.Dec
    {
        public string Label;
        public float MaxHealth = 50f;
        public Dictionary<StatDec, float> Stats = new();
        /// <summary>Tiles taken relative to the anchor, before rotation (default: the anchor only).</summary>
        public List<Vector3I> Footprint = new() { new Vector3I(0, 0, 0) };
        public bool ObstructsNavigation;

        public virtual Entity MakeEntity() => new StaticEntity(this);
    }

    public partial class StaticEntityDec : EntityDec
    {
        public bool IsSittable;
        public bool IsEatSurface;
    }

    public partial class BedDec : StaticEntityDec
    {
        /// <summary>Where a sleeper lies, relative to the bed's anchor, before rotation.</summary>
        public Vector3 SleepSpot;
        public override Entity MakeEntity() => new Bed(this);
    }

    public partial class ItemDec : EntityDec
    {
        public int StackLimit = 1;
        /// <summary>Food need filled by one unit (0 = not edible).</summary>
        public float Nutrition;
        public override Entity MakeEntity() => new Item(this);
    }

    public partial class AmmoDec : ItemDec { }

    public partial class WeaponDec : ItemDec
    {
        public bool IsRanged;
        public AmmoDec Ammo;
        public float Damage = 10f;
        public DamageTypeDec DamageType;
        public override Entity MakeEntity() => new Weapon(this);
    }

    public partial class TraitDec : Dec.Dec { public string Label; }
    public partial class SkillDec : Dec.Dec { public string Label; }
    public partial class StatDec : Dec.Dec { public float DefaultValue; }
    public partial class CapacityDec : Dec.Dec { }
    public partial class EventSeverityDec : Dec.Dec { public int Level; }

    public partial class NeedDec : Dec.Dec
    {
        /// <summary>Normalized amount lost per game day.</summary>
        public float FallPerDay;
    }

    public partial class DamageTypeDec : Dec.Dec
    {
        public string InjuryLabel = "wound";
        public bool CausesBleed;
        public float PainPerSeverity = 0.0125f;
        /// <summary>Armour that stops this damage turns it into this type instead (null = none).</summary>
        public DamageTypeDec DeflectsTo;
    }

    /// <summary>A mental state an agent can be in (surrender, panic...).</summary>
    public partial class MentalStateDec : Dec.Dec
    {
        public string Label;
        /// <summary>The agent takes no orders and does nothing while in this state.</summary>
        public bool StopsActivity = true;
    }

    public static partial class EntityDecOf
    {
        public static WeaponDec HuntingRifle => Decs.Get<WeaponDec>("HuntingRifle");
        public static AmmoDec RifleAmmo => Decs.Get<AmmoDec>("RifleAmmo");

        public static ItemDec Ration => Decs.Get<ItemDec>("Ration");
        public static BedDec SingleBed => Decs.Get<BedDec>("SingleBed");
        public static StaticEntityDec Table => Decs.Get<StaticEntityDec>("Table");
        public static StaticEntityDec Chair => Decs.Get<StaticEntityDec>("Chair");
        public static EntityDec Human => Decs.Get<EntityDec>("Human");
    }

    public static partial class SkillDecOf
    {
        public static SkillDec Melee => Decs.Get<SkillDec>("Melee");
        public static SkillDec Speech => Decs.Get<SkillDec>("Speech");
    }

    public static partial class NeedDecOf
    {
        public static NeedDec Food => Decs.Get<NeedDec>("Food");
        public static NeedDec Rest => Decs.Get<NeedDec>("Rest");
    }

    public static partial class StatDecOf
    {
        public static StatDec RestQuality => Decs.Get<StatDec>("RestQuality");
    }

    public static partial class MentalStateDecOf
    {
        public static MentalStateDec Surrendered => Decs.Get<MentalStateDec>("Surrendered");
    }

    /// <summary>Creates the game's entity content in the Dec database (idempotent).</summary>
    public static partial class Decs
    {
        internal static T Get<T>(string name) where T : Dec.Dec
        {
            CreateAll();
            return Database<T>.Get(name);
        }

        static T Make<T>(string name) where T : Dec.Dec, new() => Database<T>.Get(name) ?? Database.Create<T>(name);

        /// <summary>Called by the game start (ArchitectUtility.InitializeDecs) and by every lookup.</summary>
        public static void CreateAll()
        {
            if (Database<NeedDec>.Get("Food") != null) return;
            Make<NeedDec>("Food").FallPerDay = 0.6f;
            Make<NeedDec>("Rest").FallPerDay = 1.2f;
            var rest = Make<StatDec>("RestQuality"); rest.DefaultValue = 0.3f;
            Make<SkillDec>("Melee").Label = "melee";
            Make<SkillDec>("Speech").Label = "speech";
            Make<CapacityDec>("Movement");
            Make<CapacityDec>("Consciousness");
            Make<EventSeverityDec>("Info").Level = 0;
            Make<EventSeverityDec>("MinorThreat").Level = 1;
            Make<EventSeverityDec>("MajorThreat").Level = 2;
            Make<TraitDec>("RankAndFile_EnemyOfficer").Label = "enemy officer";
            var ms = Make<MentalStateDec>("Surrendered"); ms.Label = "surrendered";
            var slash = Make<DamageTypeDec>("Slashing"); slash.InjuryLabel = "cut"; slash.CausesBleed = true;
            var blunt = Make<DamageTypeDec>("Blunt"); blunt.InjuryLabel = "bruise"; blunt.PainPerSeverity = 0.015f;
            var pierce = Make<DamageTypeDec>("Piercing"); pierce.InjuryLabel = "gunshot"; pierce.CausesBleed = true; pierce.PainPerSeverity = 0.015f;
            var human = Make<EntityDec>("Human"); human.Label = "human";
            var bed = Make<BedDec>("SingleBed"); bed.Label = "single bed"; bed.MaxHealth = 80f; bed.ObstructsNavigation = true;
            bed.Stats[rest] = 0.8f; bed.SleepSpot = new Vector3(0f, 0.4f, 0f);
            var table = Make<StaticEntityDec>("Table"); table.Label = "table"; table.IsEatSurface = true; table.ObstructsNavigation = true;
            var chair = Make<StaticEntityDec>("Chair"); chair.Label = "chair"; chair.IsSittable = true;
            var ration = Make<ItemDec>("Ration"); ration.Label = "ration"; ration.StackLimit = 25; ration.Nutrition = 0.3f; ration.MaxHealth = 5f;
            var med = Make<ItemDec>("Medicine"); med.Label = "medicine"; med.StackLimit = 25; med.MaxHealth = 5f;
            var ammo = Make<AmmoDec>("RifleAmmo"); ammo.Label = "rifle ammo"; ammo.StackLimit = 75; ammo.MaxHealth = 5f;
            var knife = Make<WeaponDec>("Knife"); knife.Label = "knife"; knife.Damage = 8f; knife.DamageType = slash;
            var rifle = Make<WeaponDec>("HuntingRifle"); rifle.Label = "hunting rifle"; rifle.IsRanged = true; rifle.Ammo = ammo;
            rifle.Damage = 14f; rifle.DamageType = pierce;
            Make<HairStyleDec>("Short"); Make<HairStyleDec>("Buzz"); Make<HairStyleDec>("Long"); Make<HairStyleDec>("Braid");
            HairStyleDec.AllMaleStyles.Clear(); HairStyleDec.AllFemaleStyles.Clear();
            HairStyleDec.AllMaleStyles.AddRange(new[] { Database<HairStyleDec>.Get("Short"), Database<HairStyleDec>.Get("Buzz") });
            HairStyleDec.AllFemaleStyles.AddRange(new[] { Database<HairStyleDec>.Get("Long"), Database<HairStyleDec>.Get("Braid") });
            var survivor = Make<ArchetypeDec>("Survivor"); survivor.Label = "survivor";
            survivor.SkillRange[Database<SkillDec>.Get("Melee")] = (2, 8);
            survivor.SkillRange[Database<SkillDec>.Get("Speech")] = (1, 7);
        }
    }
}
