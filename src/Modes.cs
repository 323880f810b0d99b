namespace AshChains
{
    /// <summary>
    /// The modes the captive panel offers. A mode with a disabled reason is shown but cannot be
    /// selected, and its reason is shown as the tooltip.
    /// </summary>
    internal static class Modes
    {
        const string NeedsModule = "Requires a later module";

        /// <summary>Whether a mode is enabled; unknown modes are not.</summary>
        internal static bool IsEnabled(PrisonerMode m)
        {
            // Linear scan over the fixed list; a mode not listed reports disabled.
            foreach (var info in All) if (info.Mode == m) return info.Enabled;
            return false;
        }

        /// <summary>
        /// Order here is the order of the toggle buttons in the panel.
        /// </summary>
        internal static readonly Info[] All =
        {
            new Info(PrisonerMode.Hold,        "Hold",        null),
            new Info(PrisonerMode.Recruit,     "Recruit",     null),
            new Info(PrisonerMode.Release,     "Release",     null),
            new Info(PrisonerMode.Execute,     "Execute",     null),
            new Info(PrisonerMode.Ransom,      "Ransom",      NeedsModule),
            new Info(PrisonerMode.Enslave,     "Enslave",     NeedsModule),
            new Info(PrisonerMode.Interrogate, "Interrogate", null),
            new Info(PrisonerMode.Torture,     "Torture",     null),
        };

        internal readonly struct Info
        {
            public readonly PrisonerMode Mode;
            public readonly string Label;
            public readonly string DisabledReason;

            public Info(PrisonerMode mode, string label, string disabledReason)
            {
                Mode = mode;
                Label = label;
                DisabledReason = disabledReason;
            }

            /// <summary>
            /// Enabled means no disabled reason; a non-null reason both disables the mode and
            /// becomes its tooltip.
            /// </summary>
            public bool Enabled => DisabledReason == null;
        }
    }
}
