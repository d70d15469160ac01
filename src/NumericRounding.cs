/*
 * Turns a value into a whole count of units, tenths or hundredths for 0, 1 or 2 decimal places,
 * snapping near-integers first so float error does not tip truncation.
 */
using System;

namespace StaminaStatsTalvara;

internal static class NumericRounding
{
    private const double IntegerSnapTolerancePerScale = 0.00001;

    internal static int GetScale(int decimalPlaces)
    {
        return decimalPlaces switch
        {
            0 => 1,
            1 => 10,
            2 => 100,
            _ => throw new ArgumentOutOfRangeException(nameof(decimalPlaces)),
        };
    }

    internal static double Scale(double value, int decimalPlaces)
    {
        var scale = GetScale(decimalPlaces);
        var scaled = value * scale;
        var nearestInteger = Math.Round(scaled, MidpointRounding.AwayFromZero);
        // The snap band grows with scale: 0.29 times 100 is 28.999999999999996 in double, which
        // snaps to 29, so Truncate shows 29 rather than 28.
        return Math.Abs(scaled - nearestInteger) <= IntegerSnapTolerancePerScale * scale
            ? nearestInteger
            : scaled;
    }

    internal static int RoundIndependent(double value, int decimalPlaces, RoundingMode mode)
    {
        var scaled = Scale(value, decimalPlaces);
        var rounded = mode == RoundingMode.Truncate ? Math.Floor(scaled) : Math.Round(scaled, MidpointRounding.AwayFromZero);
        if (rounded < int.MinValue || rounded > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(value));
        return (int)rounded;
    }
}
