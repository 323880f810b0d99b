using Ascent.AI;
using Ascent.Entities;
using Ascent.Items;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;

namespace AshChains
{
    /// <summary>
    /// The order of members sets their numeric values; reordering would change stored values.
    /// </summary>
    public enum BedRole { Colonist, Medical, Prisoner, Slave }

    /// <summary>
    /// What a room has been claimed as.
    /// </summary>
    internal enum RoomType { Untyped, Prisoner, Slave }

    /// <summary>
    /// Members are referred to by numeric value, so only append new modes at the end.
    /// </summary>
    public enum PrisonerMode
    {
        Hold,        // hold and feed
        Recruit,     // try to make them colonist
        Release,     // let go
        Execute,     // kill
        Ransom,      // return after ransom
        Enslave,     // make them a slave
        Interrogate, // warden asks them things
        Torture,
    }

    /// <summary>
    /// The name of the prison cell dec.
    /// </summary>
    internal static class PrisonCell
    {
        public const string DecName = "AshPrisonCell";
    }
}
