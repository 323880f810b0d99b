// Stand-in for the Godot engine API: UI nodes as plain objects (no drawing), input events and the clipboard. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        public bool IsVisibleInTree() => Visible && (GetParent() is not CanvasItem p || p.IsVisibleInTree());
    }

    public partial class Control : CanvasItem
    {
        public enum MouseFilterEnum { Stop }

        public Vector2 Position { get; set; }
        public string TooltipText { get; set; } = "";
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public string ThemeTypeVariation { get; set; } = "";
        /// <summary>Raised for input events aimed at this control.</summary>
        public event Action<InputEvent> GuiInput;

        public readonly Dictionary<string, int> ThemeConstantOverrides = new();
        public void AddThemeConstantOverride(string name, int constant) => ThemeConstantOverrides[name] = constant;
    }

    public partial class Container : Control { }
    public partial class PanelContainer : Container { }
    public partial class BoxContainer : Container { }

    public partial class TextServer
    {
        public enum OverrunBehavior { NoTrimming, TrimEllipsis }
    }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public override string ToString() => $"{Name}:<Label> \"{Text}\"";
    }

    /// <summary>Buttons of a group act as radio buttons: pressing one releases the others.</summary>
    public partial class ButtonGroup : Resource
    {
        internal readonly List<BaseButton> Buttons = new();
        public BaseButton[] GetButtons() => Buttons.ToArray();
    }

    public partial class BaseButton : Control
    {
        bool _pressed;
        ButtonGroup _group;
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        public event Action Pressed;
        public event Action<bool> Toggled;

        public ButtonGroup ButtonGroup
        {
            get => _group;
            set { _group?.Buttons.Remove(this); _group = value; if (value != null) { ToggleMode = true; value.Buttons.Add(this); } }
        }

        /// <summary>Setting it raises Toggled when the state changes (toggle buttons), and releases the group's other buttons.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (!ToggleMode || _pressed == value) return;
                _pressed = value;
                if (value && _group != null)
                    foreach (var other in _group.Buttons.ToArray()) if (other != this) other.ButtonPressed = false;
                Toggled?.Invoke(value);
            }
        }

        /// <summary>A click by the player: ignored when disabled or hidden; a toggle button flips
        /// (a pressed button in a group stays pressed), then Pressed is raised.</summary>
        public bool Click()
        {
            if (Disabled || !IsVisibleInTree() || !IsInstanceValid(this)) return false;
            if (ToggleMode && !(_group != null && _pressed)) ButtonPressed = !_pressed;
            Pressed?.Invoke();
            return true;
        }
    }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public override string ToString() => $"{Name}:<Button> \"{Text}\"";
    }

    public enum MouseButton { None, Left }


    public partial class InputEvent : Resource { }
    public partial class InputEventMouseButton : InputEvent
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
    }
    public partial class InputEventMouseMotion : InputEvent
    {
        public Vector2 Relative { get; set; }
    }

    /// <summary>The clipboard, kept in memory.</summary>
    public static partial class DisplayServer
    {
        static string _clipboard = "";
        public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
        public static string ClipboardGet() => _clipboard;
    }
}
