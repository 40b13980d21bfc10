// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.Colors: colours by AutoCAD colour index.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public sealed class Color
    {
        Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex);
    }
}
