using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.ExcelTable {
    /// <summary>
    /// Sizing policy for the exported table, kept free of AutoCAD types: the scale from
    /// drawing units to points, collapsing of nearly coincident grid lines, and fitting
    /// of row heights and column widths within Excel's limits.
    /// </summary>
    public static class ExcelTableSizing {
        /// <summary>Excel's maximum number of characters per column.</summary>
        public const double MaxColumnWidth = 255.0;

        /// <summary>Excel's maximum row height, 409pt.</summary>
        public const double MaxRowHeight = 409.0;

        /// <summary>
        /// For a column unit (a, b), a width of w points holds (w - b) / a characters. With these
        /// values, 56.25pt gives 10.
        /// </summary>
        public const double DefaultColumnUnitA = 5.25;
        public const double DefaultColumnUnitB = 3.75;

        /// <summary>
        /// The scale that brings the median text height to <paramref name="basePt"/>. With no
        /// text, the scale makes the smallest row 1.4 times <paramref name="basePt"/> high;
        /// with neither, 1.
        /// </summary>
        public static double ScaleFromTextHeight(IEnumerable<double> textHeights,
                IEnumerable<double> rowHeights, double basePt) {
            // A non-positive base falls back to 11pt. Heights of 1e-9 or less are ignored below.
            if (basePt <= 0) basePt = 11.0;
            var texts = (textHeights ?? Enumerable.Empty<double>()).Where(h => h > 1e-9)
                .OrderBy(h => h).ToList();
            // For an even count, the median is the upper middle value: heights 2, 2.5, 3, 4 with
            // basePt 11 give 11 / 3.
            if (texts.Count > 0) return basePt / texts[texts.Count / 2];
            var rows = (rowHeights ?? Enumerable.Empty<double>()).Where(h => h > 1e-9).ToList();
            if (rows.Count <= 0) return 1.0;
            return 1.4 * basePt / rows.Min();
        }

        /// <summary>
        /// Collapse each run of sorted values closer together than <paramref name="tol"/> to its
        /// first value. When the list ends inside such a run, the last value takes the run's
        /// place so the outer edge is kept.
        /// </summary>
        public static List<double> CollapseClose(List<double> sorted, double tol) {
            // The same list is returned when there is nothing to collapse; otherwise a new list is
            // built.
            if (sorted == null || sorted.Count < 2 || tol <= 0) return sorted;
            var keep = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++) {
                // Distance is measured from the last kept value, so a run ends once a value is tol
                // beyond its start: with tol 1, the values 0, 0.6, 1.2 keep 0 and 1.2.
                if (Math.Abs(sorted[i] - keep[keep.Count - 1]) >= tol) {
                    keep.Add(sorted[i]);
                } else if (i == sorted.Count - 1) {
                    // The run's kept value is replaced, unless it is the very first value, which
                    // stays as the other edge: with tol 1, 0, 5, 5.3 gives 0, 5.3 and 0, 0.2 stays
                    // 0, 0.2.
                    if (keep.Count > 1) keep[keep.Count - 1] = sorted[i];
                    else keep.Add(sorted[i]);
                }
            }
            return keep;
        }

        /// <summary>
        /// Lower <paramref name="scale"/> so the tallest row fits Excel's maximum row height and
        /// the widest column fits the maximum column width, converted with the unit (a, b).
        /// </summary>
        public static double FitScale(IList<double> rowHeights, IList<double> colWidths,
                double scale, double a, double b) {
            double maxH = rowHeights.Count > 0 ? rowHeights.Max() : 0;
            double maxW = colWidths.Count > 0 ? colWidths.Max() : 0;
            // Both limits can only lower the scale. An empty list or a zero size never reaches a
            // division.
            if (maxH * scale > MaxRowHeight) scale = MaxRowHeight / maxH;
            if (maxW * scale > MaxColumnWidth * a + b) scale = (MaxColumnWidth * a + b) / maxW;
            return scale;
        }

        /// <summary>Column width in characters for a width in points, within Excel's limits.</summary>
        public static double ToColumnWidth(double widthPt, double a, double b) {
            if (a <= 0) a = DefaultColumnUnitA;
            // Only a is defaulted. The result is at least 0.1 characters.
            return Math.Min(MaxColumnWidth, Math.Max(0.1, (widthPt - b) / a));
        }

        /// <summary>Row height in points, within Excel's limits.</summary>
        public static double ToRowHeight(double heightPt) => Math.Min(MaxRowHeight, Math.Max(1.0, heightPt));
    }
}
