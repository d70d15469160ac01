/*
 * Choices for how HUD values are rounded and whether shown.
 */
namespace StaminaStatsTalvara
{
    internal enum RoundingMode
    {
        Balanced,
        Standard,
        Truncate
    }

    internal enum HudValueKind
    {
        Hidden,
        Number
    }
}
