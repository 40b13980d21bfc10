/*
 * Normalize turns a raw list of merge rectangles into a set that fits inside a rows by cols table,
 * with no two rectangles sharing a cell. It clamps and filters the input, then keeps joining
 * overlapping pairs into their bounding rectangle, and returns the result sorted by top row, then
 * left column. Validate checks a finished TableModel: every merge lies inside the table, no cell
 * belongs to two merges, and any cell holding a value that a merge covers sits at that merge's
 * top-left corner. On the first problem it sets a message and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// Dam bao cac vung gop giao nhau duoc gop thanh mot khoi.
    /// </summary>
    public static class MergeNormalizer
    {
        public static List<MergeRect> Normalize(IEnumerable<MergeRect> rects, int rows, int cols)
        {
            // Rects are clamped to the table. Those left empty or covering a single cell are
            // dropped, since they merge nothing. Emptiness is tested before the clamped rect is
            // built, because MergeRect's constructor would swap reversed corners.
            var work = rects.Where(m => Math.Max(0, m.R1) <= Math.Min(rows - 1, m.R2) && Math.Max(0, m.C1) <= Math.Min(cols - 1, m.C2))
                .Select(m => new MergeRect(
                    Math.Max(0, m.R1), Math.Max(0, m.C1),
                    Math.Min(rows - 1, m.R2), Math.Min(cols - 1, m.C2)))
                .Where(m => !m.IsSingle)
                .ToList();

            // The scan restarts after every join because the grown rectangle can now overlap one
            // already passed over. For example, with A=R1C1:R2C2, B=R2C2:R3C3 and C=R3C3:R4C4, A
            // and B join into R1C1:R3C3, which only then overlaps C.
            bool merged = true;
            while (merged)
            {
                merged = false;
                // The !merged test ends the outer loop right after a join, so the while loop
                // rescans from the start.
                for (int i = 0; i < work.Count && !merged; i++)
                    for (int j = i + 1; j < work.Count; j++)
                    {
                        if (!work[i].Overlaps(work[j])) continue;
                        work[i] = work[i].Union(work[j]);
                        // Removing index j, which is always greater than i, leaves work[i] at the
                        // same position.
                        work.RemoveAt(j);
                        merged = true;
                        break;
                    }
            }
            return work.OrderBy(m => m.R1).ThenBy(m => m.C1).ToList();
        }

        public static bool Validate(TableModel model, out string error)
        {
            error = null;
            // Each cell stores the 1-based index of the merge that claims it, so 0 means unclaimed
            // and owner - 1 gets back to Merges.
            var owner = new int[model.Rows, model.Cols];
            for (int k = 0; k < model.Merges.Count; k++)
            {
                MergeRect m = model.Merges[k];
                if (m.R1 < 0 || m.C1 < 0 || m.R2 >= model.Rows || m.C2 >= model.Cols)
                {
                    error = "vùng gộp ra ngoài bảng " + m;
                    return false;
                }
                for (int r = m.R1; r <= m.R2; r++)
                    for (int c = m.C1; c <= m.C2; c++)
                    {
                        if (owner[r, c] != 0)
                        {
                            error = "vùng gộp chồng nhau " + m + " / " + model.Merges[owner[r, c] - 1];
                            return false;
                        }
                        owner[r, c] = k + 1;
                    }
            }
            // A cell whose Value is null passes even when a merge hides it, so a styled but empty
            // cell under a merge is allowed.
            foreach (TableCell cell in model.Cells.Values)
            {
                int o = owner[cell.Row, cell.Col];
                if (o == 0 || cell.Value == null) continue;
                MergeRect m = model.Merges[o - 1];
                if (cell.Row != m.R1 || cell.Col != m.C1)
                {
                    error = "ô R" + (cell.Row + 1) + "C" + (cell.Col + 1)
                          + " có dữ liệu nhưng bị vùng gộp " + m + " che";
                    return false;
                }
            }
            return true;
        }
    }
}
