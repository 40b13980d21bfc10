using System.Windows;
using System.Windows.Controls;

namespace MIVELIA.TKD.UI.Controls
{
    /// <summary>Nhóm thuộc tính: lưới GR nhận các dòng do Props thêm vào.</summary>
    public class GroupProperties : lhControl
    {
        public GroupProperties()
        {
            GR = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            Content = GR;
        }
    }
}
