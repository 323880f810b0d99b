using Ascent.AI;
using Ascent.Entities;
using Dec;

namespace AshChains
{
    /// <summary>
    /// The rules of taking someone down by surprise.
    ///
    /// Every method here is deterministic except <see cref="TrySubdue"/>, which draws from
    /// Godot's RNG.
    /// </summary>
    internal static class Subdue
    {
        // ------------------------------------------------------------------ eligibility

        /// <summary>
        /// Whether subduing is possible at all. Downed victims always qualify; a victim that is
        /// not attacking qualifies when impaired.
        /// </summary>
        public static bool CanTarget(Human h)
        {
            // The order of checks matters: a downed victim qualifies even if it still has an
            // attack target.
            if (h == null || h.IsDestroyed)
                return false;

            if (h.Health?.IsDowned == true)
                return true;

            // An impaired victim that is attacking cannot be grabbed until it stops fighting.
            if (IsAttacking(h))
                return false;

            return IsImpaired(h);
        }

        /// <summary>
        /// Whether the grab has to be rolled for. A downed victim needs no check.
        /// </summary>
        public static bool NeedsCheck(Human h) => !(h?.Health?.IsDowned == true);

        public static bool IsAttacking(Agent a)
        {
            try {
                if (a == null)
                    return false;

                if (a.ActiveTask is TaskFight || a.ActiveTask is TaskMeleeAttack)
                    return true;

                // Treats a set attack target as attacking, even when the active task is not a
                // fight task.
                return a.Combat?.AttackTarget != null;
            }
            catch {
                // Any failure reads as not attacking.
                return false;
            }
        }

        /// <summary>
        /// "Impaired" as the tooltip means it: bleeding, in pain, or badly hobbled.
        /// Every signal comes from the game's own health model rather than being invented here.
        /// </summary>
        public static bool IsImpaired(Human h)
        {
            try {
                // Health trackers that are not ComplexHealthTracker are never impaired.
                if (!(h?.Health is ComplexHealthTracker ht))
                    return false;

                // Any bleeding at all qualifies, however slight.
                if (ht.BleedRate > 0f)
                    return true;

                if (ht.Pain > ChainsTunables.SubduePainAbove)
                    return true;

                var movement = Database<CapacityDec>.Get("Movement");
                // If the Movement capacity dec is missing, this signal is skipped instead of
                // failing.
                if (movement != null && ht.GetCapacity(movement) < ChainsTunables.SubdueHobbledBelow)
                    return true;

                return false;
            }
            catch {
                return false;
            }
        }

        // ------------------------------------------------------------------ the act

        /// <summary>
        /// Stops whatever the victim is doing by clearing all of its tasks.
        /// </summary>
        public static void KnockOut(Human h)
        {
            try {
                if (h == null)
                    return;

                h.ClearAllTasks();
            }
            catch (System.Exception ex) {
                ChainsMod.Log("[subdue] knockout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Whether the grab lands.
        ///
        ///   win = grip / (grip + victimCapability × victimGrip)
        /// </summary>
        public static bool TrySubdue(Human colonist, Human target)
        {
            try {
                float me = Grip(colonist);
                // The victim's grip is scaled by how much fight it has left, so a weakened
                // victim's grip counts for less.
                float them = Grip(target) * Capability(target);

                float denom = me + them;
                // Guards against dividing by a near-zero sum. Example: a grip of 6 against 2 × 0.5
                // = 1 gives 6/7, about 86%.
                float win = denom <= 0.001f ? 1f : me / denom;

                // Randf returns a value in [0,1), so a win of 1 always succeeds.
                bool success = Godot.GD.Randf() < win;

                ChainsMod.Log($"[subdue] {Name(colonist)} grabs at {Name(target)}: " +
                    $"{me:0.0} vs {them:0.0} ⇒ {win * 100f:0}% … {(success ? "SUBDUED" : "FAILED")}");

                return success;
            }
            catch (System.Exception ex) {
                ChainsMod.Log("[subdue] roll failed: " + ex.Message);
                // A failed roll counts as a failed grab, never as a success.
                return false;
            }
        }

        /// <summary>
        /// The pawn's melee level plus a base grip, never below zero.
        /// </summary>
        internal static float Grip(Human h)
        {
            try {
                // A missing skill tracker counts as level 0, so only the base grip is left.
                return System.Math.Max(0f, (h.Skills?.GetLevel(SkillDecOf.Melee) ?? 0)
                    + ChainsTunables.SubdueBaseGrip);
            }
            catch {
                return 0f;
            }
        }

        /// <summary>
        /// How much fight the victim has left, as a 0..1 multiplier: blood volume times the
        /// movement and consciousness capacities.
        /// </summary>
        private static float Capability(Human h)
        {
            try {
                if (!(h.Health is ComplexHealthTracker ht))
                    return 1f;

                // Example: a BloodLoss of 0.3 gives 0.7 blood; values outside 0..1 are clamped.
                float blood = System.Math.Clamp(1f - ht.BloodLoss, 0f, 1f);
                float moving = Cap(ht, "Movement");
                float awake = Cap(ht, "Consciousness");

                // Floored so even a nearly spent victim still counts for something.
                return System.Math.Clamp(blood * moving * awake, ChainsTunables.SubdueMinCapability, 1f);
            }
            catch {
                // On any error the victim is treated at full strength, which makes the grab
                // harder.
                return 1f;
            }
        }

        private static float Cap(ComplexHealthTracker ht, string decName)
        {
            var d = Database<CapacityDec>.Get(decName);
            // A missing capacity dec counts as fully able (1).
            return d == null ? 1f : System.Math.Clamp(ht.GetCapacity(d), 0f, 1f);
        }

        /// <summary>
        /// The victim breaks free and starts a fight with the colonist.
        /// </summary>
        public static void TurnOnThem(Human target, Human colonist)
        {
            try {
                // The fight task makes IsAttacking true, which blocks a repeat grab while it
                // lasts.
                target.Tasks.Enqueue(new TaskFight(target, colonist), true);

                ChainsMod.Log($"[subdue] {Name(target)} shakes {Name(colonist)} off and turns on them " +
                    "— they cannot be grabbed again until they stop swinging");
            }
            catch (System.Exception ex) {
                ChainsMod.Log("[subdue] retaliation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The melee the colonist just spent, as earned skill.
        /// </summary>
        public static void GrantExperience(Human colonist)
        {
            try {
                colonist.Skills?.GrantExp(SkillDecOf.Melee, ChainsTunables.SubdueMeleeExp);
            }
            catch {
                // Skill XP is cosmetic; a failed grant must never undo a landed grab.
            }
        }

        private static string Name(Agent a) => a?.Name?.ShortName ?? "someone";
    }
}
