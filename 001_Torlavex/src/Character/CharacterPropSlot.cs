/*
 * The lab props CharacterLabPropRig pools, one per slot. The values index its pooled array and
 * its SlotSpecs table, so they follow that table's order.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// Which lab prop.
    /// </summary>
    public enum CharacterPropSlot
    {
        Scythe,
        Trowel,
        SeedlingPot,
        SeedBowl,
        HarvestBasket,
    }
}
