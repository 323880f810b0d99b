// Stand-in for the game's UI model (no drawing): WidgetMaker builds plain engine nodes and keeps, beside
// each, what it shows and what a click does, so a panel can be listed and clicked from text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;

namespace Ascent.UI
{
    /// <summary>What WidgetMaker knows of one node it made.</summary>
    public partial class Widget
    {
        public string Kind;            // text, subheader, separator, spacer, button, toggle, box, panel
        public Func<string> Text;
        public Func<bool> ShouldDisable;
        public Action<bool> OnToggled;
        public Func<bool> Sync;
    }

    public static partial class WidgetMaker
    {
        public enum Orientation { Horizontal, Vertical }
        public enum ButtonSize { Fit, Medium }


        static readonly ConditionalWeakTable<Node, Widget> _widgets = new();

        public static Widget InfoOf(Node node) => node != null && _widgets.TryGetValue(node, out var w) ? w : null;

        static T Add<T>(T node, string name, Node parent, Widget w) where T : Node
        {
            node.Name = name;
            _widgets.AddOrUpdate(node, w);
            parent?.AddChild(node);
            return node;
        }

        public static Label MakeText(string Name, string text, Node Parent, TextServer.OverrunBehavior overrun = TextServer.OverrunBehavior.TrimEllipsis)
            => Add(new Label { Text = text }, Name, Parent, new Widget { Kind = "text" });

        public static Label MakeText(string Name, Func<string> text, Node Parent)
            => Add(new Label { Text = Safe(text) }, Name, Parent, new Widget { Kind = "text", Text = text });

        public static Label MakeSubHeader(string Name, string text, Node Parent)
            => Add(new Label { Text = text }, Name, Parent, new Widget { Kind = "subheader" });

        public static Control MakeSeparator(string Name, Node Parent, Orientation orientation = Orientation.Horizontal)
            => Add(new Control(), Name, Parent, new Widget { Kind = "separator" });

        public static Control MakeSpacer(string Name, Node Parent, Vector2 size)
            => Add(new Control(), Name, Parent, new Widget { Kind = "spacer" });

        public static PanelContainer MakePanelContainer(string Name, Node Parent)
            => Add(new PanelContainer(), Name, Parent, new Widget { Kind = "panel" });

        public static BoxContainer MakeBoxContainer(string Name, Node Parent, Orientation orientation)
            => Add(new BoxContainer(), Name, Parent, new Widget { Kind = "box" });

        public static Button MakeButton(string Name, string ButtonLabel, Node Parent, Action onClick,
            Func<bool> shouldDisable = null, ButtonSize size = ButtonSize.Medium, string tooltip = null)
            => MakeButton(Name, () => ButtonLabel, Parent, onClick, shouldDisable, size, tooltip);

        public static Button MakeButton(string Name, Func<string> ButtonLabel, Node Parent, Action onClick,
            Func<bool> shouldDisable = null, ButtonSize size = ButtonSize.Medium, string tooltip = null)
        {
            var b = new Button { Text = Safe(ButtonLabel), TooltipText = tooltip ?? "", Disabled = Check(shouldDisable) };
            if (onClick != null) b.Pressed += onClick;
            return Add(b, Name, Parent, new Widget { Kind = "button", Text = ButtonLabel, ShouldDisable = shouldDisable });
        }

        /// <summary>A toggle; in a group it acts as a radio button. onToggled runs when the player changes it.</summary>
        public static Button MakeToggleLabelButton(string Name, string ButtonLabel, Node Parent, Action<bool> onToggled,
            ButtonGroup toggleGroup = null, ButtonSize size = ButtonSize.Medium)
            => Add(new Button { Text = ButtonLabel, ToggleMode = true, ButtonGroup = toggleGroup }, Name, Parent,
                   new Widget { Kind = "toggle", OnToggled = onToggled });

        /// <summary>The toggle shows pressed exactly while the check is true (read on every refresh, no callback).</summary>
        public static void AddToggleSynchControl(Button button, Func<bool> isPressed)
        {
            var w = InfoOf(button);
            if (w == null) return;
            w.Sync = isPressed;
            button.ButtonPressed = Check(isPressed);
        }

        // ---- the model side: refresh, list, click ----------------------------------------

        static string Safe(Func<string> f) { try { return f?.Invoke() ?? ""; } catch (Exception e) { return "<" + e.Message + ">"; } }
        static bool Check(Func<bool> f) { try { return f?.Invoke() ?? false; } catch { return false; } }

        /// <summary>Children of a node that are alive and shown.</summary>
        public static IEnumerable<Node> ChildrenOf(Node node)
        {
            for (int i = 0; i < node.GetChildCount(); i++)
            {
                var c = node.GetChild(i);
                if (c == null || !GodotObject.IsInstanceValid(c)) continue;
                if (c is Control ctl && !ctl.Visible) continue;
                yield return c;
            }
        }

        /// <summary>Brings live texts and synced toggles up to date (the game does this every frame).</summary>
        public static void Refresh(Node node)
        {
            var w = InfoOf(node);
            if (w?.Text != null)
            {
                if (node is Label l) l.Text = Safe(w.Text);
                else if (node is Button b) b.Text = Safe(w.Text);
            }
            if (w?.Sync != null && node is BaseButton sb) sb.ButtonPressed = Check(w.Sync);
            if (w?.ShouldDisable != null && node is BaseButton db) db.Disabled = Check(w.ShouldDisable);
            foreach (var c in ChildrenOf(node).ToList()) Refresh(c);
        }

        public static bool IsDisabled(Node node) =>
            (node is BaseButton b && b.Disabled) || Check(InfoOf(node)?.ShouldDisable);

        /// <summary>One line for a widget, e.g. <c>[button Apply] Recruit into colony (disabled: ...)</c>.</summary>
        public static string Describe(Node node)
        {
            var w = InfoOf(node);
            string kind = w?.Kind ?? node.GetType().Name;
            string text = node is Label l ? l.Text : node is Button b ? b.Text : "";
            string s = $"[{kind} {node.Name}] {text}";
            if (w?.Kind == "toggle" && node is BaseButton tb) s += tb.ButtonPressed ? " (on)" : " (off)";
            if (IsDisabled(node))
                s += " (disabled" + (node is Button bt && !string.IsNullOrEmpty(bt.TooltipText) ? ": " + bt.TooltipText : "") + ")";
            return s;
        }

        /// <summary>Every widget under the node, depth first, with its depth.</summary>
        public static IEnumerable<(Node node, int depth)> Walk(Node node, int depth = 0)
        {
            foreach (var c in ChildrenOf(node))
            {
                yield return (c, depth);
                foreach (var x in Walk(c, depth + 1)) yield return x;
            }
        }

        /// <summary>Clicks a button or toggle as the player would. Returns an error text or null.</summary>
        public static string Click(Node node)
        {
            if (!(node is BaseButton button)) return "not clickable";
            var w = InfoOf(node);
            if (w?.ShouldDisable != null) button.Disabled = Check(w.ShouldDisable);
            if (button.Disabled) return "disabled";
            // Toggles: the engine flips the state (and releases the rest of a group); the game's
            // callback then hears of every button whose state changed, the clicked one last.
            var group = button.ButtonGroup?.GetButtons() ?? new BaseButton[] { button };
            var before = group.ToDictionary(b => b, b => b.ButtonPressed);
            if (!button.Click()) return "not clickable now";
            foreach (var b in group.Where(b => b != button).Append(button))
                if (b.ButtonPressed != before[b]) InfoOf(b)?.OnToggled?.Invoke(b.ButtonPressed);
            return null;
        }
    }
}
