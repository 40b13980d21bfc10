using System.Windows;
using System.Windows.Controls;

namespace MIVELIA.TKD.UI.Controls
{
    /// <summary>Gốc chung của các control thuộc tính: ô nhập TB, nhãn nút BTN, lưới GR (các
    /// control con gán chúng sau InitializeComponent) và giá trị Value.</summary>
    public class lhControl : UserControl
    {
        /// <summary>
        /// A dependency property, so a binding such as DarkComboBox's Text="{Binding Value}" follows
        /// values set after the DataContext.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(string), typeof(lhControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public TextBox TB { get; set; }
        public Label BTN { get; set; }
        public Grid GR { get; set; }
    }
}
