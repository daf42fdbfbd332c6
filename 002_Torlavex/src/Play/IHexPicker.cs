/*
 * Maps a screen point to the site cell beneath it with a single call.
 */
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>The cell of the site under a screen point.</summary>
    public interface IHexPicker
    {
        SiteData.Cell CellAt(Vector2 screen);
    }
}
