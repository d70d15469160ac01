/*
 * Unit-tests the plug-in's pure rules without the engine. It covers scaling and rounding of single
 * values to 0 to 2 decimal places, rounding a set of values so their rounded total is kept
 * (optionally holding last frame's rounding direction), assigning overlapping labels in a row to
 * lanes, the lane step from text height, the white blend that lifts dark text, and when a value is
 * shown. Each rule is checked on worked numbers and on the argument checks it throws for.
 */
using System;
using StaminaStatsTalvara;
using Xunit;

namespace StaminaStatsTalvara.Tests;

public class NumericRoundingTests
{
    [Fact]
    public void Scale_SnapsProductsThatMissAnIntegerByFloatingError()
    {
        // 0.29 * 100 is 28.999999999999996: without the snap, Truncate would show 0.28.
        Assert.Equal(29d, NumericRounding.Scale(0.29, 2));
        Assert.Equal(29, NumericRounding.RoundIndependent(0.29, 2, RoundingMode.Truncate));
        // 73.46 × 10 is not near an integer, so no snap applies and the exact 734.6 is kept.
        Assert.Equal(734.6, NumericRounding.Scale(73.46, 1), 9);
    }

    [Theory]
    [InlineData(nameof(RoundingMode.Standard), 735)]
    [InlineData(nameof(RoundingMode.Truncate), 734)]
    public void RoundIndependent_RoundsHalfAwayOrFloors(string mode, int expected)
    {
        // At one place 73.46 scales to 734.6: Standard rounds it up to 735 and Truncate floors it
        // to 734.
        Assert.Equal(expected, NumericRounding.RoundIndependent(73.46, 1, Enum.Parse<RoundingMode>(mode)));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(3)]
    public void DecimalPlacesOutsideZeroToTwo_Throw(int decimalPlaces)
    {
        // Only 0, 1 and 2 decimal places are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => NumericRounding.GetScale(decimalPlaces));
        Assert.Throws<ArgumentOutOfRangeException>(() => NumericRounding.RoundIndependent(1, decimalPlaces, RoundingMode.Standard));
    }

    [Fact]
    public void RoundIndependent_ResultBeyondIntRange_Throws()
    {
        // 3e9 is above int.MaxValue, about 2.147e9, so the rounded value cannot be returned as an
        // int.
        Assert.Throws<ArgumentOutOfRangeException>(() => NumericRounding.RoundIndependent(3e9, 0, RoundingMode.Standard));
    }
}

public class MinimaxRoundingTests
{
    [Fact]
    public void Round_KeepsTheRoundedTotal_LargestFractionsFirst_TiesInInputOrder()
    {
        // The inputs total 1.0, so exactly one unit is handed out; it goes to the first of the
        // tied 0.4 fractions.
        Assert.Equal(new[] { 1, 0, 0 }, MinimaxRounding.Round(new[] { 0.4, 0.4, 0.2 }));
        // The inputs total 2 and all fractions tie, so the first two inputs get the units.
        Assert.Equal(new[] { 1, 1, 0, 0 }, MinimaxRounding.Round(new[] { 0.5, 0.5, 0.5, 0.5 }));
        Assert.Empty(MinimaxRounding.Round(Array.Empty<double>()));
    }

    [Theory]
    // Shown 3 for exact 2.5 (rounded up): it stays up though item 1 has the larger fraction.
    [InlineData(3, 2.5, 2.5, 1.6, new[] { 3, 1 }, new[] { 2, 2 })]
    // Shown 2 for exact 2.5 (rounded down): it stays down though its fraction is the larger.
    [InlineData(2, 2.5, 2.5, 1.4, new[] { 2, 2 }, new[] { 3, 1 })]
    public void StableRounding_KeepsLastFramesDirection(
        int previousRounded, double previousExact, double value, double other, int[] stable, int[] unstable)
    {
        // Only item 0 carries a previous frame. Case 1: 2.5 + 1.6 = 4.1 totals 4, the floors 2 + 1
        // leave one unit, and without history it goes to 1.6's larger fraction, giving {2, 2}.
        // Case 2: 2.5 + 1.4 totals 4 again, and the 0.5 fraction wins, giving {3, 1}. Stable mode
        // reverses both results.
        int[] RoundWithHistory(bool isStable)
        {
            var result = new int[2];
            MinimaxRounding.RoundInto(
                new[] { value, other }, 2, result, new MinimaxRounding.Remainder[2],
                new[] { previousRounded, 0 }, new[] { previousExact, 0d }, new[] { true, false }, 0.0001, isStable);
            return result;
        }

        Assert.Equal(stable, RoundWithHistory(true));
        Assert.Equal(unstable, RoundWithHistory(false));
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(3e9)]
    public void Round_InputThatCannotBeRounded_Throws(double bad)
    {
        // NaN, infinity, and values beyond int range all throw rather than round.
        Assert.Throws<ArgumentOutOfRangeException>(() => MinimaxRounding.Round(new[] { 1.5, bad }));
    }

    [Fact]
    public void RoundInto_BadBuffers_Throw()
    {
        var values = new[] { 0.5, 0.5 };
        var workspace = new MinimaxRounding.Remainder[2];
        Assert.Throws<ArgumentNullException>(() => MinimaxRounding.Round(null!));
        // The result buffer is shorter than the count of 2.
        Assert.Throws<ArgumentOutOfRangeException>(() => MinimaxRounding.RoundInto(values, 2, new int[1], workspace, null, null, null, 0, false));
        // In stable mode a history array whose length does not match the count throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => MinimaxRounding.RoundInto(values, 2, new int[2], workspace, new int[1], new double[2], new bool[2], 0, true));
        // A negative tolerance is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => MinimaxRounding.RoundInto(values, 2, new int[2], workspace, null, null, null, -1, false));
    }
}

public class HudLabelRowLayoutTests
{
    /// <summary>
    /// Row tolerance is fixed at 1. The last buffer holds one lane end per lane, so laneCount can
    /// be at most 3 here.
    /// </summary>
    private static int[] Lanes(float[] centers, float[] widths, float[] rowYs, int laneCount = 3, float gap = 1f)
    {
        var lanes = new int[centers.Length];
        HudLabelRowLayout.AssignLanes(centers, widths, rowYs, centers.Length, laneCount, gap, 1f, lanes, new int[centers.Length], new float[3]);
        return lanes;
    }

    [Fact]
    public void OverlappingLabelsOfOneRow_TakeTheNextLane_InOrderOfTheirCenters()
    {
        // Labels are placed in order of their centers: the one at 0 takes lane 0, and the one at 5
        // overlaps it and moves to lane 1.
        Assert.Equal(new[] { 1, 0 }, Lanes(new[] { 5f, 0f }, new[] { 10f, 10f }, new[] { 0f, 0f }));
        // Right edge 40 plus gap 4 still accepts a left edge of 44.
        Assert.Equal(new[] { 0, 0 }, Lanes(new[] { 35f, 49f }, new[] { 10f, 10f }, new[] { 0f, 0f }, gap: 4f));
    }

    [Fact]
    public void SeparateRows_DoNotInterfere_AndToleranceDoesNotChainAcrossRows()
    {
        // Rows 50 apart are laid out independently, so both labels stay in lane 0.
        Assert.Equal(new[] { 0, 0 }, Lanes(new[] { 0f, 0f }, new[] { 10f, 10f }, new[] { 0f, 50f }));
        // 0.8 is within 1 of 0, but 1.6 is not, though it is within 1 of 0.8.
        Assert.Equal(new[] { 0, 1, 0 }, Lanes(new[] { 0f, 0f, 0f }, new[] { 10f, 10f, 10f }, new[] { 0f, 0.8f, 1.6f }));
    }

    [Fact]
    public void WhenEveryLaneIsTaken_TheLaneEndingFurthestLeftIsUsed()
    {
        // Lane 0 ends at 5, lane 1 at 2: the third label overlaps both and goes to lane 1.
        Assert.Equal(new[] { 0, 1, 1 }, Lanes(new[] { 0f, 1f, 4f }, new[] { 10f, 2f, 10f }, new[] { 0f, 0f, 0f }, laneCount: 2));
    }

    [Fact]
    public void BadArguments_Throw()
    {
        var one = new float[1];
        // Covers, in order: a null array, a count beyond the arrays, more lanes than the lane-end
        // buffer holds, a negative gap, and a NaN row tolerance.
        Assert.Throws<ArgumentNullException>(() => HudLabelRowLayout.AssignLanes(null!, one, one, 1, 1, 0f, 0f, new int[1], new int[1], one));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelRowLayout.AssignLanes(one, one, one, 2, 1, 0f, 0f, new int[2], new int[2], one));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelRowLayout.AssignLanes(one, one, one, 1, 2, 0f, 0f, new int[1], new int[1], one));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelRowLayout.AssignLanes(one, one, one, 1, 1, -1f, 0f, new int[1], new int[1], one));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelRowLayout.AssignLanes(one, one, one, 1, 1, 0f, float.NaN, new int[1], new int[1], one));
    }
}

public class HudRuleTests
{
    [Fact]
    public void LaneStep_IsTextHeightPlusTenPercent_AndRejectsBadHeights()
    {
        // 20 × 1.1 = 22.
        Assert.Equal(22f, HudLabelLayout.CalculateLaneStep(20f), 4);
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelLayout.CalculateLaneStep(-1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelLayout.CalculateLaneStep(float.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudLabelLayout.CalculateLaneStep(float.PositiveInfinity));
    }

    [Theory]
    [InlineData(0.25f, false, 0.4f)]
    [InlineData(0.25f, true, 0.6667f)]
    [InlineData(0.9f, false, 0f)]
    public void WhiteBlend_LiftsLuminanceToItsTarget(float grey, bool highContrast, float expected)
    {
        // Dark grey gets a blend toward white, and a larger one in high contrast; grey at 0.9 is
        // already bright enough and gets none.
        Assert.Equal(expected, HudTextColor.GetWhiteBlend(grey, grey, grey, highContrast), 3);
    }

    [Theory]
    [InlineData(5, false, true, false, false, 0)]
    [InlineData(5, true, false, false, false, 0)]
    [InlineData(0, true, true, false, false, 0)]
    [InlineData(0, true, true, true, true, 0)]
    [InlineData(5, true, true, false, true, 5)]
    public void Presentation_HidesDisabledHiddenAndUnwantedZeroValues(
        int rounded, bool enabled, bool sourceVisible, bool showZero, bool visible, int value)
    {
        // A value is hidden when disabled or when its source is hidden, and a zero is hidden
        // unless showZero is set; a hidden value reports 0.
        var presentation = HudValuePresentation.Create(rounded, enabled, sourceVisible, showZero);
        Assert.Equal(visible, presentation.IsVisible);
        Assert.Equal(value, presentation.Value);
    }
}
