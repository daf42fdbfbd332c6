/*
 * Scans sky tiles, then month tiles, and returns the first button whose name matches.
 */
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // Weather-tile cells by name; queried by tests.
        public Button WeatherCellForTest(string name)
        {
            // Because sky tiles are checked first, a name shared with a month tile returns the sky
            // tile.
            foreach (var (cell, _) in skyCells)
                if (cell.name == name) return cell;
            foreach (var (cell, _) in monthCells)
                if (cell.name == name) return cell;
            return null;
        }
    }
}
