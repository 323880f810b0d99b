using Ascent.Entities;

namespace AshChains
{
    /// <summary>
    /// A pawn's surrender, as the game's mental state holds it: read from it, and ended in it.
    /// </summary>
    internal static class MindLink
    {
        public static bool IsSurrendered(Agent a) => a?.Mental != null && a.Mental.CurrentState == MentalStateDecOf.Surrendered;

        /// <summary>Ends a surrender; false when the pawn had not surrendered.</summary>
        public static bool EndSurrender(Agent a, string why)
        {
            if (!IsSurrendered(a)) return false;
            a.Mental.EndMentalState();
            ChainsMod.Log($"[mind] {a} no longer surrendered ({why})");
            return true;
        }
    }
}
