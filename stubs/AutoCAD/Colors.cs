// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.Colors: colours by AutoCAD colour index. The plug-in
// only gives layers a colour and never reads one back, so a Color here keeps nothing.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public sealed class Color
    {
        Color() { }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color();
    }
}
