/*
 * What a verb would do over the selection: the hexes it takes and those it refuses with their
 * reasons, the intents it would send (built on demand when MakeIntents is set), its text and
 * problem, and, per verb, the species and seeds of a planting or the posts and lines of a fence.
 * Pending counts hexes not yet checked this frame; while any are, the plan is still counting.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed class VerbPlan
    {
        public Verb Verb;
        public int Slot = -1;
        public readonly List<SiteData.Cell> Targets = new List<SiteData.Cell>();
        /// <summary>Refused hexes by index, with the refusal code.</summary>
        public readonly Dictionary<string, string> Blocked = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Text;
        public string Problem;
        /// <summary>Hexes whose check waits for a later frame.</summary>
        public int Pending;
        public bool Counting => Pending > 0;
        public string Species;
        public string SpeciesName;
        public int Seeds;
        public int Skipped;
        public List<string> FencePosts;
        public List<(string From, string To)> FenceLines;
        public readonly List<(string From, string To)> FenceNewLines = new List<(string From, string To)>();
        public readonly List<string> NewPosts = new List<string>();
        /// <summary>Builds the intents from the plan as it is when they are first asked for.</summary>
        public Func<List<JObject>> MakeIntents;

        List<JObject> intents;
        public List<JObject> Intents => intents ??= MakeIntents?.Invoke() ?? new List<JObject>();

        int? intentCount;
        /// <summary>The intents the plan sends: as set, else the intents built so far.</summary>
        public int IntentCount { get => intentCount ?? intents?.Count ?? 0; set => intentCount = value; }
    }
}
