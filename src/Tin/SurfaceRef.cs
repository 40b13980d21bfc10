namespace MIVELIA.Tin {
    /// <summary>Bề mặt một vế của phép trừ khối lượng: mặt lưới TIN hoặc mặt phẳng z = z0 + gx·(x − xc) + gy·(y − yc).
    /// Cao độ trả về là tại cao độ thực, không phụ thuộc gốc toạ độ.</summary>

    public sealed class SurfaceRef {
        public TinSurface Tin;
        public double Z0, Gx, Gy, Xc, Yc;
        public bool IsPlane => Tin == null;
        public static SurfaceRef Of(TinSurface t) => new SurfaceRef { Tin = t };
        public static SurfaceRef Plane(double z0, double gx, double gy, double xc, double yc) =>
            new SurfaceRef { Z0 = z0, Gx = gx, Gy = gy, Xc = xc, Yc = yc };
        /// <summary>
        /// A plane has a height at every point, so only the TIN branch can return null. Heights are
        /// absolute for both kinds.
        /// </summary>
        public double? GetZ(double x, double y) =>
            IsPlane ? Z0 + Gx * (x - Xc) + Gy * (y - Yc) : Tin.GetZ(x, y);
    }
}
