using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.Actions;
using Ascent.Entities;
using Ascent.Generation.Components;
using Ascent.Managers;
using Godot;

namespace AshChains
{
    /// <summary>
    /// Room queries: which auto-detected room a tile or bed stands in, whether it is enclosed,
    /// what type its beds give it, and which beds are free for prisoners or usable by colonists.
    /// Rooms are always re-resolved from coordinates through the map's RoomManager.
    /// </summary>
    internal static class RoomQuery
    {
        /// <summary>
        /// The auto-detected room containing a tile, or null.
        /// </summary>
        public static Room RoomAt(Map map, Vector3I tile)
        {
            try
            {
                if (map?.RoomManager == null)
                    return null;
                // Null whenever the tile has no room data or that data has no parent room.
                return map.RoomManager.TryGetRoomData(tile, out var data)
                    ? data?.parentRoom
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The room a bed stands in, looked up by the bed's anchor tile.
        /// </summary>
        public static Room RoomOf(Bed bed)
        {
            if (bed?.Map == null)
                return null;
            // A bed covering several tiles is placed by its anchor tile alone.
            return RoomAt(bed.Map, BedRoles.Anchor(bed));
        }

        /// <summary>
        /// True when a room is an enclosed room — not the outdoors.
        /// </summary>
        public static bool IsEnclosed(Room room)
        {
            try
            {
                return room != null && !room.IsOutdoors;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Every bed of ours standing inside a room (home map).</summary>
        public static IEnumerable<Bed> BedsIn(Room room)
        {
            if (room == null)
                return Enumerable.Empty<Bed>();
            var map = World.Active?.HomeMap;
            if (map == null)
                return Enumerable.Empty<Bed>();
            // Beds are matched by room identity on the home map, and the list is built now so
            // later changes don't alter it.
            return BedRoles.AllBeds().Where(b => RoomAt(map, BedRoles.Anchor(b)) == room).ToList();
        }

        /// <summary>
        /// What a room is assigned for: any slave bed makes it a slave room, otherwise any
        /// prisoner bed makes it a prisoner room.
        /// </summary>
        public static RoomType TypeOf(Room room)
        {
            if (!IsEnclosed(room))
                return RoomType.Untyped;
            var roles = BedsIn(room)
                .Select(BedRoles.ExplicitRoleOf)
                .Where(r => r.HasValue)
                .Select(r => r.Value)
                .ToList();
            // Slave outranks prisoner, so a room with both bed kinds is a slave room.
            if (roles.Contains(BedRole.Slave))
                return RoomType.Slave;
            if (roles.Contains(BedRole.Prisoner))
                return RoomType.Prisoner;
            return RoomType.Untyped;
        }

        /// <summary>
        /// TypeOf by tile.
        /// </summary>
        public static RoomType TypeOfRoomAt(Map map, Vector3I tile)
        {
            return TypeOf(RoomAt(map, tile));
        }

        /// <summary>
        /// A colonist's own sleep rule for a bed: never a bed whose role types the room,
        /// and never a bed standing in a typed room.
        /// </summary>
        public static bool ColonistMayUse(Bed bed)
        {
            if (bed == null)
                return false;
            // No captivity beds anywhere means no room can be typed, so the room lookup is
            // skipped.
            if (!AnyCaptivityBed())
                return true; // no captivity beds exist at all
            var role = BedRoles.RoleOf(bed);
            if (BedRoleInfo.TypesTheRoom(role))
                return false;
            return TypeOf(RoomOf(bed)) == RoomType.Untyped;
        }

        /// <summary>
        /// The reason a bed is fenced off from colonists, or null when nothing forbids it.
        /// </summary>
        public static string ColonistBlockReason(Bed bed)
        {
            if (bed == null)
                return null;
            // Room-typing beds return null though ColonistMayUse refuses them, so this text only
            // covers beds blocked by their room.
            if (BedRoleInfo.TypesTheRoom(BedRoles.RoleOf(bed)))
                return null;
            var type = TypeOf(RoomOf(bed));
            return type == RoomType.Untyped
                ? null
                : "Unusable — this bed sits in a " + type.ToString().ToLowerInvariant() + " room";
        }

        /// <summary>
        /// Free: not destroyed, no live captive on its footprint, no recorded sleeper in it,
        /// and not claimed.
        /// </summary>
        public static bool IsFree(Bed bed)
        {
            if (bed == null || bed.IsDestroyed)
                return false;
            // Anyone standing on the footprint, sleeping or not, takes the bed.
            if (OccupantOf(bed) != null)
                return false;
            if (BedEnforcement.SleeperIn(bed) != null)
                return false;
            if (CarryManager.IsBedClaimed(bed))
                return false;
            return true;
        }

        /// <summary>
        /// The living captive standing on a bed's footprint right now, or null.
        /// </summary>
        public static Human OccupantOf(Bed bed)
        {
            if (bed == null)
                return null;
            try
            {
                // The whole footprint is checked, not just the anchor, so a captive on any tile of
                // the bed counts.
                var tiles = new HashSet<Vector3I>(BedRoles.Footprint(bed));
                return CaptiveState.All.OfType<Human>().FirstOrDefault(c =>
                    c != null && !c.IsDestroyed
                    && tiles.Contains(c.PositionWorld.ToMapSpace()));
            }
            catch
            {
                return null;
            }
        }

        // ---- Prisoner room ----

        /// Any captivity bed of ours anywhere, indexed or fixed.
        public static bool AnyCaptivityBed()
        {
            try
            {
                // Any indexed entry counts, whatever its role or whether its bed still exists.
                if (BedRoles.Raw.Count > 0)
                    return true;
                return BedRoles.AllBeds().Any(BedRoles.IsFixed);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every bed with the prisoner role.
        /// </summary>
        public static IEnumerable<Bed> PrisonerBeds()
        {
            if (!AnyCaptivityBed())
                return Enumerable.Empty<Bed>();
            return BedRoles.AllBeds().Where(b => BedRoles.RoleOf(b) == BedRole.Prisoner);
        }

        /// <summary>
        /// The nearest free prisoner bed in an enclosed room on the home map; ties go to the
        /// lower anchor coordinates.
        /// </summary>
        public static Bed FindFreePrisonerBed(Vector3 near)
        {
            var world = World.Active;
            if (world == null || world.ActiveMap != world.HomeMap)
                return null;
            return PrisonerBeds()
                .Where(IsFree)
                .Where(IsInEnclosedRoom)
                .OrderBy(b => b.PositionWorld.DistanceSquaredTo(near))
                .ThenBy(b => BedRoles.Anchor(b).X)
                .ThenBy(b => BedRoles.Anchor(b).Z)
                .FirstOrDefault();
        }

        /// <summary>Whether a bed stands in an actual enclosed room — not the yard.</summary>
        public static bool IsInEnclosedRoom(Bed bed)
        {
            return IsEnclosed(RoomOf(bed));
        }

        public static bool AnyPrisonerBed()
        {
            return PrisonerBeds().Any();
        }

        // ---- Room assignment ----

        public static bool AnyFreePrisonerBed()
        {
            return PrisonerBeds().Any(b => IsFree(b) && IsInEnclosedRoom(b));
        }

        /// <summary>
        /// True if any free prisoner bed is NOT inside an enclosed room — i.e. the yard.
        /// </summary>
        public static bool AnyFreePrisonerBedOutdoors()
        {
            return PrisonerBeds().Any(b => IsFree(b) && !IsInEnclosedRoom(b));
        }

        /// <summary>The Medical-tab line for a bed's room.</summary>
        public static string RoomLine(Bed bed)
        {
            try
            {
                var room = RoomOf(bed);
                if (room == null)
                    return "Room: —";
                if (!IsEnclosed(room))
                    return "Room: not enclosed (build walls to make this a room)";
                var inside = BedsIn(room).ToList();
                var type = TypeOf(room);
                // Untyped rooms read "Room"; others take the enum name, such as "Prisoner room".
                var prefix = type == RoomType.Untyped ? "Room" : type + " room";
                int prisonerBeds = inside.Count(b => BedRoles.RoleOf(b) == BedRole.Prisoner);
                if (prisonerBeds == 0)
                    return $"{prefix} — {inside.Count} bed{(inside.Count == 1 ? "" : "s")}";
                // The free count covers only prisoner beds, while the bed total counts every bed
                // of ours in the room.
                int free = inside.Count(b => BedRoles.RoleOf(b) == BedRole.Prisoner && IsFree(b));
                return $"{prefix} — {inside.Count} bed{(inside.Count == 1 ? "" : "s")}, {free} of {prisonerBeds} cells free";
            }
            catch
            {
                return "Room: —";
            }
        }
    }
}
