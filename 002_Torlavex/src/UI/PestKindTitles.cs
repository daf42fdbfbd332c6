/*
 * Capitalizes the first character of a pest kind's Many text for sentence starts, returning empty
 * text unchanged.
 */
using Torlavex.Play;

namespace Torlavex.UI
{
    // <summary>
    // Sentence-leading “Many” titles for pest kinds.
    // </summary>
    internal static class PestKindTitles
    {
        public static string ManyTitle(this PestKind kind)
        {
            if (kind.Many.Length == 0) return kind.Many;
            return char.ToUpperInvariant(kind.Many[0]) + kind.Many.Substring(1);
        }
    }
}
