/*
 * Enums that describe a UI surface: how it attaches, what kind it is, its layer, its modality and
 * its scope. Each enum's first member is its default: Edge, Bar, Marks, None and App.
 */
namespace Torlavex.UI
{
    public enum SurfaceAttach
    {
        Edge,
        Corner,
        Anchor,
        Center,
        Screen,
        Float,
        Flow
    }

    public enum SurfaceKind
    {
        Bar,
        Panel,
        Card,
        Menu,
        Dialog,
        Toast,
        Popup,
        Page,
        Notice
    }

    public enum SurfaceLayer
    {
        Marks,
        Frame,
        Overlay,
        Dialog,
        Top,
        Planet
    }

    public enum SurfaceModality
    {
        None,
        LightDismiss,
        Modal
    }

    public enum SurfaceScope
    {
        App,
        Planet,
        Travel,
        Site,
        Field,
        Tutorial
    }
}
