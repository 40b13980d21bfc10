using System;
using System.IO;
using MIVELIA.ExcelTable;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    public class ExcelTests
    {
        [Fact]
        public void XlsxReader_ReadsBackWhatXlsxWriterWrote()
        {
            string path = Path.Combine(Path.GetTempPath(), "xlsx-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var m = new TableModel(4, 3);
            m.SetCell(0, 0, " Cao độ ", null);
            m.SetCell(0, 1, 12.5, null);
            m.SetFormula(1, 0, "B1*2", 25.0, null);
            m.SetFormula(1, 1, "A1&\"x\"", " Cao độ x", null);
            try
            {
                XlsxWriter.Write(new[] { new XlsxSheet { Model = m } }, path);
                using (var book = new XlsxReader(path))
                {
                    Assert.Equal(new[] { "MIVELIA" }, book.Sheets);
                    Assert.True(book.HasSheet("MIVELIA"));
                    Assert.False(book.HasSheet("So do TD"));

                    // As SurveyBook reads it: the result stops at the last cell with a value.
                    XlSheet s = book.Read("MIVELIA", 1, 1, 20000, 12);
                    Assert.Equal(2, s.Rows);
                    Assert.Equal(2, s.Cols);
                    Assert.Equal(" Cao độ ", s.Value(0, 0));
                    Assert.Equal(12.5, s.Value(0, 1));
                    Assert.Equal(25.0, s.Value(1, 0));
                    Assert.Equal(" Cao độ x", s.Value(1, 1));

                    // Row 0 / column 0 of the result is the first row / column asked for.
                    XlSheet b2 = book.Read("MIVELIA", 2, 2, 1, 1);
                    Assert.Equal(" Cao độ x", b2.Value(0, 0));
                    Assert.Equal(1, b2.Rows);
                }
            }
            finally { File.Delete(path); }
        }
    }
}
