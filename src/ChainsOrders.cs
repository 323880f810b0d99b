/*
 * Provides the right-click orders for prisoners: execute a prisoner-bed occupant, capture or
 * subdue a downed or impaired non-player human, carry a captive to a free prisoner bed, execute a
 * captive, or execute the prisoner a pawn is carrying. ChainsOrders.Ensure gets or creates one
 * TaskDec and attaches an AshOrderWorker, whose GetContextActionsFor yields the buttons. ChainsMod
 * calls Ensure at start and on every tick. Click handlers look up the bed and colonist again
 * before handing off to CarryManager or Orders. ChainsSettings copies a slider value into
 * ChainsTunables.IncapDays.
 */
using System.Collections.Generic;
using Godot;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Ascent.UI;
using Ascent.Maps;
using RenriMex.NativeKit;
using Dec;

namespace AshChains;

/// <summary>
/// The context-menu orders (capture, carry to prison, execute) are held by one
/// TaskDec whose worker is <see cref="AshOrderWorker"/>.
/// </summary>
internal static class ChainsOrders
{
    public const string DecName = "AshChainsOrders";
    /// <summary>
    /// Cached dec from the last successful Ensure; null until then.
    /// </summary>
    static TaskDec _dec;

    /// <summary>
    /// Gets or creates the orders TaskDec and points it at <see cref="AshOrderWorker"/>.
    /// Returns at once when it is already in place, so it is safe to run every tick.
    /// </summary>
    public static void Ensure()
    {
        try
        {
            // Fast path: skip setup only while the database still returns this exact object under
            // the name, so a different object under that name gets set up again.
            if (_dec is not null && Database<TaskDec>.Get(DecName) == _dec) return;

            // Get-or-create — never blind-create.
            var dec = Database<TaskDec>.Get(DecName) ?? Database.Create<TaskDec>(DecName);
            if (dec is null) { ChainsMod.Log("[order] could not get/create TaskDec"); return; }

            // An existing AshOrderWorker is kept, but it is re-pointed at the dec on every setup
            // run.
            if (dec.TaskWorker is not AshOrderWorker) dec.TaskWorker = new AshOrderWorker();
            dec.TaskWorker.TaskDec = dec;
            dec.AllowUnknown = false;
            dec.CanTargetSelf = false;
            dec.AllowDrafted = true;        // a drafted colonist still shows the orders
            dec.ContextMenuOrder = 1000;
            dec.Category = null;

            // Cached only after all fields are set, so a throw above leaves the next tick to
            // retry.
            _dec = dec;
            ChainsMod.Log("[order] context-menu orders registered (Capture / Carry to prison)");
        }
        catch (System.Exception e) { ChainsMod.Log("[order] Ensure failed: " + e.Message); }
    }

    /// <summary>A free prisoner bed near the given position.</summary>
    internal static Bed FreePrisonerBed(Vector3 from) => RoomQuery.FindFreePrisonerBed(from);
}

internal sealed class AshOrderWorker : TaskWorker
{
    /// <summary>
    /// The bed check runs for any target; every later order needs a Human target with a Health
    /// tracker.
    /// </summary>
    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        // Right-clicking a prisoner bed offers executing its occupant.
        if (target is Bed bedTgt && BedRoles.RoleOf(bedTgt) == BedRole.Prisoner)
        {
            var occupant = CaptiveState.OccupantOf(bedTgt);
            // The order goes to the clicking agent, and only when that agent is a Human.
            if (occupant is not null && agent is Human bedExecutioner)
            {
                yield return new ButtonData
                {
                    Label = "Execute prisoner",
                    OnClick = () =>
                    {
                        // The occupant is captured when the menu is built; ShouldDisable re-checks
                        // captivity each time it is asked.
                        try { Orders.Give(bedExecutioner, new TaskExecute(bedExecutioner, occupant)); }
                        catch (System.Exception e) { ChainsMod.Log("[order] execute (via bed) failed: " + e.Message); }
                    },
                    ShouldDisable = () => !CaptiveState.IsCaptive(occupant),
                };
            }
        }

        if (target is not Human tgt || tgt.Health is null) yield break;
        bool captive = CaptiveState.IsCaptive(tgt);

        // Seize / subdue — a downed or impaired non-player pawn that is not already a captive.
        if (!captive && tgt.Faction != FactionDecOf.Player
            && ((tgt.Health?.IsDowned ?? false) || Subdue.IsImpaired(tgt)))
        {
            var colonist = agent as Human;
            // The bed is looked up near the target, not near the colonist.
            bool hasRoom = ChainsOrders.FreePrisonerBed(tgt.PositionWorld) is not null;
            // The fighting-back note wins over the bed notes. With no fighting, a free bed gives
            // no note; with no free bed, the note says whether a prisoner bed exists outdoors or
            // none at all.
            string roomNote = Subdue.IsAttacking(tgt)
                ? " (they're fighting back — put them down first)"
                : hasRoom ? null
                : (RoomQuery.AnyFreePrisonerBedOutdoors() ? " (the prisoner bed must be inside an enclosed room)" : " (needs a free prisoner bed)");
            // The label only changes the verb; the click handler runs the same carry job either
            // way.
            string verb = Subdue.NeedsCheck(tgt) ? "Subdue " : "Capture ";
            yield return new ButtonData
            {
                Label = verb + tgt.ShortNameOrLabel + roomNote,
                OnClick = () =>
                {
                    try
                    {
                        // The bed is looked up again at click time, since the one seen when the
                        // menu opened may have been taken.
                        var bed = ChainsOrders.FreePrisonerBed(tgt.PositionWorld);
                        if (bed is null) { ChainsMod.Log("[order] capture: no free prisoner bed"); return; }
                        // A colonist with a null Health counts as downed, through the ?? true
                        // fallback.
                        if (colonist is null || colonist == tgt || colonist.Faction != FactionDecOf.Player
                            || (colonist.Health?.IsDowned ?? true)) { ChainsMod.Log("[order] capture: no valid colonist to go and get them"); return; }
                        // captureOnArrival makes the carry end in a capture; the carry order below
                        // leaves it out because that target is already a captive.
                        CarryManager.StartJobToBed(colonist, tgt, bed, captureOnArrival: true);
                    }
                    catch (System.Exception e) { ChainsMod.Log("[order] capture failed: " + e.Message); }
                },
                ShouldDisable = () => CaptiveState.IsCaptive(tgt) || !Subdue.CanTarget(tgt)
                    || ChainsOrders.FreePrisonerBed(tgt.PositionWorld) is null || colonist is null
                    || !colonist.PathFinder.IsPathReachable(tgt.PositionWorld, Pathfinder.PathEndBehavior.StopAdjacent),
            };
        }

        // Carry-to-prison — a captive, carried by a standing player pawn.
        if (captive && agent is Human carrier && carrier != tgt
            && carrier.Faction == FactionDecOf.Player
            && !(carrier.Health?.IsDowned ?? true))
        {
            // Offered only to a standing player pawn other than the captive itself.
            yield return new ButtonData
            {
                Label = "Carry to prison",
                OnClick = () =>
                {
                    try
                    {
                        var bed = ChainsOrders.FreePrisonerBed(tgt.PositionWorld);
                        if (bed is null) { ChainsMod.Log("[order] carry: no free prisoner bed"); return; }
                        CarryManager.StartJobToBed(carrier, tgt, bed);
                    }
                    catch (System.Exception e) { ChainsMod.Log("[order] carry failed: " + e.Message); }
                },
                ShouldDisable = () => ChainsOrders.FreePrisonerBed(tgt.PositionWorld) is null,
            };
        }

        // Execute — the acting pawn is ordered to execute the captive.
        if (captive && agent is Human executioner)
        {
            yield return new ButtonData
            {
                Label = "Execute prisoner",
                OnClick = () =>
                {
                    try { Orders.Give(executioner, new TaskExecute(executioner, tgt)); }
                    catch (System.Exception e) { ChainsMod.Log("[order] execute failed: " + e.Message); }
                },
                ShouldDisable = () => !CaptiveState.IsCaptive(tgt),
            };
        }

        // A pawn carrying a prisoner offers executing the one they carry.
        var carried = CarryManager.CarriedBy(tgt);
        // CarriedBy is asked about the target, so this button appears when right-clicking whoever
        // is doing the carrying, whichever agent opened the menu.
        if (carried is not null)
        {
            yield return new ButtonData
            {
                Label = "Execute carried prisoner",
                OnClick = () =>
                {
                    // The carry is cancelled first, and the execute order goes to the carrier
                    // (tgt), not to the clicking agent.
                    try { CarryManager.CancelFor(carried); Orders.Give(tgt, new TaskExecute(tgt, carried)); }
                    catch (System.Exception e) { ChainsMod.Log("[order] execute-carried failed: " + e.Message); }
                },
                ShouldDisable = () => !CaptiveState.IsCaptive(carried),
            };
        }
    }
}

/// <summary>
/// Player settings, registered through <see cref="IModHost"/>.
/// </summary>
internal static class ChainsSettings
{
    /// <summary>
    /// Null until Install has run; Apply checks for that.
    /// </summary>
    static ISetting _incapDays;

    public static void Install(IModHost host)
    {
        // The range is 1 to 10 days with a default of 3, matching the default in ChainsTunables.
        // Apply is passed in as the slider's callback.
        _incapDays = host.AddSlider("incap_days", "Prisoner knockout time (days)", 1, 10, 3, false,
            "How long a captured prisoner stays unconscious before they can get up, however "
            + "light the wound was. Without this, a lightly-downed pawn is back on their feet "
            + "within hours.",
            Apply);
        // Called once at install so the tunable takes the slider's current value without waiting
        // for a callback.
        Apply();
    }

    static void Apply()
    {
        if (_incapDays is not null) ChainsTunables.IncapDays = _incapDays.Number;
    }
}
