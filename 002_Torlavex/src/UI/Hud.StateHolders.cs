/*
 * Declares the nested state holders of the partial Hud component. Most are plain mutable classes
 * that keep UI Toolkit element references next to per-gesture and per-animation fields, and hold
 * no logic, so the Hud code that creates one must fill its references before reading them. Their
 * field initialisers seed pointer, size and version fields with -1. SkillsBadge is a public value
 * type compared by all three of its fields. SkillsSizes turns font sizes into line and tile
 * heights snapped to whole device pixels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Holds one capture while it waits: bytes for the shot with and without the interface, the
        /// captured area, an optional clip result, JSON metadata and textures for both versions of
        /// the picture.
        /// </summary>
        private sealed class PendingCapture
        {
            public string Kind;
            public bool Interface;
            public byte[] WithInterface;
            public byte[] GameOnly;
            public RectInt Area;
            public ClipRecorder.Result Clip;
            public JObject Metadata;
            public Texture2D PictureWith;
            public Texture2D PictureWithout;
        }

        /// <summary>
        /// Shared mutable state for the mobile report viewer, covering its element references, step
        /// and slide progress, pan and zoom, safe-area padding and the fields that track drag,
        /// swipe, pinch and tap gestures.
        /// </summary>
        private sealed class MobileReportView
        {
            public Dialog Dialog;
            public VisualElement Box;
            public VisualElement TopBar;
            public VisualElement TopRow;
            public VisualElement Viewport;
            public VisualElement Track;
            public VisualElement Stage;
            public VisualElement BottomBar;
            public VisualElement Step2;
            public VisualElement Compose;
            public VisualElement ComposeRow;
            public VisualElement SendCol;
            public Label Title;
            public Label ThumbCaption;
            public Label Footer;
            public Button BackBtn;
            public Button Dot1;
            public Button Dot2;
            public Button ZoomOutBtn;
            public Button ZoomResetBtn;
            public Button ZoomInBtn;
            public Button NextBtn;
            public Button ThumbBtn;
            public Button SendBtn;
            public VisualElement Dot1Mark;
            public VisualElement Dot2Mark;
            public bool IsTablet;
            public bool IsClip;
            public int Step;
            public float SlideProgress;
            public float SlideTarget;
            public float SlideFrom;
            public Vector2 Pan;
            public float ViewportWidth;
            public float StageWidth;
            public float StageHeight;
            public float PadL;
            public float PadR;
            public InterfaceLayout.Insets LastSafe;
            public Vector2 DragStart;
            public Vector2 DragLast;
            public bool DragMoved;
            public bool Swiping;
            public bool Pinching;
            public float PinchStartDist;
            public float PinchStartZoom;
            public Vector2 PinchStartPan;
            public Vector2 PinchStartMid;
            public Vector2 LastTapPos;
            public Vector2 Step2SwipeStart;
            public bool Step2Swiping;
            /// <summary>
            /// Slide timing starts at its end value of 1 with a duration of 0.24, and Zoom starts
            /// at 1.
            /// </summary>
            public float SlideT = 1f;
            public float SlideDur = 0.24f;
            public float Zoom = 1f;
            /// <summary>
            /// The three Last* sizes start at -1, which no measured width, height or keyboard room
            /// can equal, so the first comparison against a real layout always differs.
            /// </summary>
            public float LastLayoutW = -1f;
            public float LastLayoutH = -1f;
            public float LastKeyboardRoom = -1f;
            /// <summary>
            /// Pointers is keyed by integer pointer id. DragPointer and Step2SwipePointer start at
            /// -1 rather than 0, because UI Toolkit uses 0 for the mouse pointer.
            /// </summary>
            public readonly Dictionary<int, Vector2> Pointers = new();
            public int DragPointer = -1;
            /// <summary>
            /// LastTapTime starts at -10, so the first tap's time is at least ten seconds after it.
            /// </summary>
            public float LastTapTime = -10f;
            public int Step2SwipePointer = -1;
        }

        /// <summary>
        /// Immutable value compared field by field, so two badges built separately with the same
        /// Shown, Level and PointsToSpend are equal.
        /// </summary>
        public readonly struct SkillsBadge : IEquatable<SkillsBadge>
        {
            public readonly bool Shown;
            public readonly int Level;
            public readonly bool PointsToSpend;

            public SkillsBadge(bool shown, int level, bool pointsToSpend)
            {
                Shown = shown;
                Level = level;
                PointsToSpend = pointsToSpend;
            }

            public bool Equals(SkillsBadge other)
            {
                return Shown == other.Shown && Level == other.Level && PointsToSpend == other.PointsToSpend;
            }

            public override bool Equals(object obj)
            {
                return obj is SkillsBadge other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Packs the fields into one int: bit 0 is Shown, bit 1 is PointsToSpend, and Level
                // fills bit 2 upward. For example, shown at level 3 with points gives 1 | 2 | 12 =
                // 15. Equal badges always hash equal because every field that Equals reads goes
                // into the hash.
                return (Shown ? 1 : 0) | (PointsToSpend ? 2 : 0) | (Level << 2);
            }

            public override string ToString()
            {
                // A hidden badge prints as off whatever its level. Otherwise level 3 with points
                // prints as level 3, points to spend.
                if (!Shown)
                    return "off";
                return $"level {Level}{(PointsToSpend ? ", points to spend" : "")}";
            }
        }

        /// <summary>
        /// Sizing numbers for skills tiles. Only fixedHeight is derived; every other field is
        /// stored as passed, and facePad defaults to 0.
        /// </summary>
        private readonly struct SkillsSizes
        {
            public readonly float Art;
            public readonly float FacePad;
            public readonly float TileMin;
            public readonly float TileMax;
            public readonly float Gap;
            public readonly float RowGap;
            public readonly float BoxWidth;
            public readonly float BoxHeight;
            public readonly float SideMin;
            public readonly float SideMax;
            public readonly float BranchArt;
            private readonly float fixedHeight;
            private readonly float nameSize;
            private readonly float textSize;

            public SkillsSizes(float art, float tileMin, float tileMax, float padTop, float nameSize, float nameGap,
                float textSize, float padBottom, float gap, float rowGap, float boxWidth, float boxHeight,
                float sideMin, float sideMax, float branchArt, float facePad = 0f)
            {
                Art = art;
                FacePad = facePad;
                TileMin = tileMin;
                TileMax = tileMax;
                // The part of a tile's height that does not depend on text. With padTop 8, art 40,
                // nameGap 4 and padBottom 6 this is 8 + 40 + 4 + 2 + 6 = 60, since the constant 2
                // is always added.
                fixedHeight = padTop + art + nameGap + 2f + padBottom;
                this.nameSize = nameSize;
                this.textSize = textSize;
                Gap = gap;
                RowGap = rowGap;
                BoxWidth = boxWidth;
                BoxHeight = boxHeight;
                SideMin = sideMin;
                SideMax = sideMax;
                BranchArt = branchArt;
            }

            public float NameSize => nameSize;

            public float TileHeight(float pixelsPerPoint, int lines = 3)
            {
                // Estimates a tile's height from font sizes: the fixed part plus one name line and
                // `lines` text lines, each snapped by LineOf, with the total rounded up to a whole
                // point. Three text lines are assumed when none are given.
                return Mathf.Ceil(fixedHeight + LineOf(nameSize, pixelsPerPoint) + lines * LineOf(textSize, pixelsPerPoint));
            }

            public float TileHeightOf(float nameLine, float textBlock)
            {
                // Gives the same sum as TileHeight but from a name line and text block already
                // known, so measured heights can stand in for the estimate.
                return Mathf.Ceil(fixedHeight + nameLine + textBlock);
            }

            public float NameLine(float pixelsPerPoint)
            {
                return LineOf(nameSize, pixelsPerPoint);
            }

            public static float LineOf(float size, float pixelsPerPoint)
            {
                var scale = Mathf.Max(0.5f, pixelsPerPoint);
                // Line height is 1.385 times the font size, rounded up to whole device pixels and
                // then turned back into points, with pixelsPerPoint below 0.5 treated as 0.5.
                // Subtracting 0.01 keeps a value already on a pixel boundary from rising a pixel
                // through float error. For size 10 at 2 pixels per point, 27.7 - 0.01 rounds up to
                // 28, which gives 14.
                return Mathf.Ceil(size * 1.385f * scale - 0.01f) / scale;
            }
        }

        /// <summary>
        /// Mutable state for one marker: its button, the target it stands for, and press fields
        /// (Down, Pulling, Pull, Sent) that start as zero and false.
        /// </summary>
        private sealed class TendMarker
        {
            public RoundButton Button;
            public TendTargets.Target Target;
            public Vector2 Down;
            public bool Pulling;
            public bool Sent;
            public float Pull;
        }

        /// <summary>
        /// State for the before-and-after view: element references, both textures, a running
        /// enumerator and the press and drag fields that track one pointer.
        /// </summary>
        private sealed class ThenNowView
        {
            public Dialog Dialog;
            public VisualElement Frame;
            public VisualElement NowImage;
            public VisualElement ThenClip;
            public VisualElement ThenImage;
            public VisualElement Divider;
            public VisualElement Handle;
            public Label ThenLabel;
            public Label NowLabel;
            public RoundButton Close;
            public Texture2D Then;
            public Texture2D Now;
            public ThenNowShoot Shoot;
            public IEnumerator Run;
            public string WinTutorial;
            public int OpenedFrame;
            public bool Dragged;
            public bool Moved;
            public bool Pressed;
            public Vector2 PressAt;
            public float PressTime;
            /// <summary>
            /// Split starts at 1, while SweepAt and Pointer start at -1. A Pointer of -1 cannot
            /// clash with the mouse's pointer id of 0.
            /// </summary>
            public float Split = 1f;
            public float SweepAt = -1f;
            public int Pointer = -1;
        }

        private sealed class FrameCell
        {
            public VisualElement Root;
            public VisualElement Progress;
            public Button Button;
            public Button Stop;
            public CancelBand Cancel;
            public ActionIcon Icon;
            public Label Label;
            public string Text;
            public EffectLine Effect;
        }

        private sealed class FrameSlot
        {
            public VisualElement Root;
            public VisualElement Portrait;
            public VisualElement Progress;
            public VisualElement Ring;
            public Button Button;
            public Button Stop;
            public CancelBand Cancel;
            public Label Count;
            public Label Empty;
            public Label Name;
        }

        /// <summary>
        /// A public, mutable record that holds both the inputs and the results of a sheet
        /// placement. Point is nullable so an unset point stays distinct from the origin, and
        /// Columns defaults to 4.
        /// </summary>
        public sealed class SheetAnchor
        {
            public float GridWidth;
            public float Roof;
            public float Foot;
            public VisualElement Group;
            public VisualElement Control;
            public SheetSide Side;
            public bool ToGroupEdge;
            public SheetSide Placed;
            public Vector2? Point;
            public bool Crowded;
            public int Columns = 4;
        }

        private sealed class TouchPage
        {
            public string Name;
            public VisualElement Root;
            public VisualElement Header;
            public VisualElement Column;
            public VisualElement Back;
            public VisualElement Title;
            public VisualElement Right;
            public VisualElement Spacer;
            public VisualElement Card;
            public ScrollView Body;
            public Action Refresh;
            public Action Closed;
            public Action Return;
        }

        private sealed class PlantTarget
        {
            public SiteData.Cell Cell;
            public string PlantId;
            public string Species;
            public bool Wild;
        }

        private sealed class TrendList
        {
            public VisualElement Root;
            public Label Note;
            /// <summary>
            /// Each row keeps a button, its label, its chart and a string together as an unnamed
            /// tuple, so code reads them as Item1 to Item4.
            /// </summary>
            public readonly List<(Button, Label, HistoryChart, string)> Rows = new();
            /// <summary>
            /// ShownVersion starts at -1, so it differs from any non-negative version on the first
            /// check.
            /// </summary>
            public int ShownVersion = -1;
        }
    }
}
