// Stand-in for the game's health model: simple hit points, and for agents injuries per body part
// with pain, bleeding, blood loss over time, capacities, downed and death. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ascent.Entities
{
    /// <summary>One hit.</summary>
    public partial class DamageData
    {
        public float Amount;
        /// <summary>Armour penetration (nobody wears armour in this stand-in, so it is not read).</summary>
        public float Penetration;
        public DamageTypeDec Type;
        /// <summary>Body part hit; null picks one at random.</summary>
        public string HitPart;
        /// <summary>What the hit is reported as (e.g. "wound", "torture").</summary>
        public string ReportLabel;
    }

    /// <summary>Plain hit points: damage lowers them, at zero the entity is killed.</summary>
    public partial class HealthTracker
    {
        protected readonly Entity Owner;
        protected float damageTaken;

        public HealthTracker(Entity owner, float maxHealth) { Owner = owner; MaxHealth = maxHealth; }

        public float MaxHealth { get; protected set; }
        public virtual float CurrentHealth => Math.Max(0f, MaxHealth - damageTaken);
        public float HealthRatio => MaxHealth <= 0f ? 0f : CurrentHealth / MaxHealth;
        public bool IsDead { get; private set; }
        public virtual bool IsDowned => IsDead;

        /// <summary>Bandages every injury that needs it.</summary>
        public virtual void TendAll() { }

        public virtual void Damage(DamageData data)
        {
            if (IsDead || data == null || data.Amount <= 0f) return;
            damageTaken += data.Amount;
            if (CurrentHealth <= 0f) Kill();
        }

        /// <summary>Heals up to this much damage.</summary>
        public virtual void Restore(float amount)
        {
            if (IsDead || amount <= 0f) return;
            damageTaken = Math.Max(0f, damageTaken - amount);
        }

        /// <summary>Death: the game calls this whenever something dies (fatal damage, blood loss,
        /// starvation, execution).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill()
        {
            if (IsDead) return;
            IsDead = true;
            if (Owner is Agent a) a.OnKilled();
            else Owner?.Destroy();
        }
    }

    /// <summary>A wound on one body part.</summary>
    public partial class Injury
    {
        public string Part;
        public DamageTypeDec Type;
        public float Severity;
        public bool Bleeding;
        public bool Tended;
        public string Label => (Type?.InjuryLabel ?? "wound") + " (" + Part + ")";
    }

    /// <summary>Injuries per body part. Pain comes from injuries; bleeding injuries lose blood over
    /// time until tended (or until blood loss kills); a destroyed torso or head kills; much pain,
    /// little consciousness or movement, or heavy blood loss leave the agent downed.</summary>
    public partial class ComplexHealthTracker : HealthTracker
    {
        public static readonly IReadOnlyDictionary<string, float> PartMaxHealth = new Dictionary<string, float>
        {
            ["Head"] = 25f, ["Torso"] = 40f, ["LeftArm"] = 20f, ["RightArm"] = 20f, ["LeftLeg"] = 20f, ["RightLeg"] = 20f,
        };
        /// <summary>Blood lost per hour per point of bleeding injury severity.</summary>
        public const float BleedPerSeverityPerHour = 0.005f;
        public const float HealPerDay = 4f;
        public const float BloodRegenPerDay = 0.5f;
        static readonly Random Rng = new(99);

        public readonly List<Injury> Injuries = new();
        public float BloodLoss { get; set; }

        public ComplexHealthTracker(Entity owner) : base(owner, PartMaxHealth.Values.Sum()) { }

        public override float CurrentHealth => Math.Max(0f, MaxHealth - PartMaxHealth.Keys.Sum(p => Math.Min(GetTotalDamageFor(p), PartMaxHealth[p])));
        public float Pain => Math.Clamp(Injuries.Sum(i => i.Severity * (i.Type?.PainPerSeverity ?? 0.0125f)), 0f, 1f);
        /// <summary>Blood lost per hour (fraction of all blood).</summary>
        public float BleedRate => Injuries.Where(i => i.Bleeding).Sum(i => i.Severity) * BleedPerSeverityPerHour;
        /// <summary>Game seconds until blood loss kills at the current rate (infinity when not bleeding).</summary>
        public double TimeUntilBleedout => BleedRate <= 0f ? double.PositiveInfinity : (1.0 - BloodLoss) / BleedRate * 3600.0;

        public float GetTotalDamageFor(string part) => Injuries.Where(i => i.Part == part).Sum(i => i.Severity);
        public float GetScaledMaxHealthFor(string part) => PartMaxHealth.TryGetValue(part ?? "", out var m) ? m : 0f;
        float Intact(string part) => 1f - Math.Clamp(GetTotalDamageFor(part) / GetScaledMaxHealthFor(part), 0f, 1f);

        public float GetCapacity(CapacityDec capacity)
        {
            float conscious = Math.Clamp(Intact("Head") * 0.5f + 0.5f - Math.Max(0f, BloodLoss - 0.2f) * 1.25f - Math.Max(0f, Pain - 0.3f) * 0.8f, 0f, 1f);
            if (capacity?.DecName == "Consciousness") return conscious;
            if (capacity?.DecName == "Movement") return Math.Min(conscious, (Intact("LeftLeg") + Intact("RightLeg")) / 2f);
            return conscious;
        }

        public override bool IsDowned
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (IsDead) return true;
                // A pawn who surrenders gives up and goes down.
                if (Owner is Agent a && a.Mental?.CurrentState == MentalStateDecOf.Surrendered) return true;
                return Pain >= 0.88f || BloodLoss >= 0.6f
                    || GetCapacity(Ascent.Entities.Decs.Get<CapacityDec>("Consciousness")) < 0.3f
                    || GetCapacity(Ascent.Entities.Decs.Get<CapacityDec>("Movement")) < 0.1f;
            }
        }

        public override void Damage(DamageData data)
        {
            if (IsDead || data == null || data.Amount <= 0f) return;
            string part = data.HitPart != null && PartMaxHealth.ContainsKey(data.HitPart)
                ? data.HitPart : PartMaxHealth.Keys.ElementAt(Rng.Next(PartMaxHealth.Count));
            Injuries.Add(new Injury { Part = part, Type = data.Type, Severity = data.Amount, Bleeding = data.Type?.CausesBleed ?? false });
            if ((part == "Torso" || part == "Head") && GetTotalDamageFor(part) >= GetScaledMaxHealthFor(part)) Kill();
        }

        /// <summary>Heals this much injury severity, oldest injuries first; blood comes back too.</summary>
        public override void Restore(float amount)
        {
            if (IsDead || amount <= 0f) return;
            BloodLoss = Math.Max(0f, BloodLoss - amount / 100f);
            foreach (var i in Injuries.ToList())
            {
                if (amount <= 0f) break;
                float take = Math.Min(amount, i.Severity);
                i.Severity -= take; amount -= take;
                if (i.Severity <= 0.001f) Injuries.Remove(i);
            }
        }


        /// <summary>Bandages every bleeding injury (stops its bleeding).</summary>
        public override void TendAll() { foreach (var i in Injuries) if (i.Bleeding) { i.Bleeding = false; i.Tended = true; } }

        /// <summary>Game time passing: bleeding loses blood (death at full loss); without bleeding,
        /// blood comes back and injuries slowly heal.</summary>
        public void Tick(float seconds)
        {
            if (IsDead) return;
            float rate = BleedRate;
            if (rate > 0f)
            {
                BloodLoss += rate * seconds / 3600f;
                if (BloodLoss >= 1f) { BloodLoss = 1f; Kill(); return; }
                return;
            }
            BloodLoss = Math.Max(0f, BloodLoss - BloodRegenPerDay * seconds / 86400f);
            foreach (var i in Injuries.ToList())
            {
                i.Severity -= HealPerDay * seconds / 86400f;
                if (i.Severity <= 0f) Injuries.Remove(i);
            }
        }
    }
}
