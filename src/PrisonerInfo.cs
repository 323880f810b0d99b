/*
 * Builds and runs the side panel for a selected captive Human; IsCompatible limits it to humans
 * that CaptiveState currently counts as captive. GenerateContent adds text rows that are passed
 * functions rather than fixed strings, so each row reads CaptiveState, PrisonerNeeds and the map
 * afresh. The mode toggles write the chosen mode into CaptiveState, and the Apply button's label,
 * its enabled check and its action all switch on that stored mode. Every action except Execute
 * ends captivity: it locks the button through _busy and schedules EndCaptivityTeardown for the
 * next frame, which refreshes the selection info and frees the panel.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshChains
{
    /// <summary>
    /// The captive panel: shows a selected captive's resistance, trauma, status, health, food,
    /// warden and current activity, lets the player pick a mode, and applies that mode's action.
    /// </summary>
    public class PrisonerInfo : EntityInfo
    {
        /// <summary>
        /// Set once a captivity-ending action has run; it makes the click handler return early and
        /// feeds the button's disabled check, so a second click cannot apply the action twice
        /// before the panel is freed.
        /// </summary>
        bool _busy;

        protected override string ButtonIconPath => "res://UI/Health/HealthIcon.png";
        protected override string ButtonLabelText => "Prisoner";
        public override Vector2I GetWindowSize() => new Vector2I(360, 500);
        protected override bool IsCompatible(Entity thing) => thing is Human h && CaptiveState.IsCaptive(h);

        /// <summary>Builds the content only when Content exists and is still empty.</summary>
        public void EnsureContent()
        {
            // A panel whose Content already has children is left alone, so calling this repeatedly
            // never builds the rows twice.
            if (Content != null && Content.GetChildCount() == 0) GenerateContent();
        }

        protected override void GenerateContent()
        {
            // Any entity that is not a Human gets an empty panel.
            var target = Entity; if (!(target is Human h)) return;

            var header = WidgetMaker.MakeText("Header", "Prisoner", Content);
            header.ThemeTypeVariation = "LabelLarge";
            WidgetMaker.MakeSeparator("Header Separator", Content, WidgetMaker.Orientation.Horizontal);

            // The :0 format rounds to a whole number, so a resistance of 12.6 shows as 13.
            WidgetMaker.MakeText("Resistance",
                () => $"Resistance: {CaptiveState.ResistanceOf(h):0}", Content);
            WidgetMaker.MakeText("Trauma", () => TraumaLine(h), Content);
            // This uses the same "at or below zero" rule as CanApply for Recruit, so the status
            // reads Broken exactly when Recruit becomes available.
            WidgetMaker.MakeText("Status",
                () => CaptiveState.ResistanceOf(h) > 0f ? "Not yet broken" : "Broken — will accept recruitment",
                Content);
            WidgetMaker.MakeText("Health",   () => PrisonerNeeds.HealthLine(h), Content);
            WidgetMaker.MakeText("Food",     () => PrisonerNeeds.FoodLine(h), Content);
            WidgetMaker.MakeText("Warden",   () => PrisonerNeeds.WardenLine(h), Content);
            // What the captive is actually doing, in plain words.
            WidgetMaker.MakeText("Activity", () => ActivityLine(h), Content);

            WidgetMaker.MakeSpacer("Spacer2", Content, new Vector2(0f, 8f));
            WidgetMaker.MakeSubHeader("Mode Header", "Mode", Content);
            BuildModeSelector(h);

            WidgetMaker.MakeSpacer("Spacer3", Content, new Vector2(0f, 8f));
            WidgetMaker.MakeButton("Apply", () => ActionLabel(h), Content, () =>
            {
                if (_busy) return;
                // Execute only issues an order to a colonist and does not end captivity here, so
                // the panel stays open and the button is not locked.
                if (CaptiveState.ModeOf(h) == PrisonerMode.Execute) { Apply(h); return; }
                // Any other action ends captivity: lock the button and tear the panel down a
                // frame later, outside this click.
                _busy = true;
                Apply(h);
                // Deferred so the panel is not freed while its own button's click handler is still
                // running.
                Callable.From(EndCaptivityTeardown).CallDeferred();
            }, () => _busy || !CanApply(h),
                WidgetMaker.ButtonSize.Medium,
                null);
        }

        void BuildModeSelector(Human h)
        {
            // Putting every toggle in one ButtonGroup makes the modes mutually exclusive.
            var group = new ButtonGroup();
            foreach (var info in Modes.All)
            {
                // Copied to a local so that each toggle's lambdas capture their own mode rather
                // than a shared loop value.
                var mode = info.Mode;
                var option = WidgetMaker.MakeToggleLabelButton(
                    $"Mode_{mode}",
                    info.Label,
                    Content,
                    pressed => { if (pressed) CaptiveState.SetMode(h, mode); },
                    group,
                    WidgetMaker.ButtonSize.Fit);

                // Only enabled modes are synced to the captive's stored mode; a disabled option
                // stays greyed out and shows its reason as the tooltip.
                if (info.Enabled)
                    WidgetMaker.AddToggleSynchControl(option, () => CaptiveState.ModeOf(h) == mode);
                else
                {
                    option.Disabled = true;
                    option.TooltipText = info.DisabledReason;
                }
            }
        }

        static string ActivityLine(Human h)
        {
            try
            {
                // Escaping wins over everything: it is the one state a warden has to see.
                if (Escape.IsEscaping(h)) return "★ ESCAPING — running for the edge of the map. Stop them or lose them.";
                // The checks run in priority order: escaping, carried, downed, not contained, then
                // held.
                if (CarryManager.IsCarrying(h)) return "Being carried.";
                var ch = h.Health as ComplexHealthTracker;
                // With no complex tracker the captive counts as down with full pain, so the line
                // reads Unconscious.
                bool down = ch?.IsDowned ?? true;        // a tracker without the flag is treated as down
                float pain = ch == null ? 1f : ch.Pain;
                if (down) return "Unconscious — they can't be worked or moved until they come round.";
                var map = World.Active?.ActiveMap;
                if (map == null) return "";
                // An unenclosed room, or no room at all, counts as not contained; this is the same
                // test the eating patch uses to decide whether the confinement rule applies.
                var room = RoomQuery.RoomAt(map, h.PositionWorld.ToMapSpace());
                if (room == null || !RoomQuery.IsEnclosed(room))
                    return "★ NOT CONTAINED — this room isn't sealed. They will make a run for it.";
                // The pain threshold picks between a captive who is up and pacing and one still
                // too hurt to be up.
                return pain < ChainsTunables.RecoveredPainBelow
                    ? "Held — pacing their cell. Nothing more will happen without a warden."
                    : "Held — too hurt to be up. They'll be on their feet once the pain settles.";
            }
            catch { return ""; }
        }

        static string TraumaLine(Human h)
        {
            var rec = CaptiveState.RecordOf(h);
            float trauma = rec?.Trauma ?? 0f;
            // Phrased as the BLOCK on a warden's bonus, not as a description of fear.
            if (trauma <= 0.05f) return "Unbroken — a warden's words still land";
            // A multiplier of 0.4, for example, shows as 40%.
            float pct = Coercion.BreakMultiplier(rec) * 100f;
            // For example, a trauma of 1.8 falls in the second band and reads "Hardened against
            // you"; anything from 4 upward reads "Beyond reach".
            string why = trauma < 1f ? "Wary of you"
                      : trauma < 2.5f ? "Hardened against you"
                      : trauma < 4f ? "Will not hear a word you say"
                      : "Beyond reach";
            return $"{why} — a warden's work is worth {pct:0}% (trauma {trauma:0.0}, fading slowly)";
        }

        /// <summary>The label of the primary action for the selected mode.</summary>
        static string ActionLabel(Human h)
        {
            // Ransom, Enslave, Interrogate and Torture fall through to the default label.
            switch (CaptiveState.ModeOf(h))
            {
                case PrisonerMode.Recruit: return "Recruit into colony";
                case PrisonerMode.Release:
                {
                    var origin = CaptiveState.OriginFactionDecOf(h);
                    return origin != null ? $"Release to {origin.DisplayName}" : "Release (origin unknown)";
                }
                case PrisonerMode.Execute:  return "Execute prisoner";
                case PrisonerMode.Hold:     return "Hold — no action";
                default:                    return "Not yet available";
            }
        }

        static bool CanApply(Human h)
        {
            // Hold and every mode not listed return false, which keeps the button disabled.
            switch (CaptiveState.ModeOf(h))
            {
                // Only a broken captive can be recruited.
                case PrisonerMode.Recruit: return CaptiveState.ResistanceOf(h) <= 0f;
                // Release needs a known origin faction.
                case PrisonerMode.Release: return CaptiveState.OriginFactionDecOf(h) != null;
                case PrisonerMode.Execute: return true;
                default:                   return false;
            }
        }

        static void Apply(Human h)
        {
            // Hold and the modes without a case do nothing here.
            switch (CaptiveState.ModeOf(h))
            {
                case PrisonerMode.Recruit:
                    // Released into the player's faction.
                    CaptiveState.Release(h, FactionDecOf.Player, true);
                    break;
                case PrisonerMode.Release:
                    CaptiveState.ReleaseToOrigin(h);
                    break;
                case PrisonerMode.Execute:
                {
                    // If no colonist is found, the failure is only logged and the captive's mode
                    // stays Execute, so the player can press the button again.
                    var warden = CaptiveState.NearestColonist(h);
                    if (warden != null) Orders.Give(warden, new TaskExecute(warden, h));
                    else ChainsMod.Log("[execute] panel: no available colonist to carry out the execution");
                    break;
                }
            }
        }

        /// <summary>Runs a frame after Apply, from the deferred call: refresh the selection info
        /// and free this panel.</summary>
        void EndCaptivityTeardown()
        {
            // The selection info is refreshed before this panel is freed.
            SelectionInfo.Refresh();
            // The check skips the free when this panel is no longer a valid instance.
            if (GodotObject.IsInstanceValid(this)) QueueFree();
        }
    }
}
