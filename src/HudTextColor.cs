namespace StaminaStatsTalvara;

internal static class HudTextColor
{
    /// <summary>
    /// Returns how far to blend the colour toward white (0 to 1) so its Rec. 709 luminance reaches
    /// the target. Example: luminance 0.25, target 0.55 gives 0.3 / 0.75 = 0.4; 0.4 of the way to
    /// white lifts luminance to exactly 0.55.
    /// </summary>
    internal static float GetWhiteBlend(float red, float green, float blue, bool highContrast)
    {
        var luminance = (0.2126f * red) + (0.7152f * green) + (0.0722f * blue);
        var target = highContrast ? 0.75f : 0.55f;
        // Already bright enough; also avoids dividing by zero when luminance is 1.
        if (luminance >= target)
            return 0f;

        return (target - luminance) / (1f - luminance);
    }
}
