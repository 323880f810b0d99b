// AshChains — mini test panel for the carry drape offsets

using Godot;
using Ascent.UI;

namespace AshChains
{
    /// <summary>
    /// Builds a small draggable card on the game UI that nudges the carry drape offsets and shows
    /// their current values. Toggle builds the card on first use, or when the stored panel has been
    /// freed; otherwise it flips visibility and refreshes on show. Every button calls a
    /// CaptiveDevCommands method and then Refresh, which reads the CarryVisualPatch offsets into
    /// the status label. Dragging runs through the header: a left press sets a shared flag, mouse
    /// motion moves the panel by the pointer delta, and release clears the flag.
    /// </summary>
    internal static class DrapePanel
    {
        private static PanelContainer _panel;
        private static Label _status;
        private static bool _dragging;

        public static void Toggle()
        {
            // A panel freed by the engine fails IsInstanceValid, so Toggle falls through to Build
            // and makes a new card instead of touching a dead node.
            if (_panel != null && GodotObject.IsInstanceValid(_panel)) { _panel.Visible = !_panel.Visible; if (_panel.Visible) Refresh(); return; }
            Build();
        }

        private static void Build()
        {
            var ui = GameUI.Instance;
            // With no GameUI nothing is built and _panel stays null, so the next Toggle tries
            // again.
            if (ui == null) { ChainsMod.Log("[panel] no GameUI — are you in-game?"); return; }
            try
            {
                var panel = WidgetMaker.MakePanelContainer("DrapeCard", ui);
                panel.Position = new Vector2(80, 150);
                panel.ThemeTypeVariation = "PanelContainerLeft";

                var v = WidgetMaker.MakeBoxContainer("v", panel, WidgetMaker.Orientation.Vertical);
                v.AddThemeConstantOverride("separation", 4);

                // drag handle — the header row
                var hdr = WidgetMaker.MakeText("hdr", "⠿  DRAPE  —  drag me", v);
                hdr.ThemeTypeVariation = "LabelLarge";
                // Stop lets the header take mouse events itself, so its GuiInput handler receives
                // the presses and motion.
                hdr.MouseFilter = Control.MouseFilterEnum.Stop;
                hdr.GuiInput += e =>
                {
                    // Only motion that arrives while the flag is set moves the panel; Relative is
                    // the pointer movement since the last event, so the card follows the cursor.
                    if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left) _dragging = mb.Pressed;
                    else if (e is InputEventMouseMotion mm && _dragging) panel.Position += mm.Relative;
                };

                // Button index i maps to axis i / 2, with even indices giving -1 and odd ones +1:
                // "Y+" is index 3, giving axis 1 and +1, and "X-" is index 0, giving axis 0 and
                // -1. The labels must stay in minus-then-plus pairs per axis.
                AddRow(v, "Pos", new[] { "X-", "X+", "Y-", "Y+", "Z-", "Z+" }, i => { CaptiveDevCommands.PosNudge(i / 2, i % 2 == 0 ? -1 : 1); Refresh(); });
                AddRow(v, "Rot", new[] { "P-", "P+", "Yw-", "Yw+", "R-", "R+" }, i => { CaptiveDevCommands.RotNudge(i / 2, i % 2 == 0 ? -1 : 1); Refresh(); });

                var ctl = WidgetMaker.MakeBoxContainer("ctl", v, WidgetMaker.Orientation.Horizontal);
                ctl.AddThemeConstantOverride("separation", 3);
                WidgetMaker.MakeButton("step", "Step", ctl, () => { CaptiveDevCommands.DrapeStepCycle(); Refresh(); });
                WidgetMaker.MakeButton("reset", "Reset", ctl, () => { CaptiveDevCommands.DrapeReset(); Refresh(); });
                WidgetMaker.MakeButton("log", "Log", ctl, () => { CaptiveDevCommands.LogDrape(); });

                _status = WidgetMaker.MakeText("st", "", v);

                // _panel is set only after every widget exists, so a build that throws leaves it
                // null and the next Toggle rebuilds.
                _panel = panel;
                Refresh();
                ChainsMod.Log("[panel] drape card opened");
            }
            catch (System.Exception e) { ChainsMod.Log("[panel] build failed: " + e.Message); }
        }

        private static void AddRow(Godot.Node parent, string label, string[] btns, System.Action<int> onClick)
        {
            var row = WidgetMaker.MakeBoxContainer("row_" + label, parent, WidgetMaker.Orientation.Horizontal);
            row.AddThemeConstantOverride("separation", 2);
            WidgetMaker.MakeText("lbl_" + label, label, row);
            // idx copies i so each click handler keeps its own index; capturing the shared loop
            // variable would hand every button the final value.
            for (int i = 0; i < btns.Length; i++) { int idx = i; WidgetMaker.MakeButton("b_" + label + idx, btns[i], row, () => onClick(idx)); }
        }

        private static void Refresh()
        {
            // Refresh does nothing before the card exists or after its label has been freed.
            if (_status == null || !GodotObject.IsInstanceValid(_status)) return;
            var p = CarryVisualPatch.OffsetPos;
            var r = CarryVisualPatch.OffsetRotDeg;
            _status.Text = $"pos ({p.X:0.##}, {p.Y:0.##}, {p.Z:0.##})\n" +
                           $"rot ({r.X:0.#}, {r.Y:0.#}, {r.Z:0.#})   step: {CaptiveDevCommands.DrapeStepLabel()}";
        }
    }
}
