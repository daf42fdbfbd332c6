/*
 * Keeps a static register of surfaces and decides, each time an input changes, which of them show.
 * The active view, the held covers and the tutorial flag together derive a set of active scopes,
 * and a surface shows only while its scope is in that set. SetView, Cover and SetTutorial each
 * change one input and call Recompute. Recompute rebuilds the set, closes every non-standing open
 * surface whose scope just left it, and then Apply pushes Shows to each standing surface through
 * SetShown. Non-standing surfaces follow an IsOpen flag that Open sets and Closed, Remove and
 * CloseFor clear; standing ones are asked through Wanted each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// One thing that appears: a surface.
    ///
    /// A standing surface's intent is a Func, read when the register decides what
    /// shows, rather than a bool set by an event.
    /// </summary>
    public sealed class Surface
    {
        /// <summary>Stable, unique per owner. "journal", "story", "deck/slot/2/detail".</summary>
        public string Id;
        /// <summary>
        /// The register's own decisions never read Kind; it appears only in ToString.
        /// </summary>
        public SurfaceKind Kind;
        /// <summary>Where it lives: a surface shows only while its scope is active.</summary>
        public SurfaceScope Scope;
        /// <summary>How it attaches. See SurfaceAttach.</summary>
        public SurfaceAttach Attach;
        public SurfaceLayer Layer;
        /// <summary>
        /// Of the modalities, the register acts only on LightDismiss: LayoutChanged closes an
        /// owner's LightDismiss surfaces, and Modal and Transient are handled alike here.
        /// </summary>
        public SurfaceModality Modality;
        /// <summary>The root element of the surface.</summary>
        public VisualElement Element;
        /// <summary>The element whose frame a surface tracks.</summary>
        public Func<VisualElement> Anchor;
        /// <summary>Still there whatever is open, while its scope is active.</summary>
        public bool Standing;
        /// <summary>Whether a standing surface wants to be shown. Read by Shows when
        /// the surface's scope is active.</summary>
        public Func<bool> Wanted;
        /// <summary>Make it so. Called by Apply for standing surfaces.</summary>
        public Action<bool> SetShown;
        /// <summary>Make it not so, from any reason it stops being wanted: its scope
        /// was left, or its owner's layout changed.</summary>
        public Action Close;
        /// <summary>Who registered it, so a re-scan can replace exactly those.</summary>
        public object Owner;
        /// <summary>An id for the panel this surface belongs to.</summary>
        public string ResizeId;
        /// <summary>Places the surface. Called by its owner when what it reads changes.</summary>
        public Action Place;

        /// <summary>Whether this surface has asked to be shown (Open) and has not
        /// been closed since.</summary>
        public bool IsOpen { get; internal set; }

        /// <summary>
        /// Standing wins over open in the text, so a standing surface reads like "journal (Journal,
        /// App, standing)" whether or not its flag is set.
        /// </summary>
        public override string ToString() => $"{Id} ({Kind}, {Scope}{(Standing ? ", standing" : IsOpen ? ", open" : "")})";
    }

    /// <summary>
    /// The one place that says which surfaces are open.
    /// </summary>
    public static class Surfaces
    {
        /// <summary>
        /// Registration order is kept, and Apply and Describe walk the list in that order.
        /// Uniqueness is per Id and Owner pair, so two owners may each register "journal".
        /// </summary>
        private static readonly List<Surface> registered = new();
        /// <summary>
        /// Reasons currently held. This field must stay declared above active, because active's
        /// initializer calls ScopesNow, which reads covers; tutorial is a bool and is false at that
        /// point either way.
        /// </summary>
        private static readonly HashSet<string> covers = new();

        /// <summary>The one active view. App is the foyer.</summary>
        private static SurfaceScope view = SurfaceScope.App;
        /// <summary>The scope set derived from view and covers: kept incrementally so
        /// Active and Shows agree tick for tick (see Recompute).</summary>
        private static readonly HashSet<SurfaceScope> active = ScopesNow();

        /// <summary>The last openness decisions, newest last.</summary>
        public static readonly List<string> Log = new();

        /// <summary>
        /// This returns the live list itself, so a caller sees later Register and Remove calls
        /// through it.
        /// </summary>
        public static IReadOnlyList<Surface> Registered => registered;

        /// <summary>
        /// View is always App, Planet, Travel or Site: SetView rejects anything else, and Reset
        /// returns it to App.
        /// </summary>
        public static SurfaceScope View => view;

        /// <summary>Whether a scope is on this frame. Field is off while a cover is held.</summary>
        public static bool Active(SurfaceScope scope) => active.Contains(scope);

        /// <summary>The active scopes, in order, for logging.</summary>
        public static string ActiveText => string.Join(", ", active.OrderBy(s => s));

        public static Surface Register(Surface surface)
        {
            // Owner is an object, so == compares references here. FreeId returns an id that passes
            // this check.
            if (registered.Any(s => s.Id == surface.Id && s.Owner == surface.Owner))
                throw new InvalidOperationException(
                    $"Surface {surface.Id} is registered twice by the same owner.");
            registered.Add(surface);
            return surface;
        }

        /// <summary>
        /// Drops all of the owner's surfaces without calling Close or clearing IsOpen, unlike
        /// Remove. A null owner removes every surface registered without one.
        /// </summary>
        public static void Unregister(object owner) => registered.RemoveAll(s => s.Owner == owner);

        /// <summary>Withdraw one surface: what a panel rebuild calls in place of
        /// Unregister(owner) for a single surface.</summary>
        public static void Remove(Surface surface)
        {
            if (surface == null) return;
            // The flag is cleared before removal, so a caller still holding the instance sees it
            // closed; Close is not invoked.
            surface.IsOpen = false;
            registered.Remove(surface);
        }

        /// <summary>A register id not already claimed by this owner.</summary>
        public static string FreeId(string id, object owner)
        {
            string free = id;
            // Tries the id, then id#2, id#3 and so on: with "slot" and "slot#2" taken by this
            // owner, it returns "slot#3". Only this owner's ids count, matching Register's check.
            for (int n = 2; registered.Any(s => s.Id == free && s.Owner == owner); n++)
                free = $"{id}#{n}";
            return free;
        }

        /// <summary>Whether a surface shows: never while its scope is off; a standing
        /// one as its Wanted says, any other while it is open.</summary>
        public static bool Shows(Surface surface)
        {
            if (surface == null || !Active(surface.Scope)) return false;
            // A standing surface with no Wanted counts as wanted and ignores IsOpen; any other
            // surface follows IsOpen alone.
            return surface.Standing ? surface.Wanted?.Invoke() ?? true : surface.IsOpen;
        }

        /// <summary>Ask for this surface to be open. False when its scope is not on:
        /// a closed thing must not be reopened by something that cannot see it.</summary>
        public static bool Open(Surface surface)
        {
            if (surface == null) return true;
            if (!Active(surface.Scope))
            {
                // A refusal leaves IsOpen as it was and only logs.
                Note($"refused {surface.Id}: its scope {surface.Scope} is not active (active: {ActiveText})");
                return false;
            }
            // Only the flag is set here; nothing is invoked, so displaying the element is left to
            // the caller.
            surface.IsOpen = true;
            return true;
        }

        /// <summary>It was closed from within its own body (its own ✕, or its own
        /// exit): record that, so an enclosing surface reopening does not resurrect it.</summary>
        public static void Closed(Surface surface) { if (surface != null) surface.IsOpen = false; }

        /// <summary>Make a surface stop being wanted, for whatever reason. Reopened by
        /// asking again.</summary>
        private static void CloseFor(Surface surface, string why)
        {
            // Only open surfaces act, so a surface that is already closed neither logs nor has its
            // Close run a second time. The flag is cleared before Close runs, and an exception
            // from Close is logged so that the loops calling this go on to the next surface.
            if (!surface.IsOpen) return;
            surface.IsOpen = false;
            Note($"closed {surface.Id}: {why}");
            try { surface.Close?.Invoke(); }
            catch (Exception problem) { Debug.LogException(problem); }
        }

        /// <summary>Close what cannot survive a change of geometry: the owner's
        /// light-dismiss surfaces.</summary>
        public static void LayoutChanged(object owner)
        {
            // The matches are copied with ToList before any Close runs, since a Close callback
            // that registers or removes surfaces would otherwise change the list while it is being
            // walked.
            foreach (Surface surface in registered.Where(s => s.Owner == owner && s.Modality == SurfaceModality.LightDismiss).ToList())
                CloseFor(surface, "the layout changed");
        }

        /// <summary>Change which view is active. Surfaces of scopes that are no longer
        /// on close.</summary>
        public static void SetView(SurfaceScope next)
        {
            // App is not accepted, so only Reset returns to the foyer.
            if (next != SurfaceScope.Planet && next != SurfaceScope.Travel && next != SurfaceScope.Site)
                throw new ArgumentException($"A view is Planet, Travel or Site, not {next}.");
            // Setting the same view again returns before logging or recomputing, so it closes
            // nothing.
            if (next == view) return;
            Note($"view {view} → {next}");
            // The view must be stored before Recompute runs, because ScopesNow reads it.
            view = next;
            Recompute();
        }

        /// <summary>Cover what stands beneath: the tutorial, later a modal. The Field
        /// scope is off for as long as any cover is held.</summary>
        public static void Cover(string reason, bool on)
        {
            // HashSet Add and Remove return false for a reason already held or not held, and then
            // nothing is recomputed. Holding "tutorial" twice still needs only one release.
            if (on ? !covers.Add(reason) : !covers.Remove(reason)) return;
            Recompute();
        }

        /// <summary>This view's scopes. Where Site is on, Field joins while no cover is
        /// held, and Tutorial joins while the tutorial is on.</summary>
        private static HashSet<SurfaceScope> ScopesNow()
        {
            // App is always on. Planet brings Travel and Site along, so Planet with no cover gives
            // App, Planet, Travel, Site and Field. Travel alone gives App and Travel, and there
            // Field and Tutorial never join because Site is off.
            var scopes = new HashSet<SurfaceScope> { SurfaceScope.App };
            if (view == SurfaceScope.Planet)
                scopes.UnionWith(new[] { SurfaceScope.Planet, SurfaceScope.Travel, SurfaceScope.Site });
            else scopes.Add(view);
            if (scopes.Contains(SurfaceScope.Site))
            {
                if (covers.Count == 0) scopes.Add(SurfaceScope.Field);
                if (tutorial) scopes.Add(SurfaceScope.Tutorial);
            }
            return scopes;
        }

        /// <summary>A run starts with an empty register and the foyer view.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset()
        {
            // This runs at SubsystemRegistration, before any scene loads, so each run starts with
            // an empty register. No Close callbacks run and nothing is logged.
            registered.Clear();
            covers.Clear();
            Log.Clear();
            view = SurfaceScope.App;
            tutorial = false;
            // Active is refilled in place because the field is readonly, and only after view and
            // tutorial are reset, since ScopesNow reads them.
            active.Clear();
            active.UnionWith(ScopesNow());
        }

        /// <summary>
        /// Read by ScopesNow; changed only by SetTutorial and Reset.
        /// </summary>
        private static bool tutorial;

        /// <summary>Turn the tutorial on or off; its scope follows.</summary>
        public static void SetTutorial(bool on)
        {
            if (on == tutorial) return;
            tutorial = on;
            Recompute();
        }

        /// <summary>Change which scopes are active, and close what those scopes leave.
        /// Closing is through CloseFor; standing surfaces are not closed but stop
        /// showing, since Shows reads the new active set.</summary>
        private static void Recompute()
        {
            var next = ScopesNow();
            // Leaving is taken from the old set before it is overwritten. The closes run only
            // after the new set is in place, so a Close callback that calls Open on a left scope
            // is refused.
            var leaving = active.Where(s => !next.Contains(s)).ToList();
            active.Clear();
            active.UnionWith(next);
            // Only scopes that left are walked, so a surface whose scope stays on keeps IsOpen.
            foreach (SurfaceScope scope in leaving)
                foreach (Surface surface in registered.Where(s => s.Scope == scope && !s.Standing).ToList())
                    CloseFor(surface, $"left {scope}");
            // Runs after the closes, so the standing surfaces see the final set.
            Apply();
        }

        /// <summary>
        /// Calls SetShown on every standing surface whether or not its answer changed, so it can be
        /// called at any time, for example after a Wanted would read differently. Non-standing
        /// surfaces are left to their owners.
        /// </summary>
        public static void Apply()
        {
            foreach (Surface surface in registered)
                if (surface.Standing) surface.SetShown?.Invoke(Shows(surface));
        }

        /// <summary>Where every register member stands, one line.</summary>
        public static string Describe() =>
            $"active {ActiveText}; "
            + string.Join("; ", registered.Select(s => s.Id + "=" + (Shows(s) ? "shows" : "off")));

        /// <summary>An openness decision, kept in Log (the last 64) and written to
        /// the console.</summary>
        private static void Note(string line)
        {
            Log.Add($"{Time.frameCount}: {line}");
            // Once a 65th line arrives, the oldest is dropped, which keeps the last 64; each line
            // carries its frame number.
            if (Log.Count > 64) Log.RemoveAt(0);
            Debug.Log("Surfaces: " + line);
        }
    }
}
