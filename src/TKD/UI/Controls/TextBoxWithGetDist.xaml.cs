/*
 * Text box control on lhControl whose side button stays hidden until ShowBDist reveals it with a
 * label. Clicking that button raises Picked.
 */
using System;
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Input;

namespace MIVELIA.TKD.UI.Controls
{
    public partial class TextBoxWithGetDist : lhControl
    {
        public string Value1 { get; set; }

        public TextBoxWithGetDist()
        {
            InitializeComponent();
            this.TB = this.mTB;
            this.BTN = this.mBTN;
            this.GR = this.gbMain;
            bDist.Visibility = Visibility.Hidden;
            mBTN.Visibility = Visibility.Hidden;
            mBTN2.Visibility = Visibility.Hidden;
            // Columns 1 to 3 start at zero width so the text box fills the row; ShowBDist reopens
            // only column 2, at 25 pixels.
            gbMain.ColumnDefinitions[1].Width = new GridLength(0);
            gbMain.ColumnDefinitions[2].Width = new GridLength(0);
            gbMain.ColumnDefinitions[3].Width = new GridLength(0);
            // Value is updated on every text change, so it always matches what is typed.
            TB.TextChanged += (s, e) => { this.Value = TB.Text; };
            this.DataContext = this;
        }

        public event Action Picked;

        public void ShowBDist(string label, string tip = null)
        {
            bDist.Visibility = Visibility.Visible;
            mBTN.Visibility = Visibility.Visible;
            mBTN.Content = label;
            if (tip != null) mBTN.ToolTip = tip;
            gbMain.ColumnDefinitions[2].Width = new GridLength(25);
        }
        /// <summary>
        /// Picked is raised only if something has subscribed; otherwise the click does nothing.
        /// </summary>
        private void Button_Click(object sender, MouseButtonEventArgs e)
        {
            Picked?.Invoke();
        }
    }
}
