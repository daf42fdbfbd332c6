/*
 * Exposes state of the skills card: palette colours read at each access, the current badge with
 * its change event, whether the card or dev mode is active, and read-only views of private skills
 * state for tests. Setting the scale override or selecting a skill clears skSignature, so the next
 * refresh does not take the cached layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Live;
using Torlavex.Net;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Read at each access, so the colours follow a palette change.
        /// </summary>
        static Color SkGold { get { return UiPalette.Color("accent"); } }
        static Color SkPaper { get { return UiPalette.Color("text"); } }

        public SkillsBadge SkillsBadgeNow { get; private set; }

        public event Action<SkillsBadge> SkillsBadgeChanged;

        /// <summary>Whether the skills card is up - the play input layer reads this to give Escape back while it is open.</summary>
        public bool SkillsOpen { get { return skDialog != null && dialogs.Contains(skDialog); } }

        /// <summary>Dev mode is on: node clicks open forge, not learn.</summary>
        public bool SkillsDevMode { get { return skDev; } }

        /// <summary>The page's card node while the Skills page is open.</summary>
        public VisualElement SkillsPageForTest { get { return SkillsOpen ? skBox : null; } }

        public string SkillsStatusForTest { get { return skStatusLine; } }

        /// <summary>
        /// A negative skHoldStart means no hold is in progress.
        /// </summary>
        public bool SkillsHoldingForTest { get { return skHoldStart >= 0f; } }

        public VisualElement SkillsHoldFillForTest { get { return skHoldFill; } }

        public VisualElement SkillTileForTest(string id)
        {
            return skTiles.TryGetValue(id, out VisualElement tile) ? tile : null;
        }

        public string SkillsBranchForTest { get { return skBranch; } }

        public string SkillsSelectedForTest { get { return skSelected; } }

        public float SkillsBusForTest { get { return skBusY; } }

        public float SkillsTileLeastForTest
        {
            // Phone sizes apply only under touch input without tablet sizes.
            get { return SizesFor(touchActive && !tabletSizes, tabletSizes).TileMin; }
        }

        public float SkillsScaleForTest { get { return skScale; } }


        /// <summary>
        /// Clearing skSignature makes the next refresh lay the card out again with the new scale.
        /// </summary>
        public System.Nullable<float> SkillsScaleOverrideForTest { get { return skScaleOverride; } set { skScaleOverride = value; skSignature = null; } }


        public int SkillsTextLinesForTest { get { return skTextLines; } }

        public UnityEngine.Color SkillsLearnedLineForTest { get { return SkillsLearnedLine; } }

        public IEnumerable<UnityEngine.Color> SkillsLineColorsForTest { get { return skLineStyles.Select(l => l.Item2); } }

        public ScrollView SkillsBranchListForTest { get { return skSelectorScroll; } }

        public VisualElement SkillsMoreForTest { get { return skMore; } }

        /// <summary>
        /// An unknown id, or no tree loaded, leaves the selection unchanged. Otherwise the node's
        /// branch is shown first, then the skill is selected and the card refreshed.
        /// </summary>
        public void SelectSkillForTest(string id)
        {
            TechTree.SkillNode node = default;
            if (SkillSource.Tree?.ById.TryGetValue(id, out node) != true)
            {
                return;
            }
            SetSkillsBranch(node.Branch);
            skSelected = id;
            skSignature = null;
            RefreshSkills();
        }
    }
}
