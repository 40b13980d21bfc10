// Stand-in for the AutoCAD API, part Autodesk.Windows: the ribbon types the plug-in's ribbon panel builds.
// Plain classes holding what is set; the console host shows no ribbon, so ComponentManager.Ribbon stays
// null and ItemInitialized is never raised.
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
#pragma warning disable 67
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore 67
        public static RibbonControl Ribbon { get; }
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public class RibbonTabCollection : Collection<RibbonTab> { }
    public class RibbonPanelCollection : Collection<RibbonPanel> { }
    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public enum RibbonSplitButtonListStyle { List = 2 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonCommandItem : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }

    public class RibbonSplitButton : RibbonButton
    {
        public bool IsSplit { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; }
        public RibbonSplitButtonListStyle ListStyle { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
