// Stand-in for the game's UI model (no drawing): dialogs waiting for the player, in the order made.
using System;
using System.Collections.Generic;

namespace Ascent.UI
{
    public partial class Dialog
    {
        public string Title, Text;
        public Action OnConfirm;
    }

    public static partial class DialogMaker
    {
        public static readonly List<Dialog> Open = new();

        public static Dialog MakeTextBoxWithConfirm(string title, string text, Action onConfirm)
        {
            var d = new Dialog { Title = title, Text = text, OnConfirm = onConfirm };
            Open.Add(d);
            return d;
        }

        /// <summary>The player presses OK on the oldest dialog: it closes and its callback runs.</summary>
        public static Dialog ConfirmFirst()
        {
            if (Open.Count == 0) return null;
            var d = Open[0];
            Open.RemoveAt(0);
            d.OnConfirm?.Invoke();
            return d;
        }
    }
}
