/*
 * Declares shared enums and plain structs grouped by namespace: CAD host kinds, spreadsheet cell
 * value types, decimal separators and alignments, two structs made only of pointer-sized and
 * integer fields, and how often to check for updates.
 */
using System;

namespace MIVELIA.CadHost
{
    public enum CadKind { AutoCAD, ZWCAD, VinaCAD, GstarCAD, Other }
}

namespace MIVELIA.ExcelTable
{
    public enum XlType { Empty, Number, String, DateTime, Boolean, Error }
    /// <summary>
    /// Unknown is the first member, so a default DecimalSep value reads as Unknown.
    /// </summary>
    public enum DecimalSep { Unknown, Dot, Comma }
    public enum XlHAlign { General, Left, Center, Right, Fill, Justify, CenterAcrossSelection, Distributed }
    public enum XlVAlign { Bottom, Center, Top, Justify, Distributed }
    public enum CellHAlign { General, Left, Center, Right }
    public enum CellVAlign { Top, Center, Bottom }
}

namespace MIVELIA.License.Client.ManagedWrapper
{
    /// <summary>
    /// Every field is an IntPtr, so copying the struct copies the pointer values, not whatever they
    /// address.
    /// </summary>
    public struct NativeAppInfor
    {
        public IntPtr AppName;
        public IntPtr Kpath;
        public IntPtr Caption;
        public IntPtr Url;
        public IntPtr SubUrl;
    }

    public struct NativeOfflineUser
    {
        public IntPtr MachineId;
        public IntPtr Hdds;
        public IntPtr Name;
        public int Ry;
        public int Rm;
        public int Rd;
        public int Y;
        public int M;
        public int D;
    }
}

namespace MIVELIA.Updater
{
    public enum UpdateCheckFrequency { Always, Daily, Weekly, Monthly, Yearly, OnDemand, Never }
}
