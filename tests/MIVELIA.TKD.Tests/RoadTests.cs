using System.Linq;
using MIVELIA.Road;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    public class RoadTests
    {
        [Fact]
        public void Build_ThreePisWithR100_GivesOneCircularCurveOfRadius100()
        {
            var r = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(200, 0, 100), new DesignPI(200, 200) });

            Assert.False(r.HasErrors);
            var c = Assert.Single(r.Curves);
            Assert.True(c.Valid);
            Assert.Equal(100, c.R, 9);
            Assert.Equal(100, c.T1, 6);   // α = 90°: T = R·tan(45°)
            var arc = Assert.Single(r.Path.Segs, s => s.IsArc);
            Assert.Equal(100, arc.Radius, 6);
            Assert.Equal(200 + 50 * System.Math.PI, r.Path.Length, 6);
        }
    }
}
