/*
 * Assigns each label one of laneCount lanes so labels in the same row do not overlap horizontally.
 * Indices are sorted by row Y then center into orderWorkspace, grouped into rows, re-sorted by
 * center within each row, then placed left to right with a first-fit rule. The caller supplies
 * every buffer, and results land in lanes by original index.
 */
using System;

namespace StaminaStatsTalvara;

internal static class HudLabelRowLayout
{
    internal static void AssignLanes(
        float[] centers,
        float[] widths,
        float[] rowYs,
        int count,
        int laneCount,
        float gap,
        float rowTolerance,
        int[] lanes,
        int[] orderWorkspace,
        float[] laneRightWorkspace)
    {
        if (centers == null)
            throw new ArgumentNullException(nameof(centers));
        if (widths == null)
            throw new ArgumentNullException(nameof(widths));
        if (rowYs == null)
            throw new ArgumentNullException(nameof(rowYs));
        if (lanes == null)
            throw new ArgumentNullException(nameof(lanes));
        if (orderWorkspace == null)
            throw new ArgumentNullException(nameof(orderWorkspace));
        if (laneRightWorkspace == null)
            throw new ArgumentNullException(nameof(laneRightWorkspace));
        // count may be smaller than every array; only the first count entries are read or written.
        if (count < 0 || count > centers.Length || count > widths.Length || count > rowYs.Length ||
            count > lanes.Length || count > orderWorkspace.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (laneCount <= 0 || laneCount > laneRightWorkspace.Length)
            throw new ArgumentOutOfRangeException(nameof(laneCount));
        if (gap < 0f || float.IsNaN(gap) || float.IsInfinity(gap))
            throw new ArgumentOutOfRangeException(nameof(gap));
        if (rowTolerance < 0f || float.IsNaN(rowTolerance) || float.IsInfinity(rowTolerance))
            throw new ArgumentOutOfRangeException(nameof(rowTolerance));

        for (var index = 0; index < count; index++)
            orderWorkspace[index] = index;

        // Insertion sort keeps equal keys in their original order without
        // allocating a comparer or closure.
        for (var key = 1; key < count; key++)
        {
            var current = orderWorkspace[key];
            var position = key - 1;
            while (position >= 0 &&
                   (rowYs[orderWorkspace[position]] > rowYs[current] ||
                    (rowYs[orderWorkspace[position]] == rowYs[current] &&
                     centers[orderWorkspace[position]] > centers[current])))
            {
                orderWorkspace[position + 1] = orderWorkspace[position];
                position--;
            }

            orderWorkspace[position + 1] = current;
        }

        var start = 0;
        while (start < count)
        {
            var rowY = rowYs[orderWorkspace[start]];
            var end = start + 1;
            // A row grows while each next Y is within rowTolerance of the row's first Y, not of
            // its neighbour: with tolerance 2, Ys 0, 1.5 and 3 split into rows {0, 1.5} and {3}.
            while (end < count && Math.Abs(rowYs[orderWorkspace[end]] - rowY) <= rowTolerance)
                end++;

            // Y values inside a merged row can differ slightly, so the row is re-sorted on center
            // alone.
            for (var key = start + 1; key < end; key++)
            {
                var current = orderWorkspace[key];
                var position = key - 1;
                while (position >= start && centers[orderWorkspace[position]] > centers[current])
                {
                    orderWorkspace[position + 1] = orderWorkspace[position];
                    position--;
                }

                orderWorkspace[position + 1] = current;
            }

            // Lane extents restart for each row, since labels in different rows are not checked
            // against each other.
            for (var lane = 0; lane < laneCount; lane++)
                laneRightWorkspace[lane] = float.NegativeInfinity;

            for (var orderIndex = start; orderIndex < end; orderIndex++)
            {
                var index = orderWorkspace[orderIndex];
                // Negative widths count as zero, making the label a point at its center.
                var halfWidth = Math.Max(0f, widths[index]) * 0.5f;
                var left = centers[index] - halfWidth;
                var right = centers[index] + halfWidth;
                var selectedLane = -1;

                for (var lane = 0; lane < laneCount; lane++)
                {
                    // First fit takes the lowest lane whose last right edge plus gap is at or left
                    // of this label's left edge: with gap 4, a lane ending at 10 accepts a label
                    // starting at 14 or later.
                    if (left >= laneRightWorkspace[lane] + gap)
                    {
                        selectedLane = lane;
                        break;
                    }
                }

                // When no lane fits, the label goes to the lane whose right edge is furthest left,
                // ties to the lower lane, accepting an overlap rather than dropping the label.
                if (selectedLane < 0)
                {
                    selectedLane = 0;
                    for (var lane = 1; lane < laneCount; lane++)
                    {
                        if (laneRightWorkspace[lane] < laneRightWorkspace[selectedLane])
                            selectedLane = lane;
                    }
                }

                lanes[index] = selectedLane;
                laneRightWorkspace[selectedLane] = right;
            }

            start = end;
        }
    }
}
