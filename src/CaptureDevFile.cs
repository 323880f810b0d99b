/*
 * Each tick this polls one fixed command file. If the file exists during a dev session, it is
 * read, deleted and split into words, and the first word picks a test action. The actions spawn
 * and move captives, steer the camera, tune the carry wobble, list or audit beds, set bed roles
 * and recruit modes, or start a capture. A capture goes through the same context-menu actions a
 * player would see. Deleting the file before dispatch makes each command run once, and any
 * exception is logged rather than left to escape the tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshChains;

/// Dev-session testing hooks, driven by a command file in the temp directory.
/// Checked from the tick callback. Inert anywhere that is not a dev session.
internal static class CaptureDevFile
{
    /// <summary>
    /// The name is fixed, so only one pending command can exist at a time. Writing the file again
    /// replaces any command not yet consumed.
    /// </summary>
    private static readonly string CommandFile = Path.Combine(Path.GetTempPath(), "ashchains.capturedev");

    internal static void OnTick()
    {
        try
        {
            // The existence check comes first, so an idle tick costs a single filesystem call.
            // Outside a dev session the file is left in place, unread.
            if (!File.Exists(CommandFile) || !ChainsMod.IsDevSession) return;
            var text = File.ReadAllText(CommandFile).Trim();
            // The file is deleted before the map check and before dispatch. A command written
            // while no map is active is therefore dropped, and a command that throws is still
            // consumed.
            File.Delete(CommandFile);
            // Runs of spaces collapse, so "carryto  12   40" still yields exactly three words.
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var map = World.Active?.ActiveMap;
            if (map == null || parts.Length == 0) return;

            switch (parts[0])
            {
                case "spawn": CaptiveDevCommands.SpawnHostileUnarmed(); return;
                case "down": CaptiveDevCommands.DownNearest(); return;
                case "capturedowned": CaptiveDevCommands.CaptureNearestDowned(); return;
                case "carry": CaptiveDevCommands.CarryNearestCaptive(); return;
                case "hold": CaptiveDevCommands.HoldNearestCaptive(); return;
                case "carryto":
                    // The command needs exactly x and z as integers, and the height comes from the
                    // terrain. For example, "carryto 12 40" targets (12, terrain height at 12,40,
                    // 40). Malformed input does nothing, silently.
                    if (parts.Length == 3 && int.TryParse(parts[1], out var ax) && int.TryParse(parts[2], out var az))
                        CaptiveDevCommands.CarryNearestCaptiveTo(
                            new Godot.Vector3I(ax, map.GetTerrainHeightAtPosition(ax, az), az));
                    return;
                case "camfollow":
                    // A missing or unparseable argument sets the zoom to 0. The invariant culture
                    // makes "1.5" parse the same under any system locale.
                    CarryVisualPatch.CamFollowZoom = parts.Length > 1
                        && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var fz) ? fz : 0f;
                    ChainsMod.Log($"[capdev] camera follow zoom {CarryVisualPatch.CamFollowZoom}");
                    return;
                case "campos":
                    if (parts.Length >= 3 && int.TryParse(parts[1], out var cx) && int.TryParse(parts[2], out var cz))
                    {
                        // The optional fourth word is the zoom, which defaults to 0.5 when it is
                        // absent or not a number.
                        var zoom = parts.Length > 3 && float.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var zz) ? zz : 0.5f;
                        Ascent.Maps.CameraManager.OverridePositionAndRotation(
                            new Godot.Vector3I(cx, map.GetTerrainHeightAtPosition(cx, cz), cz).ToWorldSpace(), null, zoom, true);
                        ChainsMod.Log($"[capdev] camera over ({cx}, {cz}) zoom {zoom}");
                    }
                    return;
                case "carryclear": CaptiveDevCommands.ClearCarries(); return;
                case "wobble":
                    // "on" and "off" toggle the wobble, and a number changes only the amount. For
                    // example, "wobble 2" keeps the current on/off state and sets the amount to 2.
                    // Any other word changes nothing, but still clears and logs.
                    if (parts.Length > 1 && parts[1] == "off") CarryWobble.Enabled = false;
                    else if (parts.Length > 1 && parts[1] == "on") CarryWobble.Enabled = true;
                    else if (parts.Length > 1 && float.TryParse(parts[1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var wa))
                        CarryWobble.Amount = wa;
                    // This runs on every wobble command, so a changed setting starts from a clean
                    // state.
                    CarryWobble.Clear();
                    ChainsMod.Log($"[capdev] wobble {(CarryWobble.Enabled ? "on" : "off")} x{CarryWobble.Amount:0.##}");
                    return;
                // Unmatched words fall through to the checks below, which need more parsing or
                // more setup.
                default: break;
            }

            if (parts[0] == "where")
            {
                // Lists player colonists, then every bed with its enclosure, free state and role,
                // so coordinates for the other commands can be read off the log.
                foreach (var h in map.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player))
                    ChainsMod.Log($"[capdev] colonist {h.ShortNameOrLabel} at {h.PositionWorld.ToMapSpace()}");
                foreach (var b in map.GetSpawnedEntities<Bed>())
                    ChainsMod.Log($"[capdev] bed {b.Dec?.DecName} at {b.PositionWorld.ToMapSpace()} walled={RoomQuery.IsInEnclosedRoom(b)} free={RoomQuery.IsFree(b)} role={BedRoles.RoleOf(b)}");
                return;
            }
            // "bed x z" places a SingleBed on the terrain at that column. Input that does not
            // match falls through to the usage message.
            if (parts[0] == "bed" && parts.Length == 3
                && int.TryParse(parts[1], out var bedX) && int.TryParse(parts[2], out var bedZ))
            {
                var bedDec = Dec.Database<BedDec>.Get("SingleBed");
                if (bedDec == null) { ChainsMod.Log("[capdev] no SingleBed dec"); return; }
                var tile = new Godot.Vector3I(bedX, map.GetTerrainHeightAtPosition(bedX, bedZ), bedZ);
                var bed = (Bed)bedDec.MakeEntity();
                bed.Spawn(map, tile.ToWorldSpace(), Godot.Vector3.Zero, true);
                // Refreshing rooms lets the walled check that follows see the new bed. A failure
                // here is swallowed, so the bed is still reported.
                try { map.RoomManager?.UpdateDirtyPositions(false); } catch { }
                ChainsMod.Log($"[capdev] bed SingleBed spawned at {tile} walled={RoomQuery.IsInEnclosedRoom(bed)}");
                return;
            }
            if (parts[0] == "approachaudit")
            {
                // Only beds inside enclosed rooms are counted. The audit counts those whose
                // standing tile beside the bed lies outside the bed's own room.
                int inRoom = 0, outside = 0;
                foreach (var b in map.GetSpawnedEntities<Bed>())
                {
                    var room = RoomQuery.RoomOf(b);
                    if (room == null || !RoomQuery.IsEnclosed(room)) continue;
                    inRoom++;
                    var cell = b.PositionWorld.ToMapSpace();
                    var stand = CarryCore.StandBeside(cell);
                    // The room's tiles are rebuilt into a set for each bed, which is fine for an
                    // on-demand audit.
                    bool inside = new HashSet<Godot.Vector3I>(room.Tiles()).Contains(stand);
                    if (!inside) outside++;
                    ChainsMod.Log($"[capdev] approach bed {cell} -> {stand} inside={inside}");
                }
                ChainsMod.Log($"[capdev] approach audit: {inRoom} beds in enclosed rooms, {outside} approach from outside the room");
                return;
            }
            if (parts[0] == "cell")
            {
                // Takes the first bed, in spawn-list order, that is intact, walled in and free,
                // and marks it as a prisoner bed.
                var bed = map.GetSpawnedEntities<Bed>().FirstOrDefault(b =>
                    b != null && !b.IsDestroyed && RoomQuery.IsInEnclosedRoom(b) && RoomQuery.IsFree(b));
                if (bed == null) { ChainsMod.Log("[capdev] no free bed in a walled room"); return; }
                BedRoles.SetRole(bed, BedRole.Prisoner);
                ChainsMod.Log($"[capdev] prisoner bed: {RoomQuery.RoomLine(bed)} role={BedRoles.RoleOf(bed)}");
                return;
            }
            if (parts[0] == "officers")
            {
                // Lists non-player humans that can't be recruited, with their captive and downed
                // state.
                foreach (var h in map.GetSpawnedEntities<Human>().Where(h =>
                    h != null && !h.IsDestroyed && h.Faction != FactionDecOf.Player && CaptiveState.IsUnrecruitable(h)))
                    ChainsMod.Log($"[capdev] officer {h.ShortNameOrLabel} captive={CaptiveState.IsCaptive(h)} downed={h.Health?.IsDowned}");
                return;
            }
            if (parts[0] == "recruitall")
            {
                foreach (var c in CaptiveState.All)
                {
                    // The officer flag is logged next to the mode read back after setting it, so
                    // the effect of SetMode on each captive shows in the log.
                    CaptiveState.SetMode(c, PrisonerMode.Recruit);
                    ChainsMod.Log($"[capdev] recruit {c.ShortNameOrLabel}: officer={CaptiveState.IsUnrecruitable(c)} mode now {CaptiveState.ModeOf(c)}");
                }
                return;
            }
            // Only "capture" with at least two arguments gets past this point. Anything else logs
            // the usage and the raw text.
            if (parts[0] != "capture" || parts.Length < 3)
            {
                ChainsMod.Log("[capdev] want \"cell\" or \"capture <colonist> <pawn|surrendered>\" (got '" + text + "')");
                return;
            }
            var humans = map.GetSpawnedEntities<Human>()
                .Where(h => h != null && !h.IsDestroyed)
                .ToList();
            // The colonist is matched by short name, ignoring case. Faction is not checked, so any
            // living human with that name is used.
            var colonist = humans.FirstOrDefault(h => string.Equals(h.ShortNameOrLabel, parts[1], StringComparison.OrdinalIgnoreCase));
            if (colonist == null) { ChainsMod.Log("[capdev] no colonist " + parts[1]); return; }
            // There are three target forms. "surrendered" picks the nearest surrendered
            // non-player, and "nearest" picks the nearest non-player who is not yet captive. Any
            // other word is matched as a name. Squared distance is enough to order by nearness.
            var target = parts[2] == "surrendered"
                ? humans
                    .Where(h => h.Faction != FactionDecOf.Player && MindLink.IsSurrendered(h))
                    .OrderBy(h => h.PositionWorld.DistanceSquaredTo(colonist.PositionWorld))
                    .FirstOrDefault()
                : parts[2] == "nearest"
                ? humans
                    .Where(h => h.Faction != FactionDecOf.Player && !CaptiveState.IsCaptive(h))
                    .OrderBy(h => h.PositionWorld.DistanceSquaredTo(colonist.PositionWorld))
                    .FirstOrDefault()
                : humans.FirstOrDefault(h => string.Equals(h.ShortNameOrLabel, parts[2], StringComparison.OrdinalIgnoreCase));
            if (target == null) { ChainsMod.Log("[capdev] no target " + parts[2]); return; }
            ChainsMod.Log($"[capdev] {colonist.ShortNameOrLabel} → {target.ShortNameOrLabel}: surrendered={MindLink.IsSurrendered(target)} " +
                $"downed={target.Health?.IsDowned} impaired={Subdue.IsImpaired(target)} attacking={Subdue.IsAttacking(target)} " +
                $"canTarget={Subdue.CanTarget(target)} needsCheck={Subdue.NeedsCheck(target)}");

            // The actions are built exactly as the context menu offers them for this colonist and
            // target, so the capture runs through the player's own path.
            var buttons = new AshOrderWorker().GetContextActionsFor(colonist, target).ToList();
            foreach (var b in buttons)
                ChainsMod.Log($"[capdev]   offered: '{b.Label}' greyed={b.ShouldDisable?.Invoke()}");
            // The first button whose label starts with "Capture " or "Subdue " is chosen. The
            // label prefix depends on the target's state.
            int idx = buttons.FindIndex(b => b.Label.StartsWith("Capture ") || b.Label.StartsWith("Subdue "));
            if (idx < 0) { ChainsMod.Log("[capdev] no capture order offered"); return; }
            var button = buttons[idx];
            // A button with no ShouldDisable counts as enabled. A greyed button is only reported.
            if (button.ShouldDisable?.Invoke() ?? false) { ChainsMod.Log("[capdev] capture order is greyed — not clicking"); return; }
            button.OnClick?.Invoke();
            ChainsMod.Log("[capdev] clicked '" + button.Label + "'");
        }
        catch (Exception ex)
        {
            // Only the message is logged. The stack trace is dropped.
            ChainsMod.Log("[capdev] failed: " + ex.Message);
        }
    }
}
