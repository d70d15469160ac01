namespace StaminaStatsTalvara;

internal readonly struct HudValuePresentation
{
    private HudValuePresentation(HudValueKind kind, int value)
    {
        Kind = kind;
        Value = value;
    }

    internal HudValueKind Kind { get; }
    internal int Value { get; }
    internal bool IsVisible => Kind != HudValueKind.Hidden;

    /// <summary>
    /// Value visibility is deliberately independent from the source fill:
    /// a source can be visible while its displayed value rounds to zero.
    /// </summary>
    internal static HudValuePresentation Create(int roundedValue, bool enabled, bool sourceVisible, bool showZero)
    {
        // Disabled or hidden sources are hidden regardless of value, and Value is zeroed so a
        // hidden presentation carries no stale number.
        if (!enabled || !sourceVisible)
            return new HudValuePresentation(HudValueKind.Hidden, 0);

        // A value that rounds to zero hides only when zero display is off; the source itself may
        // still be visible.
        if (roundedValue == 0 && !showZero)
            return new HudValuePresentation(HudValueKind.Hidden, 0);

        return new HudValuePresentation(HudValueKind.Number, roundedValue);
    }
}
