/*
 * Pairs a series colour with an integer dash; Key depends on the colour alone, so styles that
 * differ only in dash share a key.
 */
using UnityEngine;

namespace Torlavex.UI
{
    // What tells one series from another: its colour and its dash.
    public readonly struct SeriesStyle
    {
        public readonly Color Color;
        public readonly int Dash;
        public SeriesStyle(Color color, int dash = 0) { Color = color; Dash = dash; }
        public int Key { get { return GraphStyles.Key(Color); } }
    }
}
