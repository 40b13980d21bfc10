/*
 * Builds the band templates for profile and cross-section drawings and defines the per-stake row
 * used by the exporters. Every template method builds new objects on each call. Because of this,
 * RoadFull can change the list it gets from RoadDefault without affecting later calls. ByKey turns
 * a free-form key into one of the three templates. ProfileRow holds one stake's station,
 * distances, coordinates and elevations, with cut/fill derived from the two elevations.
 */
using System;
using System.Collections.Generic;

namespace MIVELIA.TKD.Core
{
    public static class RoadBandSets
    {
        /// <summary>
        /// Shorthand constructor for one band. Color defaults to 256 and Visible to true. Callers
        /// that hide a band pass 256 explicitly only so they can reach the visible argument.
        /// </summary>
        private static RoadBandDef B(string id, string title, string kind, double h,
                                     string value, string layer, int color = 256, bool visible = true)
        { return new RoadBandDef {Id=id, Title=title, Kind=kind, HeightMm=h, Value=value, Layer=layer, Color=color, Visible=visible}; }

        /// <summary>
        /// Eleven bands; HeightMm is each band's height in millimetres. The last three (cut,
        /// vcurve, superelev) are built hidden, so the default sheet shows eight bands.
        /// </summary>
        public static RoadBandSet RoadDefault()
        {
            return new RoadBandSet
            {
                Id = "td-mac-dinh", Name = "TD đường ô tô (mặc định)", Profile = "road",
                TitleWidthMm = 50, TextMm = 2,
                Bands = new List<RoadBandDef>
                {
                    B("grade",    "Độ dốc dọc thiết kế",           "slope",   10, "grade",   "ENTTDTHIETKE"),
                    B("design",   "Cao độ thiết kế",               "node",    15, "design",  "ENTTDTHIETKE"),
                    B("ground",   "Cao độ tự nhiên",               "node",    15, "ground",  "ENTTDTUNHIEN"),
                    B("dist",     "Khoảng cách lẻ",                "segment", 10, "dist",    "ENTTDTUNHIEN"),
                    B("station",  "Khoảng cách cộng dồn",          "node",    15, "station", "ENTTDTUNHIEN"),
                    B("name",     "Tên cọc",                       "name",    10, "name",    "TEXTTENCOC"),
                    B("chainage", "Lý trình",                      "chainage",10, "chainage","ENTKHIEULT"),
                    B("plan",     "Đường thẳng, đường cong",       "alignment",15,"plan",    "PLINETHANGCONG"),
                    B("cut",      "Chiều cao đào (-) / đắp (+)",   "node",    15, "cut",     "ENTTDTHIETKE", 256, false),
                    B("vcurve",   "Đường cong đứng",               "vcurve",  15, "vcurve",  "ENTTDTHIETKE", 256, false),
                    B("superelev","Siêu cao",                      "superelev",10,"superelev","ENTTDTHIETKE", 256, false),
                }
            };
        }

        /// <summary>
        /// Takes a fresh default set, renames it and turns on all eleven bands. Only the returned
        /// copy is changed.
        /// </summary>
        public static RoadBandSet RoadFull()
        {
            var s = RoadDefault();
            s.Id = "td-day-du"; s.Name = "TD đường ô tô (đầy đủ)";
            foreach (var b in s.Bands) b.Visible = true;
            return s;
        }

        /// <summary>
        /// Cross-section template with five bands. Ids carry a "tn." prefix, and only the offset
        /// band starts hidden.
        /// </summary>
        public static RoadBandSet CrossDefault()
        {
            return new RoadBandSet
            {
                Id = "tn-mac-dinh", Name = "TN mặc định", Profile = "cross",
                TitleWidthMm = 60, TextMm = 2,
                Bands = new List<RoadBandDef>
                {
                    B("tn.design",    "Cao độ thiết kế",            "node",    10, "design",    "ENTTNTHIETKE"),
                    B("tn.designDist","Khoảng cách lẻ thiết kế",    "segment", 10, "designDist", "ENTTNTHIETKE"),
                    B("tn.ground",    "Cao độ tự nhiên",            "node",    10, "ground",    "ENTTNTUNHIEN"),
                    B("tn.dist",      "Khoảng cách mia",            "segment", 10, "dist",      "ENTTNTUNHIEN"),
                    B("tn.offset",    "Khoảng cách tới tim",        "node",    10, "offset",    "ENTTNTUNHIEN", 256, false),
                }
            };
        }

        /// <summary>
        /// The key is normalised before matching: null becomes "", then it is trimmed and
        /// lower-cased invariantly. So " FULL " matches "full" and returns RoadFull. Every key
        /// outside the listed aliases, including "default", falls to RoadDefault.
        /// </summary>
        public static RoadBandSet ByKey(string key)
        {
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "full": case "daydu": case "td-day-du": return RoadFull();
                case "cross": case "tn": case "tn-mac-dinh": return CrossDefault();
                default: return RoadDefault();
            }
        }
    }

    /// <summary>Dòng cọc của trắc dọc — tổng hợp mọi giá trị cần xuất ra file.</summary>
    public sealed class ProfileRow
    {
        /// <summary>
        /// Station is absolute, Dist is measured from the previous stake and Cum from the first
        /// stake. Direction is an angle in radians, which RoadExport.Azimuth converts.
        /// </summary>
        public string Name; public double Station, Dist, Cum, X, Y, Direction;
        /// <summary>
        /// NaN marks a missing elevation, and CutFill then yields NaN too. Positive values mean
        /// fill, with design above ground: design 12.5 and ground 11.0 give +1.5.
        /// </summary>
        public double ZGround = Double.NaN; public double ZDesign = Double.NaN;
        public double CutFill { get { return ZDesign - ZGround; } }
    }
}
