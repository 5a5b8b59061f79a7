/*
 * Checks the sample workbooks that example_Excel writes by reading them back with NPOI's
 * WorkbookFactory. It covers the xlsx and xls formats, the info rows, the column headers and the
 * data values. A second test calls WriteExcel_xlsx after Write_to_xlsx on one instance. It runs
 * inside a temporary current folder and restores the original folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using WindPro_WR3_DataLog_DL.backup;
using Xunit;

namespace WindPro_WR3_DataLog_DL.Tests
{
    // One class for both formats: example_Excel keeps its workbook in a static field.
    public class ExampleExcelTests
    {
        [Theory]
        [InlineData("xlsx")]
        [InlineData("xls")]
        public void WritesTheSampleWorkbook(string extension)
        {
            // A Guid name keeps parallel runs apart, and the finally block deletes the file even
            // when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + extension);
            try
            {
                example_Excel excel = new example_Excel();
                if (extension == "xlsx")
                {
                    excel.Write_to_xlsx(path);
                }
                else
                {
                    excel.Write_to_xls(path);
                }

                ISheet sheet;
                using (FileStream stream = File.OpenRead(path))
                {
                    sheet = WorkbookFactory.Create(stream).GetSheet("WR3PR_210201093308-B");
                }
                Assert.Equal("Start Time", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("2021/1/20 13:15", sheet.GetRow(0).GetCell(1).StringCellValue);
                Assert.Equal("WR3PRX SN", sheet.GetRow(6).GetCell(0).StringCellValue);
                Assert.Equal("2111AB1102", sheet.GetRow(6).GetCell(1).StringCellValue);

                // Row indexes are zero-based: row 9 holds the column names and data starts at row
                // 10.
                IRow header = sheet.GetRow(9);
                Assert.Equal(new[] { "Date", "Time", "Wind Speed", "Temperature", "Atmospheric Pressure" },
                    new[] { 0, 1, 2, 3, 4 }.Select(i => header.GetCell(i).StringCellValue));

                IRow first = sheet.GetRow(10);
                // DateCellValue turns the cell's numeric date serial into a DateTime, so the time
                // is compared to the second.
                Assert.Equal(new DateTime(2021, 1, 20, 13, 15, 10), first.GetCell(0).DateCellValue);
                Assert.Equal(20.1, first.GetCell(2).NumericCellValue);
                Assert.Equal(30.2, first.GetCell(3).NumericCellValue);
                Assert.Equal(1012, first.GetCell(4).NumericCellValue);
                // Row 19 is the tenth data row, one second per row after 13:15:10, so it must read
                // 13:15:19.
                Assert.Equal(new DateTime(2021, 1, 20, 13, 15, 19), sheet.GetRow(19).GetCell(1).DateCellValue);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WritesTheFixedSampleAfterTheXlsxSample()
        {
            // WriteExcel_xlsx writes to a fixed Windows path, which Mono treats as a file name in
            // the current folder.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Changing the current directory affects the whole process, so the old value is kept
            // and restored in finally.
            string current = Environment.CurrentDirectory;
            Directory.CreateDirectory(folder);
            try
            {
                Environment.CurrentDirectory = folder;
                example_Excel excel = new example_Excel();
                excel.Write_to_xlsx(Path.Combine(folder, "first.xlsx"));
                excel.WriteExcel_xlsx();

                ICell speed;
                // Single fails when no file or more than one file ends in -B.xlsx. first.xlsx
                // never matches the pattern.
                using (FileStream stream = File.OpenRead(Directory.GetFiles(folder, "*-B.xlsx").Single()))
                {
                    speed = WorkbookFactory.Create(stream).GetSheet("WR3PR_210201093308-B").GetRow(10).GetCell(3);
                }
                Assert.Equal(20.1, speed.NumericCellValue);
                // A General format means the cell carries no custom number format, only the plain
                // value 20.1.
                Assert.Equal("General", speed.CellStyle.GetDataFormatString());
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }
    }
}
