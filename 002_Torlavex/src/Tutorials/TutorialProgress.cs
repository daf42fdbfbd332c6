/*
 * Stores each tutorial's progress in device prefs under keys of the form tutorials.<id>.<part>,
 * with one shared key for tool cards. State, step and restart flag are read from prefs on every
 * call. The string sets for revealed species, said lines and tool cards are loaded once into a
 * cache and rewritten in full on each addition. Removing a set key must also drop its cache entry,
 * or later reads would return the old set. The Forget methods do both and raise Changed when
 * something was removed.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.Tutorials {
    public static class TutorialProgress {
        private static readonly Dictionary<string, HashSet<string>> lists =
            new Dictionary<string, HashSet<string>>();
        private const string ToolCardsKey = "tutorials.tools.said";

        private static string StateKey(string id) { return "tutorials." + id + ".state"; }
        private static string StepKey(string id) { return "tutorials." + id + ".step"; }
        private static string RevealedKey(string id) { return "tutorials." + id + ".revealed"; }
        private static string SaidKey(string id) { return "tutorials." + id + ".said"; }
        private static string RestartKey(string id) { return "tutorials." + id + ".restart"; }

        public static event Action Changed;

        /// <summary>
        /// Loads a set on first use by splitting the saved comma-joined string, dropping empty
        /// entries, so a missing or empty pref gives an empty set; comparison is ordinal.
        /// </summary>
        private static HashSet<string> List(string key) {
            HashSet<string> set;
            if (lists.TryGetValue(key, out set)) return set;
            var saved = DevicePrefs.GetString(key, "") ?? "";
            return lists[key] = new HashSet<string>(saved.Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns false and writes nothing when the item is already present; otherwise the whole
        /// set is saved in ordinal order, so adding b to a set holding c and a stores a,b,c.
        /// </summary>
        private static bool AddTo(string key, string item) {
            if (!List(key).Add(item)) return false;
            DevicePrefs.SetString(key, string.Join(",",
                System.Linq.Enumerable.OrderBy(List(key), x => x, StringComparer.Ordinal)));
            DevicePrefs.Save();
            return true;
        }

        /// <summary>
        /// The cached set itself is returned, so callers see later additions made through Reveal.
        /// </summary>
        public static IReadOnlyCollection<string> Revealed(string id) { return List(RevealedKey(id)); }

        public static bool Reveal(string id, string species) { return AddTo(RevealedKey(id), species); }

        public static bool Said(string id, string line) { return List(SaidKey(id)).Contains(line); }

        public static bool MarkSaid(string id, string line) { return AddTo(SaidKey(id), line); }

        public static bool ToolCardDone(string cardId) { return cardId != null && List(ToolCardsKey).Contains(cardId); }

        /// <summary>
        /// Empty ids are refused because the reload split would drop them anyway.
        /// </summary>
        public static bool MarkToolCardDone(string cardId) {
            return !string.IsNullOrEmpty(cardId) && AddTo(ToolCardsKey, cardId);
        }

        /// <summary>
        /// Returns the number of pref keys removed, 0 or 1, and drops the cache entry either way;
        /// raises no Changed.
        /// </summary>
        public static int ForgetToolCards() {
            lists.Remove(ToolCardsKey);
            if (!DevicePrefs.HasKey(ToolCardsKey)) return 0;
            DevicePrefs.DeleteKey(ToolCardsKey);
            DevicePrefs.Save();
            return 1;
        }

        /// <summary>
        /// Clears only revealed species and said lines, keeping state, step and restart flag.
        /// </summary>
        public static void ForgetRun(string id) {
            foreach (var key in new[] { RevealedKey(id), SaidKey(id) }) {
                lists.Remove(key);
                if (DevicePrefs.HasKey(key)) DevicePrefs.DeleteKey(key);
            }
            DevicePrefs.Save();
        }

        /// <summary>
        /// Any other stored value, including a missing key, reads as New.
        /// </summary>
        public static TutorialState State(string id) {
            switch (DevicePrefs.GetString(StateKey(id), "")) {
                case "done": return TutorialState.Done;
                case "started": return TutorialState.InProgress;
                default: return TutorialState.New;
            }
        }

        public static int Step(string id) { return DevicePrefs.GetInt(StepKey(id), 0); }

        public static bool AnyStarted {
            get { return System.Linq.Enumerable.Any(TutorialCatalog.All, t => State(t.Id) != TutorialState.New); }
        }

        /// <summary>
        /// A Done tutorial is not moved back here, which Reopen does instead; Changed fires only on
        /// the move from New, not on repeated calls.
        /// </summary>
        public static void MarkStarted(string id) {
            var was = State(id);
            if (was == TutorialState.Done) return;
            DevicePrefs.SetString(StateKey(id), "started");
            DevicePrefs.Save();
            if (was == TutorialState.New && Changed != null) Changed();
        }

        public static void MarkStep(string id, int step) {
            DevicePrefs.SetInt(StepKey(id), step);
            DevicePrefs.Save();
        }

        /// <summary>
        /// Changed fires only when the tutorial was New, so finishing one already InProgress raises
        /// no event.
        /// </summary>
        public static void MarkDone(string id) {
            var was = State(id);
            DevicePrefs.SetString(StateKey(id), "done");
            DevicePrefs.Save();
            if (was == TutorialState.New && Changed != null) Changed();
        }

        /// <summary>
        /// Leaves the step untouched and raises no Changed.
        /// </summary>
        public static void Reopen(string id) {
            if (State(id) != TutorialState.Done) return;
            DevicePrefs.SetString(StateKey(id), "started");
            DevicePrefs.Save();
        }

        public static bool RestartPending(string id) {
            return DevicePrefs.GetInt(RestartKey(id), 0) == 1;
        }

        /// <summary>
        /// Flags every tutorial that is Available and OwnSite and returns the count; Forget never
        /// clears these flags, only ClearRestart does.
        /// </summary>
        public static int MarkRestart() {
            var marked = 0;
            foreach (var t in System.Linq.Enumerable.Where(TutorialCatalog.All,
                     t => t.Available && t.OwnSite)) {
                DevicePrefs.SetInt(RestartKey(t.Id), 1);
                marked += 1;
            }
            DevicePrefs.Save();
            return marked;
        }

        /// <summary>
        /// Returns false without writing for an unknown id or a tutorial that is not both Available
        /// and OwnSite.
        /// </summary>
        public static bool MarkRestart(string id) {
            var t = TutorialCatalog.Find(id);
            if (t == null || !t.Available || !t.OwnSite) return false;
            DevicePrefs.SetInt(RestartKey(id), 1);
            DevicePrefs.Save();
            return true;
        }

        public static void ClearRestart(string id) {
            if (!DevicePrefs.HasKey(RestartKey(id))) return;
            DevicePrefs.DeleteKey(RestartKey(id));
            DevicePrefs.Save();
        }

        public static int Forget() {
            var removed = System.Linq.Enumerable.Sum(TutorialCatalog.All, tutorial => ForgetKeys(tutorial.Id))
                + ForgetToolCards();
            DevicePrefs.Save();
            if (removed > 0 && Changed != null) Changed();
            return removed;
        }

        public static int Forget(string id) {
            var removed = ForgetKeys(id);
            DevicePrefs.Save();
            if (removed > 0 && Changed != null) Changed();
            return removed;
        }

        /// <summary>
        /// Counts only keys that existed, so a tutorial with state and step saved but no sets
        /// returns 2.
        /// </summary>
        private static int ForgetKeys(string id) {
            var removed = 0;
            foreach (var key in new[] {
                StateKey(id), StepKey(id), RevealedKey(id), SaidKey(id),
            }) {
                lists.Remove(key);
                if (DevicePrefs.HasKey(key)) {
                    DevicePrefs.DeleteKey(key);
                    removed += 1;
                }
            }
            return removed;
        }
    }
}
