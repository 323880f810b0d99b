// Stand-in for the game's UI model (no drawing): alerts (a dec per alert, a worker that says whether it
// shows and what a click does) and the alert list.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;

namespace Ascent.UI
{
    public partial class AlertDec : Dec.Dec
    {
        public string Label;
        public string Description;
        public AlertWorker Worker;
        public EventSeverityDec Severity;
    }

    public abstract partial class AlertWorker
    {
        public abstract bool ShouldDisplay();
        public virtual void OnClick() { }
    }

    /// <summary>The game's bed alert: more colonists than beds on the home map.</summary>
    public partial class AlertWorker_Beds : AlertWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ShouldDisplay()
        {
            var map = World.Active?.HomeMap;
            if (map == null) return false;
            int humans = map.GetSpawnedEntities<Human>().Count(h => h.Faction == FactionDecOf.Player && !h.IsDestroyed);
            int beds = map.GetSpawnedEntities<Bed>().Count();
            return humans > beds;
        }
    }

    /// <summary>The alert list: every AlertDec whose worker says it should show.</summary>
    public static partial class Alerts
    {
        public const string BedsDec = "NeedBeds";

        /// <summary>Makes the game's own alert decs if the database lacks them.</summary>
        public static void EnsureGameDecs()
        {
            if (Database<AlertDec>.Get(BedsDec) != null) return;
            var d = Database.Create<AlertDec>(BedsDec);
            d.Label = "Need beds";
            d.Description = "Some colonists have no bed to sleep in.";
            d.Worker = new AlertWorker_Beds();
            d.Severity = Database<EventSeverityDec>.Get("MinorThreat");
        }

        public static List<AlertDec> Active()
        {
            EnsureGameDecs();
            var shown = new List<AlertDec>();
            foreach (var d in Database<AlertDec>.List ?? System.Array.Empty<AlertDec>())
            {
                bool show;
                try { show = d.Worker != null && d.Worker.ShouldDisplay(); } catch { show = false; }
                if (show) shown.Add(d);
            }
            return shown;
        }

        /// <summary>The player clicks a shown alert.</summary>
        public static void Click(AlertDec alert) => alert.Worker?.OnClick();
    }
}
