/*
 * Rounds values to integers whose sum equals the exact total rounded half away from zero: every
 * value is floored, then the entries with the largest fractions get one added each until the total
 * is reached. Round wraps RoundInto with fresh buffers; RoundInto works on caller-owned arrays and
 * can read each entry's previous rounded and exact values. In stable mode those previous values
 * can push an entry to the front or back of the increment order so it keeps its last rounding
 * direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace StaminaStatsTalvara;

internal static class MinimaxRounding
{
    internal enum RoundingProtection : byte
    {
        /// <summary>
        /// The numeric order matters: the stable comparer sorts on it, so ForceUp entries are first
        /// in line for an increment and ForceDown entries last.
        /// </summary>
        ForceUp = 0,
        None = 1,
        ForceDown = 2,
    }

    internal readonly struct Remainder
    {
        internal Remainder(int index, double fraction, RoundingProtection protection)
        {
            Index = index;
            Fraction = fraction;
            Protection = protection;
        }

        internal int Index { get; }
        internal double Fraction { get; }
        internal RoundingProtection Protection { get; }
    }

    internal static int[] Round(IReadOnlyList<double> values)
    {
        if (values == null)
            throw new ArgumentNullException(nameof(values));

        var count = values.Count;
        var result = new int[count];
        if (count == 0)
            return result;

        var buffer = new double[count];
        for (var index = 0; index < count; index++)
            buffer[index] = values[index];
        var workspace = new Remainder[count];
        RoundInto(buffer, count, result, workspace, null, null, null, 0, false);
        return result;
    }

    internal static void RoundInto(
        double[] values,
        int count,
        int[] result,
        Remainder[] workspace,
        int[]? previousRoundedValues,
        double[]? previousExactValues,
        bool[]? hasPreviousValues,
        double directionTolerance,
        bool stable)
    {
        if (values == null)
            throw new ArgumentNullException(nameof(values));
        if (result == null)
            throw new ArgumentNullException(nameof(result));
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));
        if (count < 0 || count > values.Length || count > result.Length || count > workspace.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
        if (previousRoundedValues != null && previousRoundedValues.Length < count)
            throw new ArgumentException("Previous values buffer is too small.", nameof(previousRoundedValues));
        if (previousExactValues != null && previousExactValues.Length < count)
            throw new ArgumentException("Previous exact values buffer is too small.", nameof(previousExactValues));
        if (hasPreviousValues != null && hasPreviousValues.Length < count)
            throw new ArgumentException("Previous-value flags buffer is too small.", nameof(hasPreviousValues));
        if (directionTolerance < 0d || double.IsNaN(directionTolerance))
            throw new ArgumentOutOfRangeException(nameof(directionTolerance));

        if (count == 0)
            return;

        var exactTotal = 0d;
        long assignedTotal = 0;
        var remainderCount = 0;

        for (var index = 0; index < count; index++)
        {
            var value = values[index];
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(values), "Values must be finite.");

            // Floor goes toward negative infinity, so -2.3 gives -3 with fraction 0.7, keeping
            // every stored fraction between 0 and 1.
            var floorValue = Math.Floor(value);
            if (floorValue < int.MinValue || floorValue > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(values), "Values are outside the supported range.");

            var integerValue = (int)floorValue;
            result[index] = integerValue;
            assignedTotal += integerValue;
            exactTotal += value;

            if (value != floorValue)
            {
                var protection = ResolveProtection(
                    value,
                    integerValue,
                    index,
                    previousRoundedValues,
                    previousExactValues,
                    hasPreviousValues,
                    directionTolerance);
                workspace[remainderCount++] = new Remainder(index, value - floorValue, protection);
            }
        }

        // Example: 0.5, 0.5 and 0.5 total 1.5, which rounds away from zero to 2; the floors sum to
        // 0, so the two lowest indices win the tied fractions, giving 1, 1, 0.
        var targetTotal = checked((long)Math.Round(exactTotal, MidpointRounding.AwayFromZero));
        var upIncrements = targetTotal - assignedTotal;
        // Each fractional entry can take at most one increment and none can be taken away, so a
        // target outside that range throws.
        if (upIncrements < 0 || upIncrements > remainderCount)
            throw new InvalidOperationException("The rounded total cannot be reached.");

        IComparer<Remainder> comparer = stable ? StableRemainderComparer.Instance : ExactRemainderComparer.Instance;

        // Sorts only the first remainderCount workspace entries so the ones to increment come
        // first; equal fractions are ordered by index through the comparers.
        for (var key = 1; key < remainderCount; key++)
        {
            var current = workspace[key];
            var position = key - 1;
            while (position >= 0 && comparer.Compare(workspace[position], current) > 0)
            {
                workspace[position + 1] = workspace[position];
                position--;
            }

            workspace[position + 1] = current;
        }

        for (var increment = 0; increment < upIncrements; increment++)
            result[workspace[increment].Index]++;
    }

    private static RoundingProtection ResolveProtection(
        double value,
        int floorValue,
        int index,
        int[]? previousRoundedValues,
        double[]? previousExactValues,
        bool[]? hasPreviousValues,
        double tolerance)
    {
        // Without all three buffers and a set flag for this index, no protection applies.
        if (previousRoundedValues == null || previousExactValues == null || hasPreviousValues == null || !hasPreviousValues[index])
            return RoundingProtection.None;

        var previousRounded = previousRoundedValues[index];
        var previousExact = previousExactValues[index];
        // Example: previous 2.6 shown as 3, now 2.7 with tolerance 0.01: it rounded up before, 2.7
        // is at least 2.59, and floor 2 is below 3, so ForceUp keeps it at 3 if any increment is
        // available.
        var increased = previousRounded > previousExact + tolerance;
        var decreased = previousRounded < previousExact - tolerance;

        if (increased && value >= previousExact - tolerance && floorValue < previousRounded)
            return RoundingProtection.ForceUp;
        // Mirror case for an entry that rounded down last time and has not risen: adding one to
        // its floor would exceed the previous display.
        if (decreased && value <= previousExact + tolerance && floorValue + 1 > previousRounded)
            return RoundingProtection.ForceDown;

        return RoundingProtection.None;
    }

    private sealed class ExactRemainderComparer : IComparer<Remainder>
    {
        internal static readonly ExactRemainderComparer Instance = new ExactRemainderComparer();

        public int Compare(Remainder left, Remainder right)
        {
            // Comparing right to left gives descending fractions; equal fractions fall back to
            // ascending index so the result is deterministic.
            var comparison = right.Fraction.CompareTo(left.Fraction);
            if (comparison == 0)
                return left.Index.CompareTo(right.Index);
            return comparison;
        }
    }

    private sealed class StableRemainderComparer : IComparer<Remainder>
    {
        internal static readonly StableRemainderComparer Instance = new StableRemainderComparer();

        public int Compare(Remainder left, Remainder right)
        {
            // Protection outranks fraction size, so a ForceUp entry with a small fraction is still
            // incremented before a None entry with a large one.
            if (left.Protection != right.Protection)
                return left.Protection.CompareTo(right.Protection);

            var comparison = right.Fraction.CompareTo(left.Fraction);
            if (comparison == 0)
                return left.Index.CompareTo(right.Index);
            return comparison;
        }
    }
}
