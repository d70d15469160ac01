/*
 * Gives the vertical step between label lanes as the text height plus a tenth of it, so 20 gives
 * 22.
 */
using System;

namespace StaminaStatsTalvara;

internal static class HudLabelLayout
{
    private const float LaneGapRatio = 0.10f;

    internal static float CalculateLaneStep(float renderedTextHeight)
    {
        // Negative or non-finite heights throw.
        if (renderedTextHeight < 0f || float.IsNaN(renderedTextHeight) || float.IsInfinity(renderedTextHeight))
            throw new ArgumentOutOfRangeException(nameof(renderedTextHeight));

        return renderedTextHeight + (renderedTextHeight * LaneGapRatio);
    }
}
