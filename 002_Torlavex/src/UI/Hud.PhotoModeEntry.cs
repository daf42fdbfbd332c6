/*
 * Runs the overlay's photo mode, from the buttons that offer it through to entering and leaving
 * it. A frame tab and a compass button are shown or enabled from the same entry conditions.
 * Entering closes dialogs and opens a modal surface. It then fades out every other root child and
 * builds or reuses a layer holding the grid, caption, toast, save prompt and a black veil. Each
 * hidden child's earlier style is kept in the shared photoHidden list so leaving can put it back.
 * Leaving either starts a blend coroutine or finishes at once, then returns to decor mode or the
 * pouch list if one was open before. A layout change rebuilds the layer in place while active, and
 * otherwise drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;

namespace Torlavex.UI
{
public sealed partial class Hud : MonoBehaviour, IFieldProjector
{
    /// <summary>
    /// Builds the photo tab beside the decorations button: a round hit button holding a plate with
    /// a camera icon. It starts hidden and is registered as a Site-scoped frame bar whose wish to
    /// be shown is read from fr5PhotoWanted each time.
    /// </summary>
    private void BuildFrame5Photo()
    {
        Frame5Layout.Sizes sizes = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
        fr5Photo = new RoundButton("frame-photo", sizes.Button, TogglePhotoMode, 44f);
        fr5Photo.AddToClassList("fr5-assign-tab");
        fr5Photo.style.position = Position.Absolute;

        var tab = new VisualElement { name = "frame-photo-tab", pickingMode = PickingMode.Ignore };
        tab.AddToClassList("fr5-assign-plate");
        tab.AddToClassList("fr5-decorations-plate");
        tab.Add(Frame5Shape.AssignTab(false, false));

        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("fr5-decorations-row");
        // The icon is 32% of the button size, so a 100-unit button gets a 32-unit camera.
        row.Add(VectorIcon.PhotoCameraOutline(sizes.Button * 0.32f));
        tab.Add(row);

        fr5Photo.Add(tab);
        phoneRoot.Add(fr5Photo);
        // PlaceBehind reorders siblings, so it is only called when the decorations button shares
        // phoneRoot as its parent.
        if (fr5Decorations?.parent == phoneRoot)
            fr5Photo.PlaceBehind(fr5Decorations);
        // Hidden until RefreshFrame5Photo and the surface system decide it should show.
        Show(fr5Photo, false);
        fr5PhotoSurface = RegisterFrame5Bar("frame5-photo", fr5Photo, () => fr5PhotoWanted, SurfaceScope.Site, null);
    }

    /// <summary>
    /// Lays out the tab against the stored "Decorations" and "Decorations touch" rects, and does
    /// nothing until both exist.
    /// </summary>
    private void PlaceFrame5Photo()
    {
        if (fr5Photo == null || fr5Places == null
            || !fr5Places.TryGetValue("Decorations", out Rect decor)
            || !fr5Places.TryGetValue("Decorations touch", out Rect touch))
            return;

        // The tab starts inside the decorations rect by an overlap and reaches 1.6 heights past
        // its right edge. For a height of 50 and an overlap that works out to 10, it starts 10
        // left of decor.xMax and is 90 wide.
        float overlap = decor.height * TeachPaperFade;
        var tabRect = new Rect(decor.xMax - overlap, decor.y, decor.height * 1.6f + overlap, decor.height);
        // The hit area begins at the right edge of the decorations touch rect, so it does not take
        // touches meant for the decorations button.
        var hitRect = new Rect(touch.xMax, touch.y, tabRect.xMax - touch.xMax, touch.height);
        Place(fr5Photo, hitRect);

        VisualElement tab = fr5Photo.Q("frame-photo-tab");
        if (tab != null)
        {
            // The plate is placed in the button's local coordinates, as an offset from the hit
            // rect, so it can draw where the button does not catch touches.
            tab.style.left = tabRect.x - hitRect.x;
            tab.style.top = tabRect.y - hitRect.y;
            tab.style.width = tabRect.width;
            tab.style.height = tabRect.height;
        }
    }

    /// <summary>
    /// Works out whether the tab should be offered. The tab is wanted only once photo mode is
    /// learned and has a host, on a site, outside decor mode, with no pouch list or graphics panel
    /// open and photo mode not already active.
    /// </summary>
    private void RefreshFrame5Photo()
    {
        if (fr5PhotoSurface == null)
            return;
        bool wanted = PhotoMode.Learned && PhotoMode.Host != null && SiteMode
            && controller != null && !controller.DecorMode
            && !PouchListOnScreen && !GraphicsPanelShown && !PhotoMode.Active;
        // The enabled state is refreshed on every call, even when the wanted flag has not changed.
        if (fr5Photo != null)
            fr5Photo.SetEnabled(PhotoEntryOpen);
        // SetShown runs only when the wanted flag flips, not on every refresh.
        if (wanted == fr5PhotoWanted)
            return;
        fr5PhotoWanted = wanted;
        // The surface system still decides through Surfaces.Shows, so a wanted tab can stay
        // hidden; a null SetShown is skipped.
        fr5PhotoSurface.SetShown?.Invoke(Surfaces.Shows(fr5PhotoSurface));
    }

    /// <summary>
    /// Updates the compass photo button, then the frame tab. Once learned, the button is laid out
    /// and visible. While a tutorial is running but photo mode is not learned, it takes up space
    /// but stays invisible. Otherwise it is removed from layout.
    /// </summary>
    private void UpdatePhoto()
    {
        if (photoButton != null)
        {
            bool learned = PhotoMode.Learned && PhotoMode.Host != null;
            bool teaching = !learned && PhotoMode.Host != null && controller?.Tutorial != null;
            photoButton.style.display = learned || teaching ? DisplayStyle.Flex : DisplayStyle.None;
            photoButton.style.visibility = learned ? StyleKeyword.Null : new StyleEnum<Visibility>(Visibility.Hidden);
            // Stays enabled while photo mode is active, so the same button can be used to leave.
            photoButton.SetEnabled(PhotoEntryOpen || PhotoMode.Active);
            // The parent gets the compass-split class whenever the button takes up space,
            // including the invisible tutorial case.
            photoButton.parent?.EnableInClassList("compass-split", learned || teaching);
        }
        RefreshFrame5Photo();
    }

    /// <summary>
    /// Toggles photo mode. Leaving is refused while a timelapse is busy, and a leave from the
    /// button always asks for the fade.
    /// </summary>
    private void TogglePhotoMode()
    {
        if (PhotoMode.Active)
        {
            if (TimelapseBusy)
                return;
            LeavePhotoMode(true);
            return;
        }
        EnterPhotoMode();
    }

    /// <summary>
    /// These test hooks go through the same private paths as the buttons, so the entry and active
    /// checks still apply.
    /// </summary>
    public void EnterPhotoModeForTest() => EnterPhotoMode();

    public void LeavePhotoModeForTest() => LeavePhotoMode(true);

    public void TakePhotoForTest() => TakePhoto();

    public PhotoSaveResult LastPhotoSave { get; private set; }

    /// <summary>
    /// Null until the photo layer has built its toast.
    /// </summary>
    public string PhotoToastForTest => photoToast?.text;

    /// <summary>
    /// Enters photo mode. It remembers the pouch list and decor mode so FinishLeave can return to
    /// them, then turns off decor mode, closes dialogs and clears the selection.
    /// </summary>
    private void EnterPhotoMode()
    {
        if (!PhotoEntryOpen)
            return;
        photoReturnPouch = PouchListOnScreen;
        photoReturnDecor = controller.DecorMode;
        if (controller.DecorMode)
            controller.SetDecorMode(false);
        // Keeps closing the top dialog while one is still open after each close.
        while (CloseTopDialogIfAny()) { }
        controller.Deselect();

        // The surface is created once and reused. If the surface system closes it, photo mode is
        // left without the fade.
        if (photoSurface == null)
        {
            photoSurface = new Surface
            {
                Id = "photo-mode",
                Kind = SurfaceKind.Page,
                Scope = SurfaceScope.Site,
                Attach = SurfaceAttach.Screen,
                Layer = SurfaceLayer.Overlay,
                Modality = SurfaceModality.Modal,
                Owner = this,
                Close = () =>
                {
                    if (PhotoMode.Active)
                        LeavePhotoMode(false);
                },
            };
        }
        if (!Surfaces.Registered.Contains(photoSurface))
            Surfaces.Register(photoSurface);
        // If the surface system refuses to open, the method stops before PhotoMode.Enter is
        // called.
        if (!Surfaces.Open(photoSurface))
            return;
        // If PhotoMode refuses to enter, the surface is reported closed again so no modal page
        // stays open without a layer.
        if (!PhotoMode.Enter())
        {
            Surfaces.Closed(photoSurface);
            return;
        }

        SiteController.HideHover = true;
        // Cancels a fade-out still running from an earlier leave before the layer is shown again.
        StopPhotoBlend();
        BuildPhotoLayer();
        ShowTimelapseButton();
        // Set after BuildPhotoLayer because a layout change makes that method replace the layer.
        photoSurface.Element = photoLayer;
        // Runs after the layer is built so the hide loop can skip photoLayer, which is itself a
        // root child.
        HideHudForPhoto(true);
        ShowPhotoWords(PhotoEntryWords, true, TendPulseSeconds);
        // Setting the sliders without notify keeps their change callbacks from firing. Exposure
        // starts at 0 on every entry.
        photoLens.SetValueWithoutNotify(PhotoMode.Host.Lens);
        photoExposure.SetValueWithoutNotify(0f);
        RefreshPhotoChoices();
    }

    private void StopPhotoBlend()
    {
        if (photoBlend == null)
            return;
        StopCoroutine(photoBlend);
        photoBlend = null;
    }

    /// <summary>
    /// Leaves photo mode. A fade is used only when asked for and a veil exists, and a second
    /// request during a running fade is ignored. Otherwise any fade is stopped and the leave
    /// finishes at once.
    /// </summary>
    private void LeavePhotoMode(bool blend)
    {
        if (!PhotoMode.Active)
            return;
        if (blend && photoVeil != null)
        {
            if (photoBlend != null)
                return;
            photoBlend = StartCoroutine(Teach());
            return;
        }
        StopPhotoBlend();
        FinishLeave();
    }

    /// <summary>
    /// Undoes entry: it ends any timelapse, exits PhotoMode, closes the surface, restores the
    /// overlay and hides the layer.
    /// </summary>
    private void FinishLeave()
    {
        TimelapseLeft();
        PhotoMode.Exit();
        Surfaces.Closed(photoSurface);
        SiteController.HideHover = false;
        HideHudForPhoto(false);
        if (photoLayer != null)
            photoLayer.style.display = DisplayStyle.None;
        // Clearing photoPending drops any capture still waiting for the save prompt.
        photoPending = null;
        photoBusy = false;
        // Returning to decor mode takes priority, and the return skips reopening the pouch list.
        if (photoReturnDecor && controller != null)
        {
            controller.SetDecorMode(true);
            return;
        }
        if (photoReturnPouch && !PouchListOnScreen)
            TogglePouchList();
    }

    /// <summary>
    /// Returns true only when a dialog was open and another is still open after closing the top
    /// one, which keeps the caller's loop going.
    /// </summary>
    private bool CloseTopDialogIfAny()
    {
        if (!DialogOpenNow())
            return false;
        CloseTopDialog();
        return DialogOpenNow();
    }

    private bool DialogOpenNow() => controller != null && controller.DialogOpen();

    private void HideHudForPhoto(bool hidden)
    {
        // The count goes up on every hide and show, and each show passes its own count to
        // RestorePhotoTransitions.
        int count = ++photoHideCount;
        if (hidden)
        {
            // Earlier records are restored and cleared first, so a repeated hide does not store
            // the already faded style as the original.
            PutBackPhotoTransitions();
            foreach (VisualElement child in root.Children())
            {
                if (child == photoLayer)
                    continue;
                photoHidden.Add(new PhotoHiddenChild
                {
                    Child = child,
                    EnabledWas = child.enabledSelf,
                    OpacityWas = child.style.opacity,
                    ScaleWas = child.style.scale,
                    TransitionPropertyWas = child.style.transitionProperty,
                    TransitionDurationWas = child.style.transitionDuration,
                });
                // Each child gets a 0.3-second transition on opacity and scale. The drop to 0
                // opacity and 108% scale below then animates, and so does the later return.
                child.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
                {
                    new StylePropertyName("opacity"),
                    new StylePropertyName("scale"),
                });
                child.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
                {
                    new TimeValue(0.3f, TimeUnit.Second),
                });
                child.style.opacity = 0f;
                child.style.scale = new Scale(new Vector3(1.08f, 1.08f, 1f));
                child.SetEnabled(false);
            }
            return;
        }
        // Opacity, scale and enabled state come back while the 0.3-second transitions are still
        // set. The records themselves are handed to RestorePhotoTransitions.
        foreach (PhotoHiddenChild was in photoHidden)
        {
            was.Child.style.opacity = was.OpacityWas;
            was.Child.style.scale = was.ScaleWas;
            was.Child.SetEnabled(was.EnabledWas);
        }
        StartCoroutine(PutBackPhotoTransitionsLater(count));
    }

    /// <summary>
    /// Puts back each recorded child's transition settings and empties the list, which is the only
    /// record of which children were hidden.
    /// </summary>
    private void PutBackPhotoTransitions()
    {
        foreach (PhotoHiddenChild was in photoHidden)
        {
            was.Child.style.transitionProperty = was.TransitionPropertyWas;
            was.Child.style.transitionDuration = was.TransitionDurationWas;
        }
        photoHidden.Clear();
    }

    /// <summary>
    /// Handles back in this order: the timelapse first, then the save prompt, then a toast with a
    /// visible action button, and finally leaving with a fade.
    /// </summary>
    private void PhotoBack()
    {
        if (!PhotoMode.Active)
            return;
        if (TimelapseBack())
            return;
        if (photoLayer != null)
        {
            if (photoAsk.style.display == DisplayStyle.Flex)
            {
                photoAsk.style.display = DisplayStyle.None;
                return;
            }
            // A toast with no action button does not take the back press, so back leaves photo
            // mode.
            if (photoToastBox.style.display == DisplayStyle.Flex && photoToastAction.style.display == DisplayStyle.Flex)
            {
                photoToastBox.style.display = DisplayStyle.None;
                return;
            }
        }
        LeavePhotoMode(true);
    }

    /// <summary>
    /// Resets photo mode before a capture. It clears the grid and return flags, leaves at once if
    /// active, and leaves the layer hidden with its parts shown and the box expanded.
    /// </summary>
    private void ResetPhotoForCapture()
    {
        StopPhotoBlend();
        // Cleared before FinishLeave so it reopens neither decor mode nor the pouch list.
        photoReturnDecor = false;
        photoReturnPouch = false;
        photoGridOn = false;
        if (photoGrid != null)
            photoGrid.style.display = DisplayStyle.None;
        if (PhotoMode.Active)
            FinishLeave();
        if (photoLayer != null)
        {
            photoLayer.style.display = DisplayStyle.None;
            ShowPhotoParts();
        }
        photoBoxMinimized = false;
        if (photoBox != null)
            SetPhotoBoxMinimized(false);
    }

    /// <summary>
    /// Acts only when the layer was built for a different layout. While photo mode is active, the
    /// layer is rebuilt and the grid and slider values are put back. Otherwise the layer is
    /// dropped, and the null layout makes the next build start fresh.
    /// </summary>
    private void RebuildPhotoLayerForLayout()
    {
        if (photoLayer == null || photoLayerLayout == InterfaceLayout.Current)
            return;
        if (PhotoMode.Active)
        {
            BuildPhotoLayer();
            if (photoSurface != null)
                photoSurface.Element = photoLayer;
            photoGrid.style.display = photoGridOn ? DisplayStyle.Flex : DisplayStyle.None;
            // Hides root children added since entry. Children already in photoHidden keep their
            // original records.
            HideNewRootChildrenForPhoto();
            if (PhotoMode.Host != null)
            {
                photoLens.SetValueWithoutNotify(PhotoMode.Host.Lens);
                // Unlike entry, the rebuild keeps the host's current exposure rather than
                // resetting it.
                photoExposure.SetValueWithoutNotify(PhotoMode.Host.Exposure);
            }
            RefreshPhotoChoices();
            return;
        }
        StopPhotoBlend();
        photoLayer.RemoveFromHierarchy();
        photoLayer = null;
        photoBox = null;
        photoLayerLayout = null;
    }

    /// <summary>
    /// Hides the same way HideHudForPhoto does but sets no transition, so these children change
    /// state without its 0.3-second animation.
    /// </summary>
    private void HideNewRootChildrenForPhoto()
    {
        foreach (VisualElement child in root.Children())
        {
            if (child == photoLayer || photoHidden.Exists(h => h.Child == child))
                continue;
            photoHidden.Add(new PhotoHiddenChild
            {
                Child = child,
                EnabledWas = child.enabledSelf,
                OpacityWas = child.style.opacity,
                ScaleWas = child.style.scale,
                TransitionPropertyWas = child.style.transitionProperty,
                TransitionDurationWas = child.style.transitionDuration,
            });
            child.style.opacity = 0f;
            child.style.scale = new Scale(new Vector3(1.08f, 1.08f, 1f));
            child.SetEnabled(false);
        }
    }

    private void BuildPhotoLayer()
    {
        // Reuses a layer built for the current layout, bringing it to the front above root
        // children added since.
        if (photoLayer != null && photoLayerLayout == InterfaceLayout.Current)
        {
            photoLayer.style.display = DisplayStyle.Flex;
            ShowPhotoParts();
            PlacePhotoLayer();
            photoLayer.BringToFront();
            return;
        }
        if (photoLayer != null)
        {
            photoLayer.RemoveFromHierarchy();
            photoLayer = null;
            photoBox = null;
        }
        // Records the layout so later calls can tell whether the layer still matches.
        photoLayerLayout = InterfaceLayout.Current;
        bool touch = InterfaceLayout.Touch;

        photoLayer = new VisualElement { name = "photo-mode", pickingMode = PickingMode.Ignore };
        photoLayer.style.position = Position.Absolute;
        photoLayer.style.left = 0f;
        photoLayer.style.top = 0f;
        photoLayer.style.right = 0f;
        photoLayer.style.bottom = 0f;
        root.Add(photoLayer);

        photoGrid = new VisualElement { name = "photo-grid", pickingMode = PickingMode.Ignore };
        Fill(photoGrid);
        // Two lines each way at 1/3 and 2/3 divide the frame into a three-by-three grid.
        for (int i = 1; i <= 2; i++)
        {
            photoGrid.Add(GridLine(true, i / 3f));
            photoGrid.Add(GridLine(false, i / 3f));
        }
        photoGrid.style.display = DisplayStyle.None;
        photoLayer.Add(photoGrid);

        BuildPhotoBox(touch);

        photoWords = new Label { name = "photo-words", pickingMode = PickingMode.Ignore };
        UiFonts.Apply(photoWords);
        photoWords.style.position = Position.Absolute;
        photoWords.style.left = 0f;
        photoWords.style.right = 0f;
        photoWords.style.unityTextAlign = TextAnchor.MiddleCenter;
        photoWords.style.whiteSpace = WhiteSpace.NoWrap;
        photoWords.style.color = Color.white;
        photoWords.style.textShadow = new TextShadow
        {
            offset = new Vector2(0f, 2f),
            blurRadius = 8f,
            color = new Color(0f, 0f, 0f, 0.85f),
        };
        // The caption starts transparent until ShowPhotoWords is called.
        photoWords.style.opacity = 0f;
        photoLayer.Add(photoWords);

        photoToastBox = PhotoPanel("photo-toast");
        photoToastBox.style.flexDirection = FlexDirection.Row;
        photoToastBox.style.alignItems = Align.Center;
        photoToastBox.style.alignSelf = Align.Center;
        // Setting left to 50% and translating back by half the box's width keeps the toast centred
        // whatever its text length.
        photoToastBox.style.left = new Length(50f, LengthUnit.Percent);
        photoToastBox.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0f);
        photoToast = new Label { name = "photo-toast-text" };
        UiFonts.Apply(photoToast);
        photoToast.style.color = Color.white;
        photoToast.style.whiteSpace = WhiteSpace.Normal;
        photoToast.style.maxWidth = 420f;
        photoToastBox.Add(photoToast);
        photoToastAction = new Button { name = "photo-toast-action" };
        UiFonts.Apply(photoToastAction);
        photoToastBox.Add(photoToastAction);
        photoToastBox.style.display = DisplayStyle.None;
        // The caption's position depends on the toast, so it is placed again whenever the toast's
        // size changes.
        photoToastBox.RegisterCallback<GeometryChangedEvent>(_ => PlacePhotoWordsTop());
        photoLayer.Add(photoToastBox);

        photoAsk = PhotoPanel("photo-ask");
        photoAsk.style.width = 320f;
        photoAsk.style.left = new Length(50f, LengthUnit.Percent);
        photoAsk.style.top = new Length(50f, LengthUnit.Percent);
        photoAsk.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), new Length(-50f, LengthUnit.Percent));
        var askText = new Label("Torlavexation saves the photos you take to your Photos library.");
        UiFonts.Apply(askText);
        askText.style.whiteSpace = WhiteSpace.Normal;
        askText.style.color = Color.white;
        askText.style.marginBottom = 12f;
        photoAsk.Add(askText);
        // Continue hides the prompt and starts the SavePending coroutine.
        var askContinue = new Button(() =>
        {
            photoAsk.style.display = DisplayStyle.None;
            StartCoroutine(SavePending());
        })
        { name = "photo-ask-continue", text = "Continue" };
        UiFonts.Apply(askContinue);
        photoAsk.Add(askContinue);
        photoAsk.style.display = DisplayStyle.None;
        photoLayer.Add(photoAsk);

        // The veil is added last so it draws above the other parts. Its presence is what lets
        // LeavePhotoMode fade.
        photoVeil = new VisualElement { name = "photo-veil", pickingMode = PickingMode.Ignore };
        Fill(photoVeil);
        photoVeil.style.backgroundColor = Color.black;
        photoVeil.style.opacity = 0f;
        photoLayer.Add(photoVeil);

        // Parts are placed again on every change to the layer's size.
        photoLayer.RegisterCallback<GeometryChangedEvent>(_ => PlacePhotoLayer());
        PlacePhotoLayer();
        BuildTimelapse();
    }

    /// <summary>
    /// Reads and writes PhotoMode.Place directly, so the value is held in PhotoMode rather than in
    /// this class.
    /// </summary>
    private string PhotoPlace
    {
        get => PhotoMode.Place;
        set => PhotoMode.Place = value;
    }

    /// <summary>
    /// Phone rows are 36, other touch layouts 44, and the remaining layouts 36.
    /// </summary>
    private static float PhotoRowHeight => InterfaceLayout.Phone ? 36f : InterfaceLayout.Touch ? 44f : 36f;

    private static float PhotoRowGap => InterfaceLayout.Phone ? 6f : 10f;

    private static float PhotoFontSize => InterfaceLayout.Touch ? 16f : 15f;

    private static float PhotoBoxWidth => InterfaceLayout.Phone ? 346f : InterfaceLayout.Touch ? 382f : 362f;

    /// <summary>
    /// The save-location choice shows only off mobile platforms and outside touch layouts.
    /// </summary>
    private static bool PhotoSaveToShown => !Application.isMobilePlatform && !InterfaceLayout.Touch;
}
}
