/*
 * Button whose look comes only from its XAML, loaded by InitializeComponent.
 */
using System.Windows.Controls; 

namespace MIVELIA.TKD.UI.Controls
{
    public partial class DarkButton : Button
    {
        public DarkButton()
        { 
            InitializeComponent(); 
        }
    }
}
