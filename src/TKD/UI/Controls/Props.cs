/*
 * Extension methods that append labelled rows to a GroupProperties grid. Each row is an lhProperty
 * placed in a new 25-pixel row at the bottom of gr.GR, with its editor added to the row's Contents
 * grid. Every row shares the static widths col1 and col2 and registers its split grid in Splits,
 * so dragging one splitter resizes all loaded rows. Yes/No choices are stored as the strings "Yes"
 * and "No" in a combo box.
 */
namespace MIVELIA.TKD.UI.Controls
{
    /// <summary>Dựng các dòng thuộc tính cho GroupProperties: mỗi thuộc tính là
    /// một lhProperty với tên bên trái, ô nhập ở cột bên phải, thanh chia kéo được.</summary>
    public static class Props
    {
        /// <summary>
        /// Holds the split grid of every loaded row built here. A row leaves it when unloaded and
        /// comes back with the current widths when loaded again; a drag in any one resizes all.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.Windows.Controls.Grid> Splits =
            new System.Collections.Generic.List<System.Windows.Controls.Grid>();
        /// <summary>
        /// The shared title and editor widths start as equal stars, splitting each row in half.
        /// Being static, they carry over to rows built later in any group.
        /// </summary>
        private static System.Windows.GridLength col1 =
            new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        private static System.Windows.GridLength col2 =
            new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);

        private static lhProperty Row(GroupProperties gr, string title, string tip)
        {
            // Each call adds one row definition, and the new row goes into the last index.
            System.Windows.Controls.Grid g = gr.GR;
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            { Height = new System.Windows.GridLength(25) });
            // Title là thuộc tính thường: gán trước, rồi làm mới DataContext
            // để binding đọc lại.
            lhProperty row = new lhProperty { Title = title };
            row.DataContext = null;
            row.DataContext = row;
            System.Windows.Controls.Grid sp = row.Split;
            // A new row takes the current shared widths so it lines up with the rows already
            // shown.
            sp.ColumnDefinitions[0].Width = col1;
            sp.ColumnDefinitions[2].Width = col2;
            Splits.Add(sp);
            // An unloaded row leaves Splits, so later drags skip its grid.
            row.Unloaded += (s, e) => Splits.Remove(sp);
            row.Loaded += (s, e) =>
            {
                // Loaded also fires on first display, when sp is already registered; this check
                // stops it being added twice. A row coming back picks up any widths changed while
                // it was away.
                if (Splits.Contains(sp)) return;
                sp.ColumnDefinitions[0].Width = col1;
                sp.ColumnDefinitions[2].Width = col2;
                Splits.Add(sp);
            };
            if (!string.IsNullOrEmpty(tip)) row.LbTitle.ToolTip = tip;
            // Kéo thanh chia ở BẤT KỲ dòng nào cũng chia ĐỦ CỘT CỦA TẤT CẢ
            // các dòng.
            row.Splitter.DragDelta += (s, e) =>
            {
                // The dragged grid's widths become the shared values and are copied to every other
                // registered grid; the dragged grid is skipped because it is the source.
                col1 = sp.ColumnDefinitions[0].Width;
                col2 = sp.ColumnDefinitions[2].Width;
                foreach (System.Windows.Controls.Grid o in Splits)
                {
                    if (o == sp) continue;
                    o.ColumnDefinitions[0].Width = col1;
                    o.ColumnDefinitions[2].Width = col2;
                }
            };
            System.Windows.Controls.Grid.SetRow(row, g.RowDefinitions.Count - 1);
            g.Children.Add(row);
            return row;
        }

        /// <summary>Ô văn bản (không hiện nút getdist).</summary>
        public static TextBoxWithGetDist AddText(this GroupProperties gr, string title, string value,
                                                 string tip = null, bool readOnly = false)
        {
            lhProperty row = Row(gr, title, tip);
            TextBoxWithGetDist tb = new TextBoxWithGetDist { Margin = new System.Windows.Thickness(0) };
            // A null value shows as empty text.
            tb.TB.Text = value ?? "";
            tb.TB.IsReadOnly = readOnly;
            // Read-only boxes stay on one line instead of wrapping.
            if (readOnly) tb.TB.TextWrapping = System.Windows.TextWrapping.NoWrap;
            if (!string.IsNullOrEmpty(tip)) tb.ToolTip = tip;
            row.Contents.Children.Add(tb);
            return tb;
        }

        /// <summary>Ô danh sách.</summary>
        public static DarkCombobox AddCombo(this GroupProperties gr, string title, string value,
                                            string tip, bool editable, params string[] values)
        {
            lhProperty row = Row(gr, title, tip);
            DarkCombobox cb = new DarkCombobox { Margin = new System.Windows.Thickness(0) };
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>(values);
            // A current value missing from the choices is appended so it can still be shown; for
            // example, choices A, B with value C give A, B, C. A null or empty value is not added.
            if (!string.IsNullOrEmpty(value) && !list.Contains(value)) list.Add(value);
            cb.CBList.IsEditable = editable;
            cb.CBList.ItemsSource = list;
            cb.Value = value ?? "";
            if (!string.IsNullOrEmpty(tip)) cb.ToolTip = tip;
            row.Contents.Children.Add(cb);
            return cb;
        }

        /// <summary>Ô Yes/No.</summary>
        public static DarkCombobox AddYesNo(this GroupProperties gr, string title, bool value, string tip = null)
        {
            // The Yes/No list is not editable, so only these two strings can be chosen.
            return gr.AddCombo(title, value ? "Yes" : "No", tip, false, "Yes", "No");
        }

        /// <summary>Nút lệnh.</summary>
        public static System.Windows.Controls.Button AddButton(this GroupProperties gr, string title,
                                                               string tip, string label)
        {
            lhProperty row = Row(gr, title, tip);
            System.Windows.Controls.Button b = new System.Windows.Controls.Button
            {
                Content = label,
                Foreground = System.Windows.Media.Brushes.White,
                Background = Ui.Back,
                BorderBrush = null,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            if (!string.IsNullOrEmpty(tip)) b.ToolTip = tip;
            row.Contents.Children.Add(b);
            return b;
        }

        /// <summary>Dòng lưới con.</summary>
        public static System.Windows.Controls.Grid AddGrid(this GroupProperties gr)
        {
            // The nested grid sits in an Auto-height, indented row and is not an lhProperty, so it
            // takes no part in the shared split widths.
            System.Windows.Controls.Grid parent = gr.GR;
            parent.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            { Height = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid
            { Margin = new System.Windows.Thickness(20, 0, 10, 0) };
            System.Windows.Controls.Grid.SetRow(grid, parent.RowDefinitions.Count - 1);
            parent.Children.Add(grid);
            return grid;
        }

        public static bool IsYes(this DarkCombobox c)
        {
            // Matching ignores case, so "yes" counts; any other text, including empty, reads as
            // false.
            return string.Equals(c.Value, "Yes", System.StringComparison.OrdinalIgnoreCase);
        }
        public static void SetYes(this DarkCombobox c, bool v) { c.Value = v ? "Yes" : "No"; }
    }
}
