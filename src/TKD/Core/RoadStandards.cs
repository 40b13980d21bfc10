using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// engine/road-standards.json: quy phạm đường ô tô VN dưới dạng dữ liệu.
    /// Tra bảng theo quy phạm và cấp tốc độ.
    /// </summary>
    public sealed class RoadStandards
    {
        /// <summary>
        /// Holds the "tables" object. It is never null, so a file without it gives empty results
        /// instead of exceptions.
        /// </summary>
        private readonly Dictionary<string, object> tables;
        public static RoadStandards Shared;
        public string Updated { get; private set; }
        public List<KeyValuePair<string, string>> StandardTitles { get; } = new List<KeyValuePair<string, string>>();

        private RoadStandards(Dictionary<string, object> root)
        {
            this.tables = Dict(root, "tables") ?? new Dictionary<string, object>();
            object o;
            this.Updated = root.TryGetValue("updated", out o) ? o as string : null;
            if (root.TryGetValue("standards", out o) && o is System.Collections.IEnumerable arr)
                foreach (var st in arr.OfType<Dictionary<string, object>>())
                    this.StandardTitles.Add(new KeyValuePair<string, string>(Str(st, "id"), Str(st, "title")));
        }

        public static RoadStandards Parse(string json)
        {
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object>. The length
            // limit is raised so a large standards file is not rejected.
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json)
                       as Dictionary<string, object>;
            // Only a top-level JSON object is accepted; an array or a scalar is refused here.
            if (root == null) throw new InvalidDataException("road-standards.json không phải đối tượng JSON");
            return new RoadStandards(root);
        }

        public static RoadStandards Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// The list of standards comes only from the keys of "horizontalRadius". A standard that
        /// appears only in other tables is not listed.
        /// </summary>
        public List<string> Standards
            => new List<string>((Dict(tables, "horizontalRadius") ?? new Dictionary<string, object>()).Keys);

        /// <summary>
        /// An unknown id matches the default pair, whose Value is null, so the id itself is
        /// returned as the title.
        /// </summary>
        public string TitleOf(string std)
            => StandardTitles.FirstOrDefault(k => k.Key == std).Value ?? std;

        /// <summary>Các cấp tốc độ của một quy phạm, giảm dần.</summary>
        public List<double> Speeds(string std)
            => Rows(Dict(Dict(tables, "horizontalRadius"), std))
               .Select(r => Num(r, "vtk")).Where(v => !double.IsNaN(v))
               .OrderByDescending(v => v).ToList();

        /// <summary>Tiêu chí ngang theo cấp tốc độ – bán kính tối thiểu và yêu cầu đường cong chuyển tiếp.</summary>
        public HorizontalCriteria Criteria(string std, double vtk)
        {
            var table = Dict(tables, "horizontalRadius");
            var row = Dict(table, std);
            // Speeds must match within 1e-9. There is no interpolation, so a speed that is not in
            // the table gives null.
            var hit = Rows(row).FirstOrDefault(r => Math.Abs(Num(r, "vtk") - vtk) < 1e-9);
            if (hit == null) return null;
            var c = new HorizontalCriteria {
                Standard = std, Vtk = vtk,
                RMinLimit    = Num(hit, "rMinLimit"),
                RMinNormal   = Num(hit, "rMinNormal"),
                RNoSuperelevation = Num(hit, "rNoSuperelevation"),
                RadiusRef    = Str(row, "ref")
            };
            // A missing "vtkMin" reads as NaN, which makes TransitionRequired false. With vtkMin
            // 60, a speed of 60 requires a transition and 50 does not.
            var trReq = Num(Dict(Dict(tables, "transitionRequired"), std), "vtkMin");
            c.TransitionRequired = !double.IsNaN(trReq) && vtk >= trReq - 1e-9;
            c.TransitionRef = Str(Dict(Dict(tables, "transitionLength"), std), "ref");
            return c;
        }

        /// <summary>Lct tối thiểu theo (Vtk, R) – tra dải bán kính trong bảng.</summary>
        public double? TransitionLength(string std, double vtk, double r)
        {
            // Radius bands are half-open [rFrom, rTo), and a missing rTo leaves the band open
            // above. With bands 250–300 and 300–400, R = 300 falls in the second. The first
            // matching row wins, so the order of rows matters where bands overlap.
            foreach (var row in Rows(Dict(Dict(tables, "transitionLength"), std)))
            {
                if (Math.Abs(Num(row, "vtk") - vtk) > 1e-9) continue;
                double from = Num(row, "rFrom"), to = Num(row, "rTo");
                if (double.IsNaN(from) || r < from - 1e-9) continue;
                if (!double.IsNaN(to) && r >= to - 1e-9) continue;
                double L = Num(row, "L");
                // A matching band with no L, or with L ≤ 0, ends the search with null; later rows
                // are not tried.
                return double.IsNaN(L) || L <= 0 ? (double?)null : L;
            }
            return null;
        }

        /// <summary>Tùy chọn kênh ngang theo quy phạm – người dùng vẫn nhập R.</summary>
        public MIVELIA.Road.HorizontalOptions Options(string std, double vtk)
        {
            var c = Criteria(std, vtk);
            if (c == null) return null;
            return new MIVELIA.Road.HorizontalOptions {
                RMinLimit  = double.IsNaN(c.RMinLimit) ? 0 : c.RMinLimit,
                RMinNormal = double.IsNaN(c.RMinNormal) ? 0 : c.RMinNormal,
                RequireTransition = c.TransitionRequired
            };
        }

        /// <summary>Kiểm tra chiều dài chuyển tiếp mỗi đoạn cong so với bảng:
        /// nếu Lct thấp hơn giá trị tối thiểu → cảnh báo L_LT_TABLE.</summary>
        public List<MIVELIA.Road.DesignIssue> CheckTransitions(MIVELIA.Road.HorizontalResult r, string std, double vtk)
        {
            var issues = new List<MIVELIA.Road.DesignIssue>();
            if (r == null) return issues;
            // c may be null when the speed is absent from "horizontalRadius". The check still
            // runs, because minimum lengths come from the separate "transitionLength" table.
            var c = Criteria(std, vtk);
            foreach (var cv in r.Curves.Where(x => x != null && x.Valid))
            {
                double? Lmin = TransitionLength(std, vtk, cv.R);
                if (Lmin == null) continue;
                double lct = Math.Min(cv.L1, cv.L2); // lấy nhánh chuyển tiếp ngắn hơn
                // The 1e-6 margin lets a length equal to the table value pass despite rounding.
                if (lct + 1e-6 >= Lmin.Value) continue;
                // Không có chuyển tiếp và quy phạm không bắt buộc.
                if (lct <= 0 && (c == null || !c.TransitionRequired)) continue;
                issues.Add(new MIVELIA.Road.DesignIssue {
                    Vertex = cv.Vertex,
                    Code = "L_LT_TABLE",
                    Severity = MIVELIA.Road.IssueSeverity.Warning,
                    Message = string.Format(IC, "{0}: Lct = {1:0.##} m < {2:0.##} m theo {3} {4} (Vtk {5:0} km/h, R = {6:0.##} m)",
                        cv.Name, lct, Lmin.Value, std, c != null ? c.TransitionRef : null, vtk, cv.R)
                });
            }
            return issues;
        }

        /// <summary>Đề xuất R và Lct cho kênh ngang: R đề xuất = ngưỡng thông thường,
        /// Lct đề xuất = giá trị bảng theo R đó.</summary>
        public bool Suggest(string std, double vtk, out double r, out double l)
        {
            r = 0; l = 0;
            var c = Criteria(std, vtk);
            // Fails only when there is no normal radius. A band without L still succeeds, with l =
            // 0.
            if (c == null || double.IsNaN(c.RMinNormal)) return false;
            r = c.RMinNormal;
            l = TransitionLength(std, vtk, r) ?? 0;
            return true;
        }

        /// <summary>Tiêu chí dọc theo cấp tốc độ: độ dốc dọc lớn nhất và bán kính đường cong đứng.</summary>
        public VerticalCriteria Vertical(string std, double vtk)
        {
            // Apart from an empty std, an object is always returned. Values the tables lack are
            // NaN or left unset.
            if (string.IsNullOrEmpty(std)) return null;
            var v = new VerticalCriteria { Standard = std, Vtk = vtk };
            var grade = Dict(Dict(tables, "maxGrade"), std);
            v.GradeRef = Str(grade, "ref");
            var hit = Rows(grade).FirstOrDefault(r => Math.Abs(Num(r, "vtk") - vtk) < 1e-9);
            if (hit != null)
                v.IMax = Num(hit, "iMax");
            else
            {
                // Bảng theo cấp đường: lấy giá trị nhỏ nhất trong các cấp có Vtk đồng bằng/miền núi trùng.
                double best = double.NaN;
                // This fallback is for tables keyed by road class instead of speed. Plain is tried
                // before mountain, and the smallest grade among matching classes is kept: grades 5
                // and 6 give IMax = 5. If no class matches, IMax is NaN.
                foreach (var cls in Rows(Dict(tables, "roadClassSpeed")))
                {
                    string name = Str(cls, "class");
                    var g = Rows(grade).FirstOrDefault(r => Str(r, "class") == name);
                    if (g == null) continue;
                    double i = double.NaN;
                    if (Math.Abs(Num(cls, "vtkPlain") - vtk) < 1e-9) i = Num(g, "plain");
                    else if (Math.Abs(Num(cls, "vtkMountain") - vtk) < 1e-9) i = Num(g, "mountain");
                    if (!double.IsNaN(i) && (double.IsNaN(best) || i < best)) best = i;
                }
                v.IMax = best;
            }
            var curve = Dict(Dict(tables, "verticalCurveRadius"), std);
            v.CurveRef = Str(curve, "ref");
            var row = Rows(curve).FirstOrDefault(r => Math.Abs(Num(r, "vtk") - vtk) < 1e-9);
            if (row != null)
            {
                v.CrestLimit  = Num(row, "crestLimit");
                v.CrestNormal = Num(row, "crestNormal");
                v.SagLimit    = Num(row, "sagLimit");
                v.SagNormal   = Num(row, "sagNormal");
                v.LMin        = Num(row, "lMin");
            }
            return v;
        }

        /// <summary>Isc danh nghĩa theo (Vtk, R) – tra dải bán kính trong bảng chuyển tiếp.</summary>
        public double? Superelevation(string std, double vtk, double r)
        {
            // Uses the same band rules as TransitionLength, on the same rows.
            foreach (var row in Rows(Dict(Dict(tables, "transitionLength"), std)))
            {
                if (Math.Abs(Num(row, "vtk") - vtk) > 1e-9) continue;
                double from = Num(row, "rFrom"), to = Num(row, "rTo");
                if (double.IsNaN(from) || r < from - 1e-9) continue;
                if (!double.IsNaN(to) && r >= to - 1e-9) continue;
                double isc = Num(row, "isc");
                return double.IsNaN(isc) || isc <= 0 ? (double?)null : isc;
            }
            return null;
        }

        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        // ---------------- truy cập JSON lỏng ----------------

        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
            => d != null && key != null && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

        /// <summary>
        /// Entries that are not JSON objects are skipped silently.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> t)
        {
            if (t != null && t.TryGetValue("rows", out var v) && v is System.Collections.IEnumerable e)
                return e.OfType<Dictionary<string, object>>();
            return Enumerable.Empty<Dictionary<string, object>>();
        }

        /// <summary>
        /// Non-string values, numbers included, read as null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) ? v as string : null;

        /// <summary>
        /// Missing, null or unconvertible values all become NaN, so callers test with IsNaN instead
        /// of catching exceptions.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null) return double.NaN;
            try { return Convert.ToDouble(v, IC); } catch { return double.NaN; }
        }
    }
}
