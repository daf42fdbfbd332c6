/*
 * The rule that chooses which other sites' packs are prepared while one site is open.
 */
using System.Collections.Generic;

namespace Torlavex.Packs
{
    /// <summary>Chooses which sites' packs to prepare, in order, for what the client knows now.</summary>
    public interface IPrefetchRule
    {
        /// <summary>The rule as the logs name it.</summary>
        string Name { get; }
        IReadOnlyList<string> Sites(PrefetchContext context);
    }
}
