/*
 * The state that the Hud's lifted helpers (Hud.Tables) take by reference: what their local functions
 * captured from the method around them.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using Torlavex.Presentation;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// The tool card's glow targets, gathered as the named tools are found.
        struct Highlighting
        {
            public List<VisualElement> targets;
        }

        /// The panel that screen points are turned into.
        struct PanelRoots
        {
            public IPanel panel;
        }

        /// A graph's stored view, its live context and the time window a tooltip reads.
        struct SampleWindow
        {
            public HistoryCache.View data;
            public HistoryCache.View context;
            public double at, from, to;
        }
    }
}
