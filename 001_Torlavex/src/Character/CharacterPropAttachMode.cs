/*
 * How a CharacterToolProp is held: the scythe in both hands, a tool in the right hand, a pot or
 * bowl upright in the left hand, or the basket on the left hand.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// How a prop attaches to the hands.
    /// </summary>
    public enum CharacterPropAttachMode
    {
        TwoHandScythe,
        RightHandTool,
        LeftHandUpright,
        LeftHandBasket,
    }
}
