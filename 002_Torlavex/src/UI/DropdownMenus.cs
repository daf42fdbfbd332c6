/*
 * Gives every dropdown list a shared stylesheet and palette, and trims each open list's height.
 * Attach hooks a root so AttachTo runs whenever the root joins a panel. AttachTo sets up the
 * panel's visual tree once, marked by the dd-panel class, then calls Sync. Sync and SeedBankSize
 * copy state from the root onto that tree as classes. Adopt is polled, and it fits the first open
 * list once its layout has real sizes. Apart from the cached stylesheet, all state lives in
 * classes on the shared tree and on the list itself.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI
{
    /// <summary>
    /// Every Unity dropdown opens with the game's dropdown stylesheet and palette, and its
    /// height is fitted so the last visible row is cut in half.
    /// 
    /// The list Unity opens is not a child of the root that owns the field. It lives on the
    /// panel's visual tree, so the stylesheet, the palette and the layout classes are put
    /// there, and the root's presentation is published onto that tree as classes.
    /// 
    /// Once an open list has laid out, its outer container gets a maximum height. That height
    /// ends half a row into the list, which shows that there are more rows to scroll to. A
    /// list that already ends near a half row, or that has no real overflow, is left alone.
    /// </summary>
    public static class DropdownMenus
    {
        /// <summary>
        /// Cached for every panel and loaded at most once per run.
        /// </summary>
        static StyleSheet sheet;
        /// <summary>
        /// Set after a failed load, so later attaches neither retry the load nor log again.
        /// </summary>
        static bool sheetMissing;
        /// <summary>Attaches to a concrete root, now if it is on a panel and again each time it
        /// is attached to one.</summary>
        public static void Attach(VisualElement root)
        {
            // A root that is already on a panel is set up now, because no attach event will come
            // for the panel it is on.
            if (root.panel != null)
            { AttachTo(root); }
            root.RegisterCallback<AttachToPanelEvent>(_ => AttachTo(root));
        }
        /// <summary>Publishes this root's presentation onto the shared visual tree. See the class comment.</summary>
        public static void Sync(VisualElement root)
        {
            var tree = root.panel?.visualTree;
            if (tree == null) return;
            // Each class is switched both ways, so a root that drops a layout class also clears
            // the matching class from the tree.
            tree.EnableInClassList("dd-touch", root.ClassListContains("phone-layout"));
            tree.EnableInClassList("dd-tablet", root.ClassListContains("tablet-sizes"));
            tree.EnableInClassList("dd-fr5", root.ClassListContains("fr5"));
        }
        /// <summary>Publishes whether the Seeds is scaled above its bank size, so the dropdown
        /// styling can follow it.</summary>
        public static void SeedBankSize(VisualElement root, float scale)
        {
            var tree = root.panel?.visualTree;
            if (tree == null) return;
            // The small margin above 1 keeps scales at or just above 1, such as 1.005, from
            // counting as enlarged.
            bool seedSize = scale > 1.01f;
            // Classes change only when the state differs, so repeated calls with the same scale
            // leave the tree as it is.
            if (tree.ClassListContains("dd-seed-bank") != seedSize) tree.EnableInClassList("dd-seed-bank", seedSize);
            if (tree.ClassListContains("dd-seed-bank-page") != seedSize) tree.EnableInClassList("dd-seed-bank-page", seedSize);
        }
        /// <summary>
        /// Cuts an open list's height so it ends half a row into the list. Called from Update, so it
        /// lands on the next frame the layout has settled rather than on the one that opened the list.
        /// </summary>
        public static void Adopt(VisualElement root)
        {
            var menu = root.panel?.visualTree.Q(null, "unity-base-dropdown");
            // dd-fitted marks a list that has already been measured, so each open list is fitted
            // at most once.
            if (menu == null || menu.ClassListContains("dd-fitted")) return;
            var scroll = menu.Q<ScrollView>();
            if (scroll == null) return;
            if (!menu.ClassListContains("dd-adopted"))
            {
                // This setup runs once per list and is kept apart from fitting, because fitting
                // may wait several frames for layout.
                menu.AddToClassList("dd-adopted");
                TouchGlide.EndAtEdges(menu);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            }
            float viewport = scroll.contentViewport.layout.height;
            var item = scroll.contentContainer.Q(null, "unity-base-dropdown__item");
            float row = item == null ? float.NaN : item.layout.height;
            var pane = menu.Q(null, "unity-base-dropdown__container-outer");
            // Before layout these sizes are NaN or zero. Returning without dd-fitted lets the next
            // call try again.
            if (pane == null || float.IsNaN(viewport) || viewport <= 0f || float.IsNaN(row) || row <= 0f) return;
            menu.AddToClassList("dd-fitted");
            // No material overflow leaves nothing to do, and a fit that would leave less than
            // one and a half rows showing is skipped.
            if (scroll.contentContainer.layout.height <= viewport + 1f) return;
            float rows = viewport / row;
            float half = rows - Mathf.Floor(rows);
            if (half >= 0.25f && half <= 0.75f) return;
            // For example, a viewport of 320 with rows of 40 gives 8 rows and no fraction, so the
            // target is 7.5 rows. A viewport of 312 gives 7.8 rows, which also becomes 7.5. A
            // viewport of 340 gives 8.5 rows and was already left alone above.
            float target = Mathf.Floor(rows) + (half < 0.25f ? -0.5f : 0.5f);
            // The pane's height beyond the viewport is added back, so the viewport itself shows
            // the target number of rows. A target under 1.5, as from 1.1 rows, is skipped.
            if (target >= 1.5f) pane.style.maxHeight = target * row + (pane.layout.height - viewport);
        }
        static void AttachTo(VisualElement root)
        {
            var tree = root.panel?.visualTree;
            if (tree == null) return;
            // The tree is shared by every root on the panel, so the sheet and palette are added to
            // it only once.
            if (!tree.ClassListContains("dd-panel"))
            {
                if (sheet == null && !sheetMissing)
                {
                    sheet = Resources.Load<StyleSheet>("UI/Dropdowns");
                    sheetMissing = sheet == null;
                    if (sheetMissing)
                        UnityEngine.Debug.LogError("Dropdown menus: Resources/UI/Dropdowns.uss is not in this build, so lists open with Unity's desktop sizes on touch.");
                }
                if (sheet != null) tree.styleSheets.Add(sheet);
                // The list Unity opens is a child of the panel's visual tree rather than of this root,
                // so the palette is attached there as well.
                UiPalette.Attach(tree);
                tree.AddToClassList("dd-panel");
            }
            Sync(root);
        }
    }
}
