/*
 * Expander styled by its XAML; it binds to itself so XAML bindings resolve against its own
 * properties.
 */
using System.Windows.Controls; 

namespace MIVELIA.TKD.UI.Controls
{
    /// <summary>
    /// Interaction logic for ThinExpander.xaml
    /// </summary>
    public partial class ThinExpander : Expander
    {
        public int StrokeOpacity { get; set; }
        public ThinExpander()
        {
            InitializeComponent();
            this.DataContext = this;
        } 
    }
}
