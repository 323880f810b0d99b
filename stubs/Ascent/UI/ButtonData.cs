// Stand-in for the game's UI model (no drawing): a clickable entry of an info tab bar or a context menu.
using System;
using Godot;

namespace Ascent.UI
{
    public partial class ButtonData
    {
        public string Label;
        public Texture2D Icon;
        public Action OnClick;
        /// <summary>Null or false: enabled.</summary>
        public Func<bool> ShouldDisable;

        public bool IsDisabled => ShouldDisable?.Invoke() ?? false;
    }
}
