/*
 * One property row: exposes its XAML title label, splitter, split grid and content grid for Props
 * to wire up. It binds to itself so bindings can read Title and Shortcut.
 */
using System.Windows.Controls;

namespace MIVELIA.TKD.UI.Controls
{
    public partial class lhProperty : lhControl
    {
        public GridSplitter Splitter { get { return _Splitter; } }
        public Grid Contents { get { return grContent; } }
        public Grid Split { get { return grSplit; } }
        public Label LbTitle { get { return lbTitle; } }

        public string Title { get; set; }
        public string Shortcut { get; set; }

        public lhProperty()
        {
            InitializeComponent();
            this.DataContext = this;
        }
    }
}
