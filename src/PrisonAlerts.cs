using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;

namespace AshChains
{
    /// <summary>
    /// Alerts for captivity problems the player would otherwise not notice: no warden assigned,
    /// a starving or bleeding prisoner, no free prisoner bed, and colonist beds inside a prisoner
    /// room.
    ///
    /// Each alert is ONLY true while its condition holds, so the display is also the clearing
    /// logic. Every worker returns false in quiet times.
    ///
    /// The decs are created by code, so the database lookup is repaired on a miss rather than
    /// trusted.
    /// </summary>
    internal static class PrisonAlerts
    {
        internal const string NoWardenDec    = "AshNoWardenAlert";
        internal const string StarvingDec    = "AshStarvingPrisonerAlert";
        internal const string NoBedDec       = "AshNoPrisonerBedAlert";
        internal const string BreachedDec    = "AshPrisonRoomBreachAlert";
        internal const string BleedingDec    = "AshBleedingPrisonerAlert";

        /// <summary>
        /// Cached decs, compared against the database on every Ensure so a replaced database gets
        /// them rebuilt.
        /// </summary>
        static AlertDec _noWarden, _starving, _noBed, _breached, _bleeding;

        /// <summary>Cheap; safe to call repeatedly.</summary>
        public static void Ensure()
        {
            // Failures are only logged; the alerts that were built before the failure stay
            // registered.
            try
            {
                // The cache alone is not enough: the database may have been replaced since, so
                // check that it still holds THESE decs.
                if (_noWarden != null && _starving != null && _noBed != null && _breached != null && _bleeding != null
                    && Database<AlertDec>.Get(NoWardenDec) == _noWarden
                    && Database<AlertDec>.Get(StarvingDec) == _starving
                    && Database<AlertDec>.Get(NoBedDec) == _noBed
                    && Database<AlertDec>.Get(BreachedDec) == _breached
                    && Database<AlertDec>.Get(BleedingDec) == _bleeding) return;

                // Each call to Make refreshes the label, text, severity and a new worker on the
                // dec, so a rebuild also resets them.
                _noWarden = Make(NoWardenDec, "Need Warden",
                    "You are holding prisoners, but no colonist is assigned to Warden work. " +
                    "Prisoners cannot feed themselves — assign Warden in the jobs tab or " +
                    "they will starve to death.",
                    "MinorThreat", new AlertWorker_NoWarden());

                _starving = Make(StarvingDec, "Prisoner starving",
                    "A prisoner has run out of food and is starving. Assign a colonist to " +
                    "Warden work, and make sure food is stored somewhere they can reach it.",
                    "MajorThreat", new AlertWorker_StarvingPrisoner());

                _bleeding = Make(BleedingDec, "Prisoner bleeding out",
                    "A prisoner is bleeding to death. Right-click them and choose Treat, or " +
                    "they will die. Treating a wound stops the bleeding and makes it heal faster.",
                    "MajorThreat", new AlertWorker_BleedingPrisoner());

                _noBed = Make(NoBedDec, "No prisoner bed",
                    "You have no free prisoner bed. Build a Prison Cell, or select any bed and " +
                    "assign it the Prisoner role — a prisoner bed turns its whole room into a prison.",
                    "MinorThreat", new AlertWorker_NoPrisonerBed());

                _breached = Make(BreachedDec, "Colonist beds in a prisoner room",
                    "One or more colonist beds now sit inside a prisoner room, so your colonists " +
                    "will not sleep in them. This usually means a wall came down and merged the " +
                    "prison into your living quarters.",
                    "MinorThreat", new AlertWorker_BedsInPrisonRoom());
            }
            catch (System.Exception ex)
            {
                ChainsMod.Log($"[alert] Ensure failed: {ex.Message}");
            }
        }

        static AlertDec Make(string decName, string label, string description, string severity, AlertWorker worker)
        {
            var existing = Database<AlertDec>.Get(decName);
            // An existing dec of the same name is reused and overwritten rather than a duplicate
            // created.
            AlertDec d = existing ?? Database.Create<AlertDec>(decName);
            // Null when the database neither holds nor can create the dec; the cache field then
            // stays null and the next Ensure tries again.
            if (d == null)
            {
                ChainsMod.Log($"[alert] could not get/create {decName}");
                return null;
            }
            d.Label = label;
            d.Description = description;
            d.Worker = worker;
            d.Severity = Database<EventSeverityDec>.Get(severity);
            if (d.Severity == null)
            {
                // Without a severity the alert is switched off rather than risk the whole panel.
                d.Worker = new AlertWorker_Never();
                ChainsMod.Log($"[alert] severity '{severity}' not found — {decName} disabled to protect the alert panel");
            }
            return d;
        }

        /// <summary>Every live captive on the active map.</summary>
        internal static IEnumerable<Human> Captives()
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return Enumerable.Empty<Human>();
            // Filters out destroyed captives and captives on other maps; with no active map there
            // are none.
            return CaptiveState.All.OfType<Human>()
                .Where(c => c != null && !c.IsDestroyed && c.Map == map);
        }

        /// <summary>
        /// Null-safe, so OnClick handlers can pass FirstOrDefault straight through when the
        /// condition cleared.
        /// </summary>
        internal static void FocusOn(Human h)
        {
            if (h == null) return;
            Selection.Clear();
            Selection.Select(h);
            CameraManager.OverridePositionAndRotation(h.PositionWorld);
        }
    }

    /// <summary>Captives are held and no colonist is assigned to Warden work.</summary>
    internal sealed class AlertWorker_NoWarden : AlertWorker
    {
        public override bool ShouldDisplay()
        {
            // Both parts are needed: no captives means no alert even without a warden.
            try { return PrisonAlerts.Captives().Any() && !WardenWork.AnyWardenAssigned(); }
            catch { return false; }
        }
        public override void OnClick()
        {
            PrisonAlerts.FocusOn(PrisonAlerts.Captives().FirstOrDefault());
        }
    }

    /// <summary>A captive whose record shows starvation time (`StarveSeconds > 0`).</summary>
    internal sealed class AlertWorker_StarvingPrisoner : AlertWorker
    {
        static IEnumerable<Human> Starving() =>
            PrisonAlerts.Captives().Where(c => (CaptiveState.RecordOf(c)?.StarveSeconds ?? 0d) > 0d);

        public override bool ShouldDisplay()
        {
            try { return Starving().Any(); }
            catch { return false; }
        }

        public override void OnClick()
        {
            PrisonAlerts.FocusOn(Starving().FirstOrDefault());
        }
    }

    /// <summary>A captive whose complex health tracker reports a bleed rate above zero.</summary>
    internal sealed class AlertWorker_BleedingPrisoner : AlertWorker
    {
        static IEnumerable<Human> Bleeding() => PrisonAlerts.Captives().Where(c =>
        {
            // Only a complex health tracker reports a bleed rate; captives with any other tracker
            // never count as bleeding.
            var ch = c.Health as ComplexHealthTracker;
            return ch != null && ch.BleedRate > 0f;
        });

        public override bool ShouldDisplay()
        {
            try { return Bleeding().Any(); }
            catch { return false; }
        }

        public override void OnClick()
        {
            PrisonAlerts.FocusOn(Bleeding().FirstOrDefault());
        }
    }

    /// <summary>Captives are held and there is no free prisoner bed.</summary>
    internal sealed class AlertWorker_NoPrisonerBed : AlertWorker
    {
        public override bool ShouldDisplay()
        {
            try { return PrisonAlerts.Captives().Any() && !RoomQuery.AnyFreePrisonerBed(); }
            catch { return false; }
        }
    }

    /// <summary>Beds that colonists are blocked from using, checked only while any captivity bed
    /// exists.</summary>
    internal sealed class AlertWorker_BedsInPrisonRoom : AlertWorker
    {
        static IEnumerable<Bed> Stranded()
        {
            // With no captivity bed anywhere no bed can be blocked, so the per-bed check is
            // skipped.
            if (!RoomQuery.AnyCaptivityBed()) return Enumerable.Empty<Bed>();
            return BedRoles.AllBeds().Where(b => RoomQuery.ColonistBlockReason(b) != null);
        }

        public override bool ShouldDisplay()
        {
            try { return Stranded().Any(); }
            catch { return false; }
        }

        public override void OnClick()
        {
            // No single entity is at fault — focus the first stranded bed so there is something
            // concrete on screen.
            var bed = Stranded().FirstOrDefault();
            if (bed == null) return;
            Selection.Clear();
            Selection.Select(bed);
            CameraManager.OverridePositionAndRotation(bed.PositionWorld);
        }
    }

    /// <summary>
    /// Stands in for a dec whose severity could not be found, keeping the alert permanently hidden.
    /// </summary>
    internal sealed class AlertWorker_Never : AlertWorker
    {
        public override bool ShouldDisplay() => false;
    }
}
