/*
 * Checks the road-standards table embedded in the plug-in assembly, both through the TKDTIEUCHUAN
 * command and directly through RoadStandards. The command test drives a scripted host. It draws a
 * polyline, turns it into an alignment and picks a standard and a speed. It then places a curve
 * below the limit radius so that the check fires. The other tests parse the embedded JSON and
 * check what it yields: criteria, transition bands, superelevation and vertical limits, including
 * the null or NaN results for a speed that a table lacks.
 */
using System.IO;
using System.Text;
using AcadHost;
using MIVELIA.TKD;
using MIVELIA.TKD.Core;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>The road standards shipped in the plug-in (road-standards.json) and TKDTIEUCHUAN.</summary>
    public class StandardsTests
    {
        /// <summary>
        /// Keys in the order RoadStandards.Standards returns them; the command prompt offers them
        /// under shorter option names.
        /// </summary>
        const string Highway = "TCVN4054-2005", Urban = "TCVN13592-2022";

        /// <summary>
        /// Parses a fresh copy on each call. The resource name must be the assembly's default
        /// namespace plus the file name, or GetManifestResourceStream returns null and the reader
        /// throws.
        /// </summary>
        static RoadStandards Embedded()
        {
            using (Stream s = typeof(TkdPlugin).Assembly.GetManifestResourceStream("MIVELIA.TKD.road-standards.json"))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return RoadStandards.Parse(r.ReadToEnd());
        }

        [Fact]
        public void Tieuchuan_ListsStandardsAndSpeeds_SetsDefaults_ThenSmallRadiusIsReported()
        {
            // Order matters: a new drawing, then the plug-in's commands are registered, then the
            // licence check is unlocked before any TKD command runs.
            Host.NewDrawing();
            Host.Load(typeof(TkdPlugin).Assembly);
            TkdLics.UnlockForTests();
            // Each line answers one prompt. The polyline runs 0,0 to 400,0 to 400,400, and the
            // blank lines end its input. TKDTUYEN then makes it an alignment using the remaining
            // answers.
            Host.Run("PLINE\n0,0\n400,0\n400,400\n\n\n\nTKDTUYEN\nL\n\n0\n0\n");

            // The answers pick the highway standard at 60 km/h and accept setting defaults; the
            // log also records the option lists the prompts offered.
            string log = Host.Run("TKDTIEUCHUAN\nTCVN4054\nV60\nCo\n");
            Assert.Contains("[TCVN4054/TCVN13592/Khong]", log);
            Assert.Contains("[V120/V100/V80/V60/V40/V30/V20]", log);
            Assert.Contains("Vtk 60 km/h: Rmin giới hạn 125 m, thông thường 250 m, không siêu cao 1500 m (Bảng 11); bắt buộc đường cong chuyển tiếp", log);
            // The default radius is the normal radius (250 m) from the line above.
            Assert.Contains("Đặt R/Lct mặc định = 250/50 m", log);
            Assert.DoesNotContain("lỗi", log);

            // A vertex at the corner 400,0 with R = 100. The warning shows that the standard and
            // speed chosen by TKDTIEUCHUAN persist into TKDDINH.
            log = Host.Run("TKDDINH\n400,0\n100\n50\n50\n");
            Assert.Contains("R = 100 m < R min giới hạn 125 m", log);
        }

        [Fact]
        public void EmbeddedFile_GivesCriteriaForEverySpeedOfEachStandard()
        {
            RoadStandards rs = Embedded();
            // Speeds come back in table order. The highway table skips 50 and 70, which
            // SpeedMissingFromTable relies on.
            Assert.Equal(new[] { Highway, Urban }, rs.Standards);
            Assert.Equal(new double[] { 120, 100, 80, 60, 40, 30, 20 }, rs.Speeds(Highway));
            Assert.Equal(new double[] { 100, 80, 70, 60, 50, 40, 30, 20 }, rs.Speeds(Urban));
            foreach (string std in rs.Standards)
            {
                Assert.NotEqual(std, rs.TitleOf(std));
                foreach (double v in rs.Speeds(std))
                {
                    HorizontalCriteria c = rs.Criteria(std, v);
                    // The three radii must rise strictly, since the bands are keyed between them.
                    Assert.True(c.RMinLimit < c.RMinNormal && c.RMinNormal < c.RNoSuperelevation, std + " V" + v);
                    // Every radius from the limit up to "no superelevation" lies in a band with Lct and isc
                    // (a fraction, as the profile band prints it).
                    foreach (double r in new[] { c.RMinLimit, c.RMinNormal, c.RNoSuperelevation - 1 })
                    {
                        Assert.True(rs.TransitionLength(std, v, r) > 0, std + " V" + v + " R" + r);
                        Assert.InRange(rs.Superelevation(std, v, r).Value, 0.02, 0.08);
                    }
                    // Exactly at the no-superelevation radius no band applies, as the bands are
                    // half-open.
                    Assert.Null(rs.TransitionLength(std, v, c.RNoSuperelevation));
                    VerticalCriteria vc = rs.Vertical(std, v);
                    // Summing the six values lets a single NaN fail the assertion.
                    Assert.False(double.IsNaN(vc.IMax + vc.CrestLimit + vc.CrestNormal + vc.SagLimit + vc.SagNormal + vc.LMin), std + " V" + v);
                }
            }
        }

        [Theory]
        [InlineData(80, 274.9, 110.0, 0.08)]
        [InlineData(80, 275, 95.0, 0.07)]        // bands are half-open: R = rTo belongs to the next band
        [InlineData(80, 249, null, null)]        // under the limit radius: no band
        [InlineData(50, 300, null, null)]        // a speed the highway table lacks
        public void TransitionBands_ByRadiusAndSpeed(double vtk, double r, double? l, double? isc)
        {
            // Length and superelevation come from the same band, so both are null together when no
            // band applies.
            RoadStandards rs = Embedded();
            Assert.Equal(l, rs.TransitionLength(Highway, vtk, r));
            Assert.Equal(isc, rs.Superelevation(Highway, vtk, r));
        }

        [Fact]
        public void SpeedMissingFromTable_GivesNoCriteria()
        {
            RoadStandards rs = Embedded();
            // A speed missing from the table gives null criteria and null options. Suggest returns
            // false for 120 on the urban table, whose top speed is 100. Vertical signals absence
            // with NaN fields instead of null.
            Assert.Null(rs.Criteria(Highway, 50));
            Assert.Null(rs.Options(Highway, 50));
            Assert.False(rs.Suggest(Urban, 120, out _, out _));
            Assert.True(double.IsNaN(rs.Vertical(Highway, 50).IMax));
        }

        [Theory]
        [InlineData(Highway, 60, 6, 2500, 1000, 50, true)]    // class IV plain (6 %) and class III mountain (7 %): the smaller
        [InlineData(Highway, 20, 10, 200, 100, 20, false)]    // only class VI mountain
        [InlineData(Urban, 70, 5, 2000, 1500, 60, true)]      // the urban table is by speed
        public void VerticalCriteria_AndTransitionRequirement(string std, double vtk, double iMax, double crest, double sag, double lMin, bool transition)
        {
            RoadStandards rs = Embedded();
            VerticalCriteria v = rs.Vertical(std, vtk);
            Assert.Equal(new[] { iMax, crest, sag, lMin }, new[] { v.IMax, v.CrestLimit, v.SagLimit, v.LMin });
            // Whether a transition curve is required comes from the horizontal criteria, not the
            // vertical ones.
            Assert.Equal(transition, rs.Criteria(std, vtk).TransitionRequired);
        }
    }
}
