// Stand-in for the game's entity placement from map text, pawn names, and per-entity save state.
// Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    /// <summary>An entity's state as plain data (JSON-friendly), to save and rebuild it.</summary>
    public partial record EntityState
    {
        public string Kind { get; set; }            // Human, Item, Weapon, Bed, StaticEntity
        public string Dec { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float RotY { get; set; }
        public int StackCount { get; set; } = 1;
        public float Damage { get; set; }
        // agents
        public string Faction { get; set; }
        public string First { get; set; }
        public string Nick { get; set; }
        public string Last { get; set; }
        public string Gender { get; set; }
        public string Archetype { get; set; }
        public string HairStyle { get; set; }
        public float[] HairColor { get; set; }
        public float[] SkinColor { get; set; }
        public List<InjuryState> Injuries { get; set; }
        public float BloodLoss { get; set; }
        public bool Dead { get; set; }
        public Dictionary<string, float> Needs { get; set; }
        public Dictionary<string, float> SkillExp { get; set; }
        public List<string> Traits { get; set; }
        public Dictionary<string, int> Priorities { get; set; }
        public string MentalState { get; set; }
        public bool Drafted { get; set; }
        public EntityState Primary { get; set; }
        public EntityState Secondary { get; set; }
        public List<EntityState> Carried { get; set; }
        public EntityState Hauled { get; set; }
        public double NextInteraction { get; set; }
    }

    public partial record InjuryState(string Part, string Type, float Severity, bool Bleeding, bool Tended);

    public partial class Entity
    {
        /// <summary>This entity's state, to save.</summary>
        public virtual EntityState Capture() => new()
        {
            Kind = this switch { Human => "Human", Weapon => "Weapon", Item => "Item", Bed => "Bed", _ => "StaticEntity" },
            Dec = Dec?.DecName, X = PositionWorld.X, Y = PositionWorld.Y, Z = PositionWorld.Z, RotY = Rotation.Y,
            StackCount = (this as Item)?.StackCount ?? 1,
            Damage = Health is ComplexHealthTracker ? 0f : Health?.MaxHealth - Health?.CurrentHealth ?? 0f,
        };
    }

    public partial class Human
    {
        public override EntityState Capture()
        {
            var s = base.Capture();
            s.Faction = Faction?.DecName; s.First = Name?.First; s.Nick = Name?.Nick; s.Last = Name?.Last;
            s.Gender = Gender.ToString(); s.Archetype = Archetype?.DecName;
            s.HairStyle = Appearance?.HairStyle?.DecName;
            if (Appearance != null)
            {
                s.HairColor = new[] { Appearance.HairColor.R, Appearance.HairColor.G, Appearance.HairColor.B, Appearance.HairColor.A };
                s.SkinColor = new[] { Appearance.SkinColor.R, Appearance.SkinColor.G, Appearance.SkinColor.B, Appearance.SkinColor.A };
            }
            if (Health is ComplexHealthTracker h)
            {
                s.Injuries = h.Injuries.Select(i => new InjuryState(i.Part, i.Type?.DecName, i.Severity, i.Bleeding, i.Tended)).ToList();
                s.BloodLoss = h.BloodLoss;
            }
            s.Dead = Health?.IsDead ?? false;
            s.Needs = Needs.Tracked.ToDictionary(n => n.DecName, n => Needs.GetNormalizedValue(n));
            s.SkillExp = Skills.Tracked.ToDictionary(k => k.DecName, k => Skills.GetExp(k));
            s.Traits = Traits.Traits.Select(t => t.DecName).ToList();
            s.Priorities = Priorities.All.ToDictionary(kv => kv.Key.DecName, kv => kv.Value);
            s.MentalState = Mental.CurrentState?.DecName;
            s.Drafted = Combat.IsDrafted;
            s.Primary = Inventory.PrimaryWeapon?.Capture();
            s.Secondary = Inventory.SecondaryWeapon?.Capture();
            s.Carried = Inventory.Items.Select(i => i.Capture()).ToList();
            s.Hauled = Haul.HauledItem?.Capture();
            s.NextInteraction = NextInteractionTime.TotalSeconds;
            return s;
        }
    }

    /// <summary>Places the game's entities: map text chars, names for new people, save restore.</summary>
    public static partial class Spawning
    {
        static readonly (string First, string Last, Gender G)[] Names =
        {
            ("Mara", "Voss", Gender.Female), ("Tomas", "Reyes", Gender.Male), ("Ines", "Kalder", Gender.Female),
            ("Jonah", "Brandt", Gender.Male), ("Lena", "Ortiz", Gender.Female), ("Anton", "Petrov", Gender.Male),
            ("Sofia", "Lind", Gender.Female), ("Marek", "Hale", Gender.Male), ("Yara", "Quell", Gender.Female),
            ("Dario", "Fenn", Gender.Male), ("Nadia", "Szabo", Gender.Female), ("Victor", "Crane", Gender.Male),
            ("Elin", "Moss", Gender.Female), ("Pavel", "Drago", Gender.Male), ("Rosa", "Vance", Gender.Female),
            ("Kaspar", "Wolde", Gender.Male),
        };
        static readonly HashSet<string> Pending = new();
        static readonly Dictionary<Map, AgentGroup> HostileGroups = new();

        /// <summary>The first name of the list not worn by a person on any map of the active world
        /// (nor handed out and not yet spawned); past the list, numbered.</summary>
        internal static (AgentName Name, Gender Gender) NextPerson()
        {
            var used = new HashSet<string>(Pending);
            foreach (var m in World.Active?.Maps ?? new List<Map>())
                foreach (var a in m.Entities.OfType<Agent>()) if (a.Name != null) used.Add(a.Name.ShortName);
            for (int round = 1; ; round++)
                foreach (var n in Names)
                {
                    string shortName = round == 1 ? n.First : n.First + round;
                    if (used.Contains(shortName)) continue;
                    Pending.Add(shortName);
                    return (new AgentName { First = shortName, Last = n.Last }, n.G);
                }
        }

        /// <summary>A new person of the Survivor archetype in a faction.</summary>
        public static Human MakePerson(FactionDec faction)
        {
            var h = ArchetypeDecOf.Survivor.Create();
            h.Faction = faction;
            return h;
        }

        /// <summary>Places what a map text char stands for on a tile: 'C' colonist, 'H' hostile, 'O' hostile officer, 'B' bed, 'P' prison cell,
        /// 'F' rations, 'W' hunting rifle, 'A' rifle ammo, 'T' table, 'h' chair. Unknown chars place nothing.</summary>
        public static Entity Place(char c, Map map, Vector3I tile)
        {
            Entity e = c switch
            {
                'C' => MakePerson(FactionDecOf.Player),
                'H' or 'O' => MakePerson(FactionDecOf.Hostiles),
                'B' => EntityDecOf.SingleBed.MakeEntity(),
                'P' => Decs.Get<BedDec>("AshPrisonCell").MakeEntity(),
                'F' => Stack(EntityDecOf.Ration, 10),
                'W' => EntityDecOf.HuntingRifle.MakeEntity(),
                'A' => Stack(EntityDecOf.RifleAmmo, 30),
                'T' => EntityDecOf.Table.MakeEntity(),
                'h' => EntityDecOf.Chair.MakeEntity(),
                _ => null,
            };
            if (e == null) return null;
            e.Spawn(map, tile.ToWorldSpace(), true);
            if (c is 'H' or 'O') GroupFor(map).AddAgent((Agent)e);
            if (c == 'O') ((Human)e).Traits.AddTrait(Decs.Get<TraitDec>("RankAndFile_EnemyOfficer"));
            return e;
        }

        static AgentGroup GroupFor(Map map)
        {
            if (!HostileGroups.TryGetValue(map, out var g)) HostileGroups[map] = g = new AgentGroup();
            return g;
        }

        static Item Stack(ItemDec dec, int count)
        {
            var item = (Item)dec.MakeEntity();
            item.StackCount = count;
            return item;
        }

        internal static void Spawned(Agent a) { if (a.Name != null) Pending.Remove(a.Name.ShortName); }

        /// <summary>Rebuilds a saved entity (unspawned when map is null).</summary>
        public static Entity Restore(EntityState s, Map map)
        {
            if (s == null) return null;
            Entity e;
            if (s.Kind == "Human")
            {
                var h = new Human(EntityDecOf.Human)
                {
                    Name = new AgentName { First = s.First, Nick = s.Nick, Last = s.Last },
                    Gender = Enum.TryParse<Gender>(s.Gender, out var g) ? g : Gender.Male,
                    Archetype = Dec.Database<ArchetypeDec>.Get(s.Archetype ?? ""),
                    Faction = Dec.Database<FactionDec>.Get(s.Faction ?? ""),
                    Appearance = new Appearance
                    {
                        HairStyle = Dec.Database<HairStyleDec>.Get(s.HairStyle ?? ""),
                        HairColor = ColorOf(s.HairColor), SkinColor = ColorOf(s.SkinColor),
                    },
                };
                var ht = (ComplexHealthTracker)h.Health;
                foreach (var i in s.Injuries ?? new())
                    ht.Injuries.Add(new Injury { Part = i.Part, Type = Dec.Database<DamageTypeDec>.Get(i.Type ?? ""), Severity = i.Severity, Bleeding = i.Bleeding, Tended = i.Tended });
                ht.BloodLoss = s.BloodLoss;
                foreach (var kv in s.Needs ?? new()) h.Needs.SetNormalizedValue(Dec.Database<NeedDec>.Get(kv.Key), kv.Value);
                foreach (var kv in s.SkillExp ?? new()) h.Skills.GrantExp(Dec.Database<SkillDec>.Get(kv.Key), kv.Value);
                foreach (var t in s.Traits ?? new()) h.Traits.AddTrait(Dec.Database<TraitDec>.Get(t));
                foreach (var kv in s.Priorities ?? new()) h.Priorities.SetPriority(Dec.Database<Ascent.AI.WorkCategoryDec>.Get(kv.Key), kv.Value);
                if (s.MentalState != null) h.Mental.StartMentalState(Dec.Database<MentalStateDec>.Get(s.MentalState));
                h.Combat.IsDrafted = s.Drafted;
                if (Restore(s.Primary, null) is Weapon p) h.Inventory.TryEquipWeapon(p, WeaponSlot.Primary, false);
                if (Restore(s.Secondary, null) is Weapon w2) h.Inventory.TryEquipWeapon(w2, WeaponSlot.Secondary, false);
                foreach (var c in s.Carried ?? new()) if (Restore(c, null) is Item it) h.Inventory.Items.Add(it);
                if (Restore(s.Hauled, null) is Item hauled) h.Haul.StartHauling(hauled, hauled.StackCount);
                h.NextInteractionTime = new GameTime(s.NextInteraction);
                if (s.Dead) return null;
                e = h;
            }
            else
            {
                var dec = Dec.Database<EntityDec>.Get(s.Dec ?? "");
                if (dec == null) return null;
                e = dec.MakeEntity();
                if (e is Item item) item.StackCount = s.StackCount;
                if (s.Damage > 0f) e.Health.Damage(new DamageData { Amount = s.Damage });
            }
            if (map != null) e.Spawn(map, new Vector3(s.X, s.Y, s.Z), new Vector3(0f, s.RotY, 0f), false);
            return e;
        }

        static Color ColorOf(float[] c) => c == null || c.Length < 4 ? new Color(0.5f, 0.5f, 0.5f) : new Color(c[0], c[1], c[2], c[3]);
    }
}
