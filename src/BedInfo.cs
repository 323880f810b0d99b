/*
 * Adds a Bed tab to a bed's info panel. A postfix on EntityInfo.GetButtons appends a Bed button;
 * clicking it opens a new BedInfo for the entity and then calls EnsureContent. GenerateContent
 * lays out a header, then text lines given as lambdas, so role, room, status and hint reread
 * BedRoles and RoomQuery rather than freezing values when the window opens. A fixed bed stops
 * after the hint with a note. Any other bed gets a role selector whose presses go through
 * BedRoles.SetRole, and the live lines then show the new role.
 */
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace AshChains
{
    /// <summary>
    /// The Bed screen behind the infopanel's new "Bed" tab.
    ///
    /// One bed, shown plainly: which role it has, what room it is in, who is using
    /// it, and — if there is a problem the player can act on — what is wrong, plus
    /// the role selector.
    /// </summary>
    public class BedInfo : EntityInfo
    {
        protected override string ButtonIconPath => "res://UI/Health/HealthIcon.png";
        protected override string ButtonLabelText => "Bed";

        public override Vector2I GetWindowSize() => new Vector2I(360, 440);

        protected override bool IsCompatible(Entity thing) => thing is Bed;

        /// <summary>
        /// Builds only when Content exists and is still empty, so calling this again after
        /// OpenEntityInfo does not add a second set of widgets.
        /// </summary>
        public void EnsureContent()
        {
            if (Content != null && Content.GetChildCount() == 0)
                GenerateContent();
        }

        protected override void GenerateContent()
        {
            Entity entity = Entity;
            // The as-cast and null check leave the window empty for any entity that is not a bed,
            // instead of throwing.
            Bed bed = entity as Bed;
            if (bed == null)
                return;

            WidgetMaker.MakeText("Header", "Bed", Content, TextServer.OverrunBehavior.NoTrimming)
                       .ThemeTypeVariation = "LabelLarge";
            WidgetMaker.MakeSeparator("Header Separator", Content);

            // Live reads: the role can be changed in this window.
            WidgetMaker.MakeText("Role", () => "Assigned to: " + BedRoleInfo.Label(BedRoles.RoleOf(bed)),
                                 Content);
            WidgetMaker.MakeText("Room", () => RoomQuery.RoomLine(bed), Content);
            WidgetMaker.MakeText("Status", () => StatusLine(bed), Content);

            WidgetMaker.MakeSpacer("Spacer", Content, new Vector2(0, 8));
            WidgetMaker.MakeSubHeader("Role Header", "Assign", Content);
            WidgetMaker.MakeText("Hint", () => HintLine(bed), Content);

            // A fixed bed gets no buttons, so its role cannot be changed from this window.
            if (BedRoles.IsFixed(bed))
            {
                WidgetMaker.MakeText("Fixed", () => "A Prison Cell is always a prisoner bed.", Content);
                return;
            }

            BuildRoleSelector(bed);
        }

        // Contextual: says exactly what pressing the buttons will affect, because
        // that reach is not derivable from the screen itself (a solo bed and one
        // shared with six others look identical).
        private static string HintLine(Bed bed)
        {
            try
            {
                // The checks run in order of precedence: an unenclosed room is reported first,
                // then a fixed cell, and only then the bed count. Any exception yields an empty
                // hint.
                Room room = RoomQuery.RoomOf(bed);
                if (!RoomQuery.IsEnclosed(room))
                    return "Not enclosed — this affects only this bed. Wall the room in to make it a proper cell block.";
                if (BedRoles.RoomHasFixedCell(bed))
                    return "This room holds a Prison Cell, so it stays a prison. Deconstruct the cell to change that.";
                var beds = RoomQuery.BedsIn(room).Count();
                // A room with one bed, or none, reads "Applies to this room."; a room with four
                // beds reads "Applies to the whole room — all 4 beds in it."
                return beds <= 1 ? "Applies to this room." : $"Applies to the whole room — all {beds} beds in it.";
            }
            catch { return ""; }
        }

        // ---- selector ----------------------------------------------------------

        private void BuildRoleSelector(Bed bed)
        {
            // Sharing one ButtonGroup across all the buttons makes the toggles mutually exclusive.
            var group = new ButtonGroup();
            foreach (BedRole role in BedRoleInfo.All)
            {
                BedRole r = role;
                Button btn = WidgetMaker.MakeToggleLabelButton(
                    Name: $"Role_{r}",
                    ButtonLabel: BedRoleInfo.Label(r),
                    Parent: Content,
                    onToggled: (pressed) =>
                    {
                        // Only a press acts: the button the group releases also reports a toggle
                        // with false, and that is ignored.
                        if (pressed) BedRoles.SetRole(bed, r);
                    },
                    toggleGroup: group);

                // Of BedRoleInfo.All, this leaves Colonist and Prisoner live, with their pressed
                // state kept in step with the bed's current role. Slave is disabled and shows its
                // reason as a tooltip.
                if (BedRoleInfo.IsLive(r))
                {
                    WidgetMaker.AddToggleSynchControl(btn, () => BedRoles.RoleOf(bed) == r);
                }
                else
                {
                    btn.Disabled = true;
                    btn.TooltipText = BedRoleInfo.DisabledReason(r);
                }
            }
        }

        private static string StatusLine(Bed bed)
        {
            // A colonist block reason overrides everything else. After it, only Prisoner beds
            // report a status, checking for an occupant, then a reservation, then free; other
            // roles show an empty line.
            string blocked = RoomQuery.ColonistBlockReason(bed);
            if (blocked != null) return blocked;
            if (BedRoles.RoleOf(bed) == BedRole.Prisoner)
            {
                Human who = RoomQuery.OccupantOf(bed);
                if (who != null) return "Occupied by " + who.Name?.ShortName;
                if (!RoomQuery.IsFree(bed)) return "Reserved — a prisoner is on the way";
                return "Free — ready for a prisoner";
            }
            return "";
        }
    }

    // ============================================================================
    //  BED TAB — adds the "Bed" button to a bed's entity info.
    // ============================================================================
    [GamePatch(typeof(EntityInfo), "GetButtons", new[] { typeof(Entity) })]
    internal static class BedTabPatch
    {
        private static void Postfix(Entity entity, ref IEnumerable<ButtonData> __result)
        {
            if (!(entity is Bed))
                return;

            var button = new ButtonData
            {
                Label = "Bed",
                OnClick = () =>
                {
                    var info = new BedInfo();
                    SelectionInfo.OpenEntityInfo(info, entity);
                    info.EnsureContent();
                }
            };

            // Concat keeps the game's own buttons and adds Bed after them, instead of replacing
            // the list.
            __result = __result.Concat(new[] { button });
        }
    }
}
