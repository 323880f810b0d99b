using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;

namespace AshChains
{
    /// <summary>
    /// Labels and availability of the bed roles offered by the Bed tab's selector.
    /// Slave stays inert until slavery is implemented.
    /// </summary>
    internal static class BedRoleInfo
    {
        /// <summary>
        /// This order sets the button order. Medical is not listed, so the selector offers no
        /// Medical button even though Label handles it.
        /// </summary>
        public static readonly BedRole[] All = { BedRole.Colonist, BedRole.Prisoner, BedRole.Slave };

        public static string Label(BedRole r)
        {
            switch (r)
            {
                case BedRole.Colonist: return "Colonist";
                case BedRole.Medical: return "Medical";
                case BedRole.Prisoner: return "Prisoner";
                case BedRole.Slave: return "Slave";
                // Roles without a case show their enum name.
                default: return r.ToString();
            }
        }

        /// <summary>Only Slave is inert: slavery is not implemented yet.</summary>
        public static string DisabledReason(BedRole r)
        {
            switch (r)
            {
                case BedRole.Slave: return "Slavery is not implemented yet";
                // Every role except Slave returns null, which IsLive reads as live.
                default: return null;
            }
        }

        /// <summary>True if a press of this button can change game state.</summary>
        public static bool IsLive(BedRole r) => DisabledReason(r) == null;

        /// <summary>
        /// Whether choosing this role types the whole room. A prison cell is a captivity
        /// room, so a prisoner keeps the room; a slave pen likewise for slavery.
        /// Everything else leaves the room as it is.
        /// </summary>
        public static bool TypesTheRoom(BedRole r) => r == BedRole.Prisoner || r == BedRole.Slave;
    }
}
