using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Vẽ hàng loạt mặt cắt ngang. Mỗi mặt cắt có đường mặt đất, đường thiết kế, diện tích
    /// đào, đắp và khung các dải thông số. Các mặt cắt được xếp theo lưới hàng và cột.
    /// </summary>
    public static class CrossLayout
    {
        /// <summary>Đường mặt đất tự nhiên.</summary>
        public const string LayerGround = "PLINETNTN";
        /// <summary>Trục tim, tên cọc, lý trình.</summary>
        public const string LayerFlag = "ENTDAUCO";
        /// <summary>Lưới thả đứng.</summary>
        public const string LayerGrid = "LINEDONGTN";
        /// <summary>Diện tích đào/đắp.</summary>
        public const string LayerArea = "DIENDIENTICH";
        /// <summary>Khuôn áo đường.</summary>
        public const string LayerBox = "K95";
        /// <summary>Nhãn thanh ngang.</summary>
        public const string LayerHeader = "TEXTHEADERTN";
        /// <summary>Khung dải thông số, MSS.</summary>
        public const string LayerFrame = "ENTTNTUNHIEN";

        /// <summary>Tên lớp vẽ thiết kế theo loại đoạn và bên trái/phải tim.</summary>
        public static string DesignLayer(string kind, bool left)
        {
            // Kinds "TALUY" and "RANH" share the slope layer. Any other kind, including null,
            // falls through to the pavement layer.
            string side = left ? " trai" : " phai";
            switch (kind)
            {
                case "LE": return "Le" + side;
                case "TALUY": case "RANH": return "Taluy" + side;
                default: return "Mat duong" + side;
            }
        }

        /// <summary>Lề một màu, mặt đường và taluy một màu.</summary>
        private static int DesignColor(string layer)
        {
            // The trailing space in "Le " matches only the shoulder layers "Le trai" and "Le
            // phai". All other design layers get colour 1.
            if (layer.StartsWith("Le ", StringComparison.Ordinal)) return 5;
            return 1;
        }

        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Một mặt cắt thành bản vẽ riêng, gốc tọa độ tại tim, trục thẳng đứng,
        /// lấy mức so sánh (MSS) dưới điểm thấp nhất làm mặt chuẩn.</summary>
        public static TkdDrawing Section(CrossSectionResult r, CrossSettings st, RoadBandSet set)
        {
            var d = new TkdDrawing();
            double u = st.Unit;
            double tp = set.TextMm * u;

            // Mức so sánh: thấp hơn điểm thấp nhất 1 m, làm tròn xuống.
            double mss = 0;
            // The local function reads mss each time it is called, so every call after the datum
            // is computed shifts levels so that drawing y = 0 is the datum.
            V2 aln(V2 q) => new V2(q.X, q.Y - mss);
            var zs = r.Ground.Select(p => p.Y)
                .Concat(r.Design.Select(p => p.Y))
                .Concat(r.Box.Select(p => p.Y))
                .Where(z => !double.IsNaN(z)).ToList();
            // NaN levels are ignored. For example, a lowest level of 12.35 gives mss =
            // floor(11.35) = 11. With no levels, mss stays 0 and lift becomes 1, so the axis still
            // has height.
            if (zs.Count > 0) mss = Math.Floor(zs.Min() - 1);
            double lift = zs.Count > 0 ? zs.Max() : mss + 1;

            // Khung dải thông số đặt bên trái phần vẽ.
            var xs = r.Ground.Select(p => p.X)
                .Concat(r.Design.Select(p => p.X)).ToList();
            // Extents always span at least -1..1 m around the axis, or ±10 m when there are no
            // points. Box points are not included.
            double xLeft0 = xs.Count > 0 ? Math.Min(xs.Min(), -1) : -10;
            double xRight = xs.Count > 0 ? Math.Max(xs.Max(), 1) : 10;
            double margin = 3 * tp;
            double frameW = set.TitleWidthMm * u;
            // The title column of the frame runs from xL to frameR, three text heights left of the
            // leftmost point. Example: scale 200 gives Unit 0.2; 2.5 mm text gives tp = 0.5 m and
            // a 1.5 m margin.
            double frameR = xLeft0 - margin;
            double xL = frameR - frameW;
            double xR = xRight + margin;

            // tên lớp, nét địa hình tự nhiên
            d.Layer(LayerGround, 6);
            d.Layer(LayerFlag, 3);
            d.Layer(LayerGrid, 8);
            d.Layer(LayerArea, 2);
            d.Layer(LayerHeader, 4);
            d.Layer(LayerFrame, 3);

            if (r.Ground.Count >= 2)
                d.Poly(LayerGround, r.Ground.Select(aln), "TN.GROUND", false, 0x100);
            for (int i = 0; i + 1 < r.Design.Count; i++)
            {
                // The side is taken from the segment midpoint, so a segment centred exactly on the
                // axis goes to the right-hand layer.
                bool left = r.Design[i].X + r.Design[i + 1].X < 0;
                // DesignKinds needs at least Design.Count - 1 entries, one per segment.
                string lr = DesignLayer(r.DesignKinds[i], left);
                d.Layer(lr, DesignColor(lr));
                d.Line(lr, aln(r.Design[i]), aln(r.Design[i + 1]), "TN.DESIGN." + r.DesignKinds[i], 0x100);
            }
            if (r.Box.Count >= 2)
            {
                d.Layer(LayerBox, 3);
                d.Poly(LayerBox, r.Box.Select(aln), "TN.BOX", false, 0x100);
            }

            // Trục đứng: cao hơn điểm cao nhất bốn lần chiều cao chữ, kèm tên cọc và lý trình.
            double axisTop = (lift - mss) + 4 * tp;
            d.Line(LayerFlag, new V2(0, 0), new V2(0, axisTop), "TN.AXIS", 0x100);
            // The name and station sit 2.6 and 0.8 text heights above the axis top. Cut and fill
            // reuse these heights on the right edge.
            d.Text(LayerFlag, "Cọc: " + r.Name, new V2(0, axisTop + 2.6 * tp), tp * 1.2, 0, DHAlign.Center, DVAlign.Bottom, "TN.NAME", 0x100);
            d.Text(LayerFlag, "Lý trình: " + DFormat.Km(r.Station), new V2(0, axisTop + 0.8 * tp), tp, 0, DHAlign.Center, DVAlign.Bottom, "TN.STATION", 0x100);

            // MSS ở góc khung; diện tích đào/đắp chỉ ghi khi có thiết kế.
            d.Text(LayerFrame, "MSS: " + DFormat.F2(mss), new V2(xL, 0.8 * tp), tp, 0, DHAlign.Left, DVAlign.Bottom, "TN.MSS", 0x100);
            if (r.HasDesign)
            {
                d.Text(LayerArea, "Đào: " + DFormat.F2(r.Cut) + " m²", new V2(xRight, axisTop + 2.6 * tp), tp, 0, DHAlign.Right, DVAlign.Bottom, "TN.CUT", 0x100);
                d.Text(LayerArea, "Đắp: " + DFormat.F2(r.Fill) + " m²", new V2(xRight, axisTop + 0.8 * tp), tp, 0, DHAlign.Right, DVAlign.Bottom, "TN.FILL", 0x100);
                // A box cut of 0.005 or less is not printed.
                if (r.CutBox > 0.005)
                    d.Text(LayerArea, "(đào khuôn: " + DFormat.F2(r.CutBox) + " m²)", new V2(xRight, axisTop + 4.4 * tp), tp, 0, DHAlign.Right, DVAlign.Bottom, "TN.CUTBOX", 0x100);
            }
            // Cảnh báo tổng hợp lên vùng ghi chú của bản vẽ.
            foreach (var w in r.Warnings) d.Warnings.Add((r.Name ?? DFormat.Km(r.Station)) + ": " + w);

            // Đường gióng đứng từ MSS lên các điểm mặt đất và thiết kế.
            foreach (var g in r.Ground)
                d.Line(LayerGrid, new V2(g.X, 0), aln(g), "TN.GRID", 0x100);
            // A design point within 1 mm of a ground offset gets no second grid line.
            foreach (var dz in r.Design)
                if (!r.Ground.Any(g => Math.Abs(g.X - dz.X) < 0.001))
                    d.Line(LayerGrid, new V2(dz.X, 0), aln(dz), "TN.GRID", 0x100);

            // Khung dải thông số: đường trên cùng và các cạnh đứng.
            double total = set.TotalHeightMm * u;
            // The top frame line lies on the datum, and bands stack downward from it.
            d.Line(LayerFrame, new V2(xL, 0), new V2(xR, 0), "HEADER", 0x100);
            d.Line(LayerFrame, new V2(xL, 0), new V2(xL, -total), "HEADER", 0x100);
            d.Line(LayerFrame, new V2(frameR, 0), new V2(frameR, -total), "HEADER", 0x100);
            d.Line(LayerFrame, new V2(xR, 0), new V2(xR, -total), "HEADER", 0x100);

            double yTop = 0;
            // yTop steps down by each band height, so bands appear in VisibleBands order.
            foreach (var band in set.VisibleBands)
            {
                double bh = band.HeightMm * u;
                double yb = yTop - bh;
                double yc = yTop - bh / 2;
                // Chữ ghi giữa dải; dùng lớp riêng của dải nếu có.
                string bl = string.IsNullOrEmpty(band.Layer) ? LayerFrame : band.Layer;
                d.Layer(bl, RoadProfileLayout.LayerColor(bl));
                d.Line(LayerFrame, new V2(xL, yb), new V2(xR, yb), "HEADER", 0x100);
                d.Text(LayerHeader, band.Title, new V2((xL + frameR) / 2, yc), tp, 0, DHAlign.Center,
                    DVAlign.Middle, "HEADER.TITLE", 0x100);

                // Only "design" and "designDist" bands read design points. All others read ground
                // points, so an empty design gives those bands no ticks.
                var vtx = band.Value == "design" || band.Value == "designDist" ? r.Design : r.Ground;
                for (int i = 0; i < vtx.Count; i++)
                {
                    double x = vtx[i].X;
                    d.Line(bl, new V2(x, yTop), new V2(x, yb), "BAND.TICK", 0x100);
                    if (band.Kind == "node")
                    {
                        // An "offset" band prints X. Other node bands print the real level, not
                        // the datum-shifted one.
                        double vv = band.Value == "offset" ? x : vtx[i].Y;
                        d.Text(bl, DFormat.F2(vv), new V2(x - 0.75 * tp, yc), tp, 90,
                            DHAlign.Center, DVAlign.Middle, "BAND." + band.Id, band.Color);
                    }
                    else if (band.Kind == "segment" && i > 0)
                    {
                        double span = x - vtx[i - 1].X;
                        // This also skips negative spans when points are out of order.
                        if (span < 1e-6) continue; // nút trùng nhau, không ghi 0.00
                        string t = DFormat.F2(span);
                        // A distance wider than 90% of its span is turned vertical to fit.
                        bool tight = TkdDrawing.TextWidth(t, tp) > 0.9 * span;
                        double sx = (x + vtx[i - 1].X) / 2;
                        d.Text(bl, t, new V2(sx, yc), tp,
                            tight ? 90 : 0, DHAlign.Center, DVAlign.Middle, "BAND." + band.Id, band.Color);
                    }
                }
                yTop = yb;
            }
            return d;
        }

        /// <summary>Xếp cả bộ mặt cắt theo bố cục và số hàng/cột.</summary>
        public static TkdDrawing Build(IList<CrossSectionResult> secs, CrossSettings st, RoadBandSet set = null)
        {
            // Null settings use defaults, and a null band set comes from the settings' JSON or the
            // default set.
            st = st ?? new CrossSettings();
            set = set ?? st.Bands();
            var all = new TkdDrawing();
            if (secs == null || secs.Count == 0) return all;

            var drawings = secs.Select(s => Section(s, st, set)).ToList();
            // Every cell takes the largest width and height of any section, so the grid stays
            // regular.
            double w = 0, h = 0;
            var bounds = new List<double[]>();
            foreach (var dr in drawings)
            {
                double l, t, r2, b;
                dr.Bounds(out l, out t, out r2, out b);
                bounds.Add(new[] { l, t, r2, b });
                w = Math.Max(w, r2 - l);
                h = Math.Max(h, b - t);
            }
            double gap = st.GapMm * st.Unit;
            // Rows and columns are clamped to at least 1, so perSheet is never zero.
            int rows = Math.Max(1, st.Rows), columns = Math.Max(1, st.Columns);
            double blank = 4 * gap; // khoảng cách giữa các tờ
            for (int i = 0; i < drawings.Count; i++)
            {
                int sheet, column, row;
                int perSheet = rows * columns;
                sheet = i / perSheet; int inSheet = i % perSheet;
                // Sections fill down a column before moving right. Example: 3 rows, 2 columns, i =
                // 4 gives sheet 0, column 1, row 1.
                column = inSheet / rows;                               // cọc trở đi ngang
                row = inSheet % rows;                                  // cọc trở đi dọc
                // Each sheet is separated by an extra four gaps.
                double dx0 = sheet * (columns * (w + gap) + blank) + column * (w + gap);
                double dy0 = -row * (h + gap);
                var bb = bounds[i];
                // Centres the section horizontally in its cell and moves its bounds' fourth value
                // onto the row's y.
                var off = new V2(dx0 + w / 2 - (bb[0] + bb[2]) / 2, dy0 - bb[3]);
                drawings[i].Move(off);
                all.Append(drawings[i]);
            }
            return all;
        }
    }
}
