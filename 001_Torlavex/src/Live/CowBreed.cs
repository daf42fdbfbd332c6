/*
 * The cattle breeds a pasture cow is drawn as; CowLook.Breed picks one from the cow's seed.
 */
namespace Torlavex.Live
{
    /// <summary>A cow's breed, which sets her coat pattern and size.</summary>
    public enum CowBreed
    {
        Angus,
        BlackBaldy,
        HolsteinMostlyBlack,
        HolsteinMostlyWhite,
    }
}
