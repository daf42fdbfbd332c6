/*
 * One species' carried seed stock for the Seeds panel, with Fresh and Dry counts beside Seeds and
 * the form it belongs to.
 */
namespace Torlavex.Presentation;

/// <summary>One carried seed (fresh or dry stock, grouped by species) for the Seeds panel.</summary>
public sealed class CarriedView
{
    public string Species, Name;
    public int Seeds, Fresh, Dry;

    public bool Unnamed;

    /// <summary>The form's name, e.g. "tawny-gold-partridge-field-2".</summary>
    public string Form;

    /// <summary>The species is groundcover.</summary>
    public bool GroundCover;
}
