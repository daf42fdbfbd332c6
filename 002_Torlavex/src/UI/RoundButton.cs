/*
 * Builds the HUD's round controls and the stone dress they can wear. RoundButton lays every child
 * centred in a square box of side Touch, and Resize re-lays the face, chip, ring, leaves and each
 * remembered icon together. Sandstone's helpers dress a built RoundButton by adding a
 * SandstonePiece as one of its icons. The piece sizes its halo, ring, soft twins and carving in
 * percentages, so they follow whatever pixel size the button gives it, and it re-paints its soft
 * pictures whenever the followed ActionIcon raises Changed. RoundPick and PassingBox only change
 * hit testing, while DiscProgress and SandstoneRing draw with painter2D on each repaint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
// ----------------------------------------------------------------------------
/// <summary>The HUD's round control. Three parts stack: the face, the
/// painted chip and the ring. The control's box is at least the finger's
/// span, so a small disc stays easy to hit while it sits centred in it.</summary>
public sealed class RoundButton : Button
{
    /// <summary>
    /// The default touch floor, and the base size that icon sizes and leaf heights are given in:
    /// IconSize and LayLeaves divide by it.
    /// </summary>
    public const float MinTouch = 44f;

    /// <summary>The face's size over the disc's.</summary>
    public const float FaceOverDisc = 1.2272727f;
    public const float ShadowMargin = 0.113636374f;
    private VisualElement leafLeft, leafRight;
    private float leafPitch;
    private Label word;

    /// <summary>
    /// Diameter is the disc's side; Touch is the box's side, which Resize keeps at no less than the
    /// touch floor.
    /// </summary>
    public float Diameter { get; private set; }
    public float Touch { get; private set; }

    public VisualElement Face { get; }
    public VisualElement Paint { get; }
    public VisualElement Ring { get; }

    /// <summary>Icons with the size they were last laid at.</summary>
    private readonly List<(VisualElement Icon, float Size)> icons = new List<(VisualElement Icon, float Size)>();

    /// <summary>
    /// The floor is remembered so that the one-argument Resize keeps the last floor passed in.
    /// </summary>
    private float touchFloor = MinTouch;

    public RoundButton(string name, float diameter, Action clicked = null, float touch = MinTouch)
        : base(clicked)
    {
        this.name = name;
        AddToClassList("round-button");
        Hud.AcceptShiftClick(this);
        Face = Part("round-face");
        Paint = Part("round-paint");
        Ring = Part("round-ring");
        // Face, Paint and Ring must exist before this call, because Resize centres all three.
        Resize(diameter, touch);
    }

    /// <summary>Re-sizes the disc tree. The box never shrinks below the
    /// touch floor, so the disc stays centred in it while the face grows.</summary>
    public void Resize(float diameter) => Resize(diameter, touchFloor);
    public void Resize(float diameter, float touch)
    {
        // This skips the re-layout when neither size changed, so repeated calls with the same
        // values cost nothing.
        if (Mathf.Approximately(diameter, Diameter) && Mathf.Approximately(touch, touchFloor)) return;
        Diameter = diameter;
        touchFloor = touch;
        // For example, a diameter of 30 with a floor of 44 gives a 44 box with the disc centred 7
        // in from each side, and a diameter of 60 gives a 60 box.
        Touch = Mathf.Max(diameter, touch);
        style.width = Touch;
        style.height = Touch;
        // The face is larger than the disc, so at a diameter of 44 it is about 54 wide, and (44 -
        // 54) / 2 puts its left edge at -5, past the box.
        Centre(Face, diameter * FaceOverDisc);
        Centre(Paint, diameter);
        Centre(Ring, diameter);
        LayLeaves();
        // The loop walks a snapshot of the list, and icons that have been moved to another parent
        // stay listed but are no longer re-laid.
        foreach (var (child, size) in icons.ToArray())
            if (child.parent == this) Centre(child, IconSize(size));
    }

    private VisualElement Part(string uss)
    {
        // Parts ignore picking so every press lands on the button itself; their add order sets the
        // drawing order, with later parts on top.
        var part = new VisualElement { pickingMode = PickingMode.Ignore };
        part.AddToClassList(uss);
        Add(part);
        return part;
    }

    private void Centre(VisualElement part, float size)
    {
        part.style.position = Position.Absolute;
        part.style.width = size;
        part.style.height = size;
        // All parts share this centring, so a part bigger than Touch gets negative offsets and
        // spills evenly past the box.
        part.style.left = (Touch - size) / 2f;
        part.style.top = (Touch - size) / 2f;
    }

    /// <summary>Puts an already-built icon on the disc, centred.</summary>
    public T SetIcon<T>(T icon, float size) where T : VisualElement
    {
        icon.pickingMode = PickingMode.Ignore;
        icon.AddToClassList("round-icon");
        // The icon is registered with its base size rather than its laid size, so a later Resize
        // scales it again from that base.
        Centre(icon, IconSize(size));
        icons.Add((icon, size));
        Add(icon);
        return icon;
    }

    /// <summary>Re-lays an icon at a new size; it keeps that size on every
    /// later resize.</summary>
    public void ResizeIcon(VisualElement icon, float size)
    {
        int i = icons.FindIndex(entry => entry.Icon == icon);
        // An icon that was never passed to SetIcon is ignored without error.
        if (i < 0) return;
        icons[i] = (icon, size);
        Centre(icon, IconSize(size));
    }

    /// <summary>The word written under the disc; null takes it away.</summary>
    public string Word
    {
        get => word?.text;
        set
        {
            // Setting null drops the label entirely, and a later non-null value builds a fresh
            // one.
            if (value == null) { word?.RemoveFromHierarchy(); word = null; return; }
            if (word == null)
            {
                word = new Label();
                word.AddToClassList("round-word");
                word.AddToClassList("pickable");
                word.AddToClassList("w6");
                Add(word);
                UiFonts.Apply(word);
            }
            word.text = value;
        }
    }

    public Label WordLabel { get => word; }

    /// <summary>The icon size scaled by the box over the finger's span, so the
    /// glyph keeps its share of the button.</summary>
    private float IconSize(float size) => size * Mathf.Max(Touch, MinTouch) / MinTouch;

    public override bool ContainsPoint(Vector2 localPoint)
    {
        // The box is a square the finger must reach. With PickByCircle it is
        // the disc itself: a drop between buttons belongs to what lies
        // beneath, never to whichever disc happens to be closest. The word
        // under the disc stays pickable outside the circle.
        if (PickByCircle ? (localPoint - new Vector2(Touch / 2f, Touch / 2f)).sqrMagnitude <= Touch * Touch / 4f
                         : base.ContainsPoint(localPoint))
            return true;
        // The word is a child, so its layout is in this element's coordinates, and a press on it
        // counts even outside the box or the circle.
        return word != null && word.layout.Contains(localPoint);
    }

    public bool PickByCircle { get; set; }

    // ---- the leaves that flank the disc ------------------------------------

    /// <summary>The two leaves either side of the disc, laid at the given
    /// pitch.</summary>
    public void SetLeaves(Texture2D left, Texture2D right, float pitch)
    {
        // Both leaves are built once and reused, so calling SetLeaves again only swaps pictures
        // and pitch.
        leafLeft ??= Leaf();
        leafRight ??= Leaf();
        leafLeft.style.backgroundImage = new StyleBackground(left);
        leafRight.style.backgroundImage = new StyleBackground(right);
        leafPitch = pitch;
        LayLeaves();
    }

    public void ShowLeaves(bool show)
    {
        // Before SetLeaves there are no leaves, so this does nothing.
        if (leafLeft == null) return;
        leafLeft.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        leafRight.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private VisualElement Leaf()
    {
        var leaf = new VisualElement { pickingMode = PickingMode.Ignore };
        leaf.AddToClassList("round-leaf");
        leaf.style.position = Position.Absolute;
        // Inserting at the ring's index puts the leaf above the face and chip but under the ring.
        Insert(IndexOf(Ring), leaf); // beneath the ring
        return leaf;
    }

    /// <summary>Both leaves spaced by the pitch and stretched with the disc's
    /// diameter.</summary>
    private void LayLeaves()
    {
        // Resize calls this even when no leaves exist, and it returns here in that case.
        if (leafLeft == null) return;
        // With a pitch of 50 and a diameter of 44 in a 44 box, the left leaf spans x -3 to 14 and
        // the right spans 30 to 47, both from y -7 with a height of 51.
        float along = leafPitch / 50f;
        float up = Diameter / MinTouch;
        void Lay(VisualElement leaf, float x)
        {
            leaf.style.left = Touch / 2f + x * along;
            leaf.style.width = 17f * along;
            leaf.style.top = (Touch - Diameter) / 2f - 7f * up;
            leaf.style.height = 51f * up;
        }
        Lay(leafLeft, -25f);
        Lay(leafRight, 8f);
    }

    /// <summary>Marks the disc as on or off.</summary>
    public void SetOn(bool on) => EnableInClassList("round-on", on);
}

// ----------------------------------------------------------------------------
/// <summary>A sweep over a full ring showing a share from zero to one,
/// starting at the top. Zero share draws nothing at all.</summary>
public sealed class DiscProgress : VisualElement
{
    /// <summary>
    /// This is the stroke width. Draw skips content narrower than twice this width.
    /// </summary>
    private const float Width = 3f;

    private float share;
    private Color colour;

    public DiscProgress()
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    public void Set(float newShare, Color newColour)
    {
        // A repaint is queued only when the share or the colour actually changed.
        if (Mathf.Approximately(share, newShare) && colour == newColour) return;
        share = newShare;
        colour = newColour;
        MarkDirtyRepaint();
    }

    private void Draw(MeshGenerationContext context)
    {
        float radius = contentRect.width / 2f;
        if (radius <= Width || share <= 0f) return;
        var paint = context.painter2D;
        paint.strokeColor = colour;
        paint.lineWidth = Width;
        paint.BeginPath();
        // The arc's centre line sits half a stroke inside the edge, so the stroke just fills the
        // box. Because of the clamp, shares above 1 draw a full ring, and a share of 0.25 ends at
        // 0°.
        paint.Arc(new Vector2(radius, radius), radius - Width / 2f,
            new Angle(-90f), new Angle(-90f + 360f * Mathf.Clamp01(share)));
        paint.Stroke();
    }
}

// ----------------------------------------------------------------------------
/// <summary>An element picked only inside the circle inscribed in its box, so
/// a drop on its square corners does not count as a hit. MayMeet lists the
/// drag handles that a press on this element leaves to their own pointer
/// events.</summary>
public sealed class RoundPick : VisualElement
{
    public override bool ContainsPoint(Vector2 localPoint)
    {
        // A 100 by 60 box gives a radius of 30 around (50, 30), so (10, 30) lies 40 from the
        // centre and misses.
        float d = Mathf.Min(layout.width, layout.height);
        float radius = d / 2f;
        var offset = localPoint - new Vector2(layout.width / 2f, layout.height / 2f);
        return offset.sqrMagnitude <= radius * radius;
    }

    public List<VisualElement> MayMeet { get; } = new List<VisualElement>();
}

// ----------------------------------------------------------------------------
/// <summary>An element that lets a point pass through it whenever Passes,
/// given the point in world space, says so.</summary>
public sealed class PassingBox : VisualElement
{
    public Func<Vector2, bool> Passes;

    public override bool ContainsPoint(Vector2 localPoint)
    {
        if (!base.ContainsPoint(localPoint)) return false;
        // A null Passes invokes nothing and counts as a hit, and Passes returning true makes the
        // point fall through.
        return Passes?.Invoke(this.LocalToWorld(localPoint)) != true;
    }
}

// ----------------------------------------------------------------------------
/// <summary>The sandstone dress for round discs: a halo, the carving with its
/// soft twins, an optional ring and edge, and the classes that mark the
/// objects a disc replaces and the night look.</summary>
public static class Sandstone
{
    public const string DiscClass = "sandstone";
    public const string RingedClass = "sandstone-ringed";
    public const string SwapClass = "sandstone-swap";
    public const string NightClass = "sandstone-night";

    // Each part's share of its piece.
    public const float Carving = 0.9069767f;
    public const float RingedCarving = 0.7209302f;
    public const float Ring = 0.87f;
    public const float Halo = 0.9f;
    public const float RingedHalo = 0.94f;
    public const float RimCarving = 0.69767445f;
    public const float RimHalo = 0.76f;
    // The shadow's drop, and the soft twins' size over the carving's.
    public const float ShadowDrop = 0.03f;
    public const float SoftOver = 1.1428572f;

    public const string EdgeClass = "sandstone-edge";
    public const string VerbClass = "sandstone-verb";

    // Night runs from seven in the evening to six in the morning.
    public const float NightFrom = 19f;
    public const float NightTo = 6f;
    /// <summary>
    /// Night wraps past midnight: 23 and 3 are night, and 6 and 18 are not.
    /// </summary>
    public static bool IsNight(float hour) => hour >= NightFrom || hour < NightTo;

    /// <summary>Dresses an already-built disc as a carved button: its carving
    /// resized to the stone's share, with an edged halo piece behind it
    /// that follows the carving's picture.</summary>
    public static void Dress(RoundButton disc, ActionIcon carving)
    {
        disc.AddToClassList(DiscClass);
        // The carving must already have been added with SetIcon, because ResizeIcon ignores icons
        // it does not list.
        disc.ResizeIcon(carving, Carving * RoundButton.MinTouch);
        var piece = new SandstonePiece(Halo, ringed: false, edged: true);
        piece.AddToClassList(VerbClass);
        // SetIcon appends the piece above the carving, so PlaceBehind must come next to put it
        // underneath.
        disc.SetIcon(piece, RoundButton.MinTouch);
        piece.PlaceBehind(carving);
        piece.Follow(carving);
    }

    /// <summary>Dresses an already-built disc as the ringed variant with its
    /// own carving of the picture, and tags the element it replaces.</summary>
    public static ActionIcon DressRinged(RoundButton disc, string picture, VisualElement replaced)
    {
        disc.AddToClassList(DiscClass);
        disc.AddToClassList(RingedClass);
        // A null replaced is allowed and skipped.
        if (replaced != null) replaced.AddToClassList(SwapClass);
        // The ringed halo behind, then the carving over it.
        var piece = new SandstonePiece(RingedHalo, ringed: true);
        // Because the piece is an icon at the base size, it scales with the button like the
        // others.
        disc.SetIcon(piece, RoundButton.MinTouch);
        // The returned carving lives inside the piece, not in the disc's icon list.
        return piece.Own(picture, RingedCarving);
    }

    /// <summary>A stone rim with its carving inside, added to `holder`.
    /// Tags the elements it replaces.</summary>
    public static SandstonePiece Rim(VisualElement holder, string picture,
        params VisualElement[] replaced)
    {
        // Null entries in replaced are skipped.
        foreach (var e in replaced) e?.AddToClassList(SwapClass);
        var piece = new SandstonePiece(RimHalo, ringed: false);
        piece.AddToClassList("sandstone-rim");
        // Only the piece is positioned absolutely, so the holder or its USS must place it.
        piece.style.position = Position.Absolute;
        piece.Own(picture, RimCarving);
        holder.Add(piece);
        return piece;
    }
}

// ----------------------------------------------------------------------------
/// <summary>The disc's own stone: the halo, an optional ring, the soft glow
/// and shadow twins, an optional edge, and the carving over them, its soft
/// pictures following it.</summary>
public sealed class SandstonePiece : VisualElement
{
    private readonly VisualElement shadow;
    private readonly VisualElement glow;
    private readonly VisualElement edge;
    private ActionIcon followed;

    public ActionIcon Carving { get; private set; }
    private float carvingShare = Sandstone.Carving;

    public SandstonePiece(float halo, bool ringed, bool edged = false)
    {
        name = "sandstone";
        pickingMode = PickingMode.Ignore;
        AddToClassList("sandstone-piece");
        // Parts are added from the bottom up, so the halo lies under the ring, then the glow,
        // shadow and edge, with any carving from Own on top.
        Part("sandstone-halo", halo, 0f).style.backgroundImage =
            IconSet.LoadPainting("sandstone-halo");
        if (ringed) Centre(Added(new SandstoneRing()), Sandstone.Ring, 0f);
        // The soft twins start at the default carving share, and Own re-lays them when it uses
        // another share.
        glow = Part("sandstone-glow", carvingShare * Sandstone.SoftOver, 0f);
        shadow = Part("sandstone-shadow", carvingShare * Sandstone.SoftOver,
            Sandstone.ShadowDrop);
        if (ringed || edged)
            edge = Part("sandstone-edge", carvingShare * Sandstone.SoftOver, 0f);
    }

    private T Added<T>(T part) where T : VisualElement { Add(part); return part; }

    private VisualElement Part(string uss, float share, float drop)
    {
        var part = new VisualElement { pickingMode = PickingMode.Ignore };
        part.AddToClassList(uss);
        Add(part);
        Centre(part, share, drop);
        return part;
    }

    // Every part is the whole piece's side at its share, centred and dropped
    // by its own share of the piece.
    private static void Centre(VisualElement part, float share, float drop)
    {
        part.pickingMode = PickingMode.Ignore;
        part.style.position = Position.Absolute;
        // A share of 0.9 with a drop of 0.03 gives 90% sides, a left of 5% and a top of 8%.
        part.style.width = part.style.height = Length.Percent(share * 100f);
        part.style.left = Length.Percent((1f - share) * 50f);
        part.style.top = Length.Percent(((1f - share) / 2f + drop) * 100f);
    }

    /// <summary>Tracks a carving: the soft twins and the edge take its picture
    /// now and on each change of it.</summary>
    public void Follow(ActionIcon carving)
    {
        // The previous carving is unhooked first, so only one carving drives the soft pictures.
        if (followed != null) followed.Changed -= Soften;
        followed = carving;
        carving.Changed += Soften;
        // The pictures are applied now, without waiting for the first change.
        Soften(carving);
    }

    /// <summary>The piece's own carving of the picture at its share, with the
    /// soft twins re-laid to match.</summary>
    public ActionIcon Own(string picture, float share)
    {
        carvingShare = share;
        Centre(glow, share * Sandstone.SoftOver, 0f);
        Centre(shadow, share * Sandstone.SoftOver, Sandstone.ShadowDrop);
        if (edge != null) Centre(edge, share * Sandstone.SoftOver, 0f);
        Carving = new ActionIcon(picture);
        Carving.AddToClassList("sandstone-carving");
        Add(Carving);
        Centre(Carving, share, 0f);
        Follow(Carving);
        return Carving;
    }

    private void Soften(ActionIcon carving)
    {
        // Without painted icons the twins and the edge are cleared, rather than keeping a stale
        // picture.
        var soft = IconSet.Painted
            ? new StyleBackground(IconSet.LoadPainting(carving.Icon + "-soft"))
            : new StyleBackground(StyleKeyword.None);
        shadow.style.backgroundImage = soft;
        glow.style.backgroundImage = soft;
        if (edge != null) edge.style.backgroundImage = IconSet.Painted
            ? new StyleBackground(IconSet.LoadPainting(carving.Icon + "-edge"))
            : new StyleBackground(StyleKeyword.None);
    }
}

// ----------------------------------------------------------------------------
/// <summary>The ring-stone rim drawn as a hairline circle; the colour follows
/// through <see cref="InkProperty"/>, set from the ring's own USS.</summary>
public sealed class SandstoneRing : VisualElement
{
    private static readonly CustomStyleProperty<Color> InkProperty
        = new CustomStyleProperty<Color>("--sandstone-ring");

    private Color ink = new Color32(34, 24, 16, 242);
    public Color Ink => ink;

    public SandstoneRing()
    {
        name = "sandstone-ring";
        pickingMode = PickingMode.Ignore;
        AddToClassList("sandstone-ring");
        generateVisualContent += Draw;
        RegisterCallback<CustomStyleResolvedEvent>(e =>
        {
            // A repaint happens only when the resolved colour differs; with no custom value set,
            // the default ink stays.
            if (e.customStyle.TryGetValue(InkProperty, out var c) && c != ink)
            {
                ink = c;
                MarkDirtyRepaint();
            }
        });
    }

    private void Draw(MeshGenerationContext context)
    {
        var rect = contentRect;
        if (rect.width <= 0f || rect.height <= 0f) return;
        // One device pixel, whatever the panel scale.
        float dp = 1f / Mathf.Max(0.01f, panel?.scaledPixelsPerPoint ?? 1f);
        var paint = context.painter2D;
        paint.strokeColor = ink;
        paint.lineWidth = dp;
        paint.BeginPath();
        // The radius is pulled in by half a stroke so the hairline stays inside the box.
        paint.Arc(rect.center, Mathf.Min(rect.width, rect.height) / 2f - dp / 2f,
            Angle.Degrees(0f), Angle.Degrees(360f));
        paint.ClosePath();
        paint.Stroke();
    }
}

}
