/*
 * Holds the settings for one planting or clearing request on the land. Most fields are set by the
 * caller. Sending makes a copy with the picks filled in, ready to submit.
 */
namespace Torlavex.Play
{
    /// <summary>
    /// Facts tied to the land that are not the recipe: which plant, in which slots to
    /// start, and whose frame the items must satisfy.
    /// </summary>
    public sealed class JobOptions
    {
        public string Species;
        public bool Clear;
        /// <summary>Collecting what a kind requested only means its non-invasive group;
        /// this says that group means every plant in it instead.</summary>
        public bool CollectAll;
        /// <summary>
        /// Plant only these kinds, every one on the land when there are no seeds left.
        /// Taking them one at a time instead would start a whole item on too few seeds
        /// and hold every plant on the screen until the rest arrived.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> OnlySpecies;
        /// <summary>
        /// Left empty by the caller. Sending fills this in, together with PickSets, from what the
        /// land showed.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Picks;
        /// <summary>
        /// Set in the same step as Picks, since the two come from one expansion.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> PickSets;
        /// <summary>
        /// Plants planting would not place but was given — already on land that wants them
        /// — or a shortage answer's result field for what it could not plant.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> LeftOut;
        public string Slot;
        public string PlantId;
        public string Plant;
        /// <summary>Where seedless planting puts a piece: "random" or "next"; it always
        /// clears what is there, since an occupied slot can never be planted into.</summary>
        public string Placement = "random";
        /// <summary>Which plants razing takes: the default (or "invasive") razes just
        /// the invasive ones, "all" or "native" can take a native kind away too.</summary>
        public string RazeFilter = "invasive";
        /// <summary>Which plants collecting makes seeds of: the default means only what
        /// spreads by seed, "all" also makes seeds of a kind that has none but shoots.</summary>
        public string CollectFilter = "non-invasive";

        /// <summary>
        /// The request with <paramref name="picks"/>/<paramref name="pickSets"/> filled in
        /// from what the land showed, everything else as given. The two are one expansion.
        /// </summary>
        internal JobOptions Sending(System.Collections.Generic.IReadOnlyList<string> picks, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> pickSets)
        {
            // MemberwiseClone is a shallow copy, so the copy and the original share the same list
            // instances for OnlySpecies and every other list field.
            JobOptions clone = (JobOptions)MemberwiseClone();
            clone.Picks = picks;
            clone.PickSets = pickSets;
            // Only the copy loses LeftOut. The caller's request keeps what it was given.
            clone.LeftOut = null;
            return clone;
        }
    }
}
