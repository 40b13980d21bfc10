namespace MIVELIA.ExcelTable {
    /// <summary>A line segment from (X1, Y1) to (X2, Y2).</summary>
    public struct Seg {
        /// <summary>
        /// A value type: assigning or passing a Seg copies all four coordinates.
        /// </summary>
        public double X1, Y1, X2, Y2;
        public Seg(double x1, double y1, double x2, double y2) {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }
    }
}
