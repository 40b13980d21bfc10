/*
 * Combo-box control built on lhControl for property rows. The constructor hides the remove,
 * distance and button parts and collapses the second grid column. It then assigns its own text
 * box, button and grid to TB, BTN and GR and binds to itself. CBList exposes the inner ComboBox so
 * Props.AddCombo can fill its items.
 */
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Input; 
using Application = System.Windows.Application;

namespace MIVELIA.TKD.UI.Controls
{
    public partial class DarkCombobox : lhControl
    {
        public ComboBox CBList { get { return mCBList; } }
        public DarkCombobox()
        {
            InitializeComponent();
            bRemoveIn.Visibility = Visibility.Hidden;
            // A zero width keeps the hidden column from taking space next to the list.
            grMain.ColumnDefinitions[1].Width = new GridLength(0);
            bDist.Visibility = Visibility.Hidden;
            mBTN.Visibility = Visibility.Hidden;
            this.TB = mTB; 
            this.BTN = mBTN;
            this.GR = grMain;
            this.DataContext = this;
        }
        private void bRemove_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        { } 
        private void mBTN_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {  
        }
        private void DCB_Loaded(object sender, RoutedEventArgs e)
        { }

        private void CBList_TextChanged(object sender, TextChangedEventArgs e)
        { 
        }
    }
}
