/*
 * Builds a sample logger report with NPOI. The sheet gets label and value pairs in rows 0 to 6,
 * column headers in row 9, and ten sample rows (10 to 19) whose timestamps are one second apart
 * and whose readings are fixed. WriteExcel_xlsx builds it in the static XSSF workbook and saves it
 * to a fixed folder under a timestamped name. Write_to_xlsx and Write_to_xls put a new XSSF or
 * HSSF workbook into the shared static Iworkbook and then call WriteExcel, which saves to the
 * given path. After saving, each path removes the sheet and creates an empty one with the same
 * name. The workbooks are static and shared by every instance, while the sheet and row fields
 * belong to each instance.
 */
using System;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.IO;


using NPOI.HSSF.UserModel;
using NPOI.SS.Util;

namespace WindPro_WR3_DataLog_DL.backup
{
    partial class example_Excel
    {

        /// <summary>
        /// Static, so every instance shares it. WriteExcel_xlsx replaces it on each call, and
        /// SheetClear empties it afterwards.
        /// </summary>
        static XSSFWorkbook workbookXSS;
        XSSFSheet InfoSheetXSS;
        /// <summary>
        /// A scratch reference that is pointed at each row in turn before its cells are written.
        /// </summary>
        XSSFRow SheetRowXSS;

        /// <summary>
        /// Set only by Write_to_xlsx or Write_to_xls. WriteExcel dereferences it, so one of those
        /// must run first.
        /// </summary>
        static IWorkbook Iworkbook;
        ISheet InfoSheetHSS;
        IRow SheetRowHSS;

        /// <summary>
        /// Starts from a new workbook on each call, so nothing from an earlier run carries over
        /// into the saved file.
        /// </summary>
        public void WriteExcel_xlsx()
        {
            // excel xlsx 格式在Winfows Mac File格式類似，會壓縮檔案
            // Nuget parage : Install-Package NPOI

            workbookXSS = new XSSFWorkbook();    //workbook建置，管理整個Excel Woekbook

            #region Create_Sheet
            workbookXSS.CreateSheet("WR3PR_210201093308-B");
            // The lookup uses the same literal sheet name as the line above. The two must stay
            // identical.
            InfoSheetXSS = (XSSFSheet)workbookXSS.GetSheet("WR3PR_210201093308-B");

            // Each style is added to this workbook and can only be used on its cells. Each of the
            // three gets its own number format below.
            XSSFCellStyle flonCellStyle = (XSSFCellStyle)workbookXSS.CreateCellStyle();      //時間格式，包含日期
            XSSFCellStyle fDate = (XSSFCellStyle)workbookXSS.CreateCellStyle();           //日期格式
            XSSFCellStyle fTime = (XSSFCellStyle)workbookXSS.CreateCellStyle();           //時間格式

            flonCellStyle.SetDataFormat(workbookXSS.GetCreationHelper().CreateDataFormat().GetFormat("yyyy/MM/dd HH:mm:ss"));
            fDate.SetDataFormat(workbookXSS.GetCreationHelper().CreateDataFormat().GetFormat("yyyy/MM/dd"));
            fTime.SetDataFormat(workbookXSS.GetCreationHelper().CreateDataFormat().GetFormat("HH:mm:ss"));
            #endregion
            #region Create_Excel_Row / Column


            // Creates rows 0 to 99, each with cells 0 to 5, ahead of time, because the later
            // GetRow and GetCell calls assume these already exist. Writing beyond row 99 or column
            // 5 would need more rows or cells created first.
            for (int i = 0; i < 100; i++)
            {
                InfoSheetXSS.CreateRow(i);
                SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(i);
                SheetRowXSS.CreateCell(0);
                SheetRowXSS.CreateCell(1);
                SheetRowXSS.CreateCell(2);
                SheetRowXSS.CreateCell(3);
                SheetRowXSS.CreateCell(4);
                SheetRowXSS.CreateCell(5);
            }

            //Colmn Width Setting
            InfoSheetXSS.SetColumnWidth(0, (int)(12.5 * 512));
            InfoSheetXSS.SetColumnWidth(1, (int)(7.5 * 512));
            InfoSheetXSS.SetColumnWidth(2, 5 * 512);
            InfoSheetXSS.SetColumnWidth(3, 6 * 512);
            InfoSheetXSS.SetColumnWidth(4, 6 * 512);
            InfoSheetXSS.SetColumnWidth(5, 11 * 512);

            #endregion


            #region DataWrite---

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(0);
            SheetRowXSS.GetCell(0).SetCellValue("Start Time");
            // Stored as text, so Excel does not treat this value as a date.
            SheetRowXSS.GetCell(1).SetCellValue("2021/1/20 13:15");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(1);
            SheetRowXSS.GetCell(0).SetCellValue("Logging Interval");
            SheetRowXSS.GetCell(1).SetCellValue("5 Seconds");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(2);
            SheetRowXSS.GetCell(0).SetCellValue("Wind SpeedUnit");
            SheetRowXSS.GetCell(1).SetCellValue("deg C");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(3);
            SheetRowXSS.GetCell(0).SetCellValue("Atmospheric PressureUnit");
            SheetRowXSS.GetCell(1).SetCellValue("hPa");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(4);
            SheetRowXSS.GetCell(0).SetCellValue("Sensor Address");
            SheetRowXSS.GetCell(1).SetCellValue("1");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(5);
            SheetRowXSS.GetCell(0).SetCellValue("WR3PTX SN");
            SheetRowXSS.GetCell(1).SetCellValue("2111AA1102");

            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(6);
            SheetRowXSS.GetCell(0).SetCellValue("WR3PRX SN");
            SheetRowXSS.GetCell(1).SetCellValue("2111AB1102");

            //以下、データヘッダー
            SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(9);
            SheetRowXSS.GetCell(0).SetCellValue("yyyy/MM/dd HH:mm:ss");
            SheetRowXSS.GetCell(1).SetCellValue("yyyy/MM/dd");
            SheetRowXSS.GetCell(2).SetCellValue("HH:mm:ss");
            SheetRowXSS.GetCell(3).SetCellValue("Wind Speed");
            SheetRowXSS.GetCell(4).SetCellValue("Temperature");
            SheetRowXSS.GetCell(5).SetCellValue("Atmospheric Pressure");

            //日付等書式
            IDataFormat format = workbookXSS.CreateDataFormat();
            // i is both the row index and the seconds offset: row 10 holds 13:15:10 and row 19
            // holds 13:15:19.
            for (int i = 10; i < 20; i++)
            {
                SheetRowXSS = (XSSFRow)InfoSheetXSS.GetRow(i);

                SheetRowXSS.GetCell(0).CellStyle.DataFormat = format.GetFormat("DD/MM/YY HH:mm");
                SheetRowXSS.GetCell(1).CellStyle.DataFormat = format.GetFormat("yyyyMMdd");
                SheetRowXSS.GetCell(2).CellStyle.DataFormat = format.GetFormat("HH:mm:ss");

                // DateTime.Parse reads the literal using the current culture's conventions.
                DateTime dTime = DateTime.Parse("2021/1/20 13:15:00").AddSeconds(i);
                // A DateTime is stored as an Excel serial number, so without a date style it would
                // show as a plain decimal.
                SheetRowXSS.GetCell(0).SetCellValue(dTime);
                SheetRowXSS.GetCell(1).SetCellValue(dTime);
                SheetRowXSS.GetCell(2).SetCellValue(dTime);
                SheetRowXSS.GetCell(3).SetCellValue(20.1);
                SheetRowXSS.GetCell(4).SetCellValue(30.2);
                SheetRowXSS.GetCell(5).SetCellValue(1012);

                // Gives the first three columns their own styles. Columns 3 to 5 keep the default
                // style.
                SheetRowXSS.GetCell(0).CellStyle = flonCellStyle;
                SheetRowXSS.GetCell(1).CellStyle = fDate;
                SheetRowXSS.GetCell(2).CellStyle = fTime;

            }
            // The format lines above reach the default style, because the cells have no style of
            // their own yet. It goes back to General so the numbers show as numbers.
            workbookXSS.GetCellStyleAt(0).DataFormat = 0;
            #endregion
            // The name is the current time as yyMMddHHmmss followed by "-B.xlsx". FileMode.Create
            // overwrites a file with the same name, so two saves in the same second keep only the
            // later one.
            FileStream outXSS = new FileStream(@"D:\Desktop\210129082918\" + DateTime.Now.ToString("yyMMddHHmmss") + "-B.xlsx", FileMode.Create);
            workbookXSS.Write(outXSS, false);
            // Excel sheet 內容清除
            SheetClear();
        }

        /// <summary>
        /// Puts a new XSSF (.xlsx) workbook into the shared Iworkbook on each call, so WriteExcel
        /// always starts with no sheets.
        /// </summary>
        public void Write_to_xlsx(string path)
        {
            Iworkbook = new XSSFWorkbook();    //workbook建置，管理整個Excel Woekbook
            WriteExcel(path);  // 輸出excel檔案
        }
        /// <summary>
        /// Same as Write_to_xlsx, but uses the legacy binary .xls format. That format is limited to
        /// 65,536 rows and 256 columns, which this sheet stays well within.
        /// </summary>
        public void Write_to_xls(string path)
        {
            Iworkbook = new HSSFWorkbook();
            WriteExcel(path);  // 輸出excel檔案
        }

        /// <summary>
        /// ext is used as the full output file path.
        /// </summary>
        public void WriteExcel(string ext)
        {
            #region Create_Sheet
            // Relies on the new, sheet-less workbook from Write_to_xlsx or Write_to_xls, so this
            // sheet lands at index 0, the index that is removed after saving.
            Iworkbook.CreateSheet("WR3PR_210201093308-B");
            InfoSheetHSS = Iworkbook.GetSheet("WR3PR_210201093308-B");

            ICellStyle flonCellStyle = Iworkbook.CreateCellStyle();      //時間格式，包含日期
            ICellStyle fDate = Iworkbook.CreateCellStyle();         //日期格式
            ICellStyle fTime = Iworkbook.CreateCellStyle();         //時間格式
            ICellStyle fDeci = Iworkbook.CreateCellStyle();         //實數格式（小數點一位）
            ICellStyle fInt = Iworkbook.CreateCellStyle();          //整數格式

            ICreationHelper createHelper = Iworkbook.GetCreationHelper();
            // Excel reads MM after HH as minutes, so column 0 shows day/month/two-digit year and
            // then hour:minute without seconds. The one-second steps only show in column 1.
            flonCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("DD/MM/YY HH:MM");
            fDate.DataFormat = createHelper.CreateDataFormat().GetFormat("yyyy/MM/dd");
            fTime.DataFormat = createHelper.CreateDataFormat().GetFormat("HH:mm:ss");
            // One decimal place, so 20.1 and 30.2 display exactly as written. The "0" format below
            // shows 1012 as a whole number.
            fDeci.DataFormat = createHelper.CreateDataFormat().GetFormat("0.0");
            fInt.DataFormat = createHelper.CreateDataFormat().GetFormat("0");


            // Creates the same 100-row by 6-cell grid as the xlsx path, because every GetRow and
            // GetCell below depends on it.
            for (int i = 0; i < 100; i++)
            {
                InfoSheetHSS.CreateRow(i);
                SheetRowHSS = InfoSheetHSS.GetRow(i);
                SheetRowHSS.CreateCell(0);
                SheetRowHSS.CreateCell(1);
                SheetRowHSS.CreateCell(2);
                SheetRowHSS.CreateCell(3);
                SheetRowHSS.CreateCell(4);
                SheetRowHSS.CreateCell(5);
            }

            //Colmn Width Setting
            InfoSheetHSS.SetColumnWidth(0, (int)(12.5 * 512));
            InfoSheetHSS.SetColumnWidth(1, (int)(7.5 * 512));
            InfoSheetHSS.SetColumnWidth(2, 5 * 512);
            InfoSheetHSS.SetColumnWidth(3, 6 * 512);
            InfoSheetHSS.SetColumnWidth(4, 6 * 512);
            InfoSheetHSS.SetColumnWidth(5, 11 * 512);

            #endregion
            #region DataWrite---

            SheetRowHSS = InfoSheetHSS.GetRow(0);
            SheetRowHSS.GetCell(0).SetCellValue("Start Time");
            SheetRowHSS.GetCell(1).SetCellValue("2021/1/20 13:15");

            SheetRowHSS = InfoSheetHSS.GetRow(1);
            SheetRowHSS.GetCell(0).SetCellValue("Logging Interval");
            SheetRowHSS.GetCell(1).SetCellValue("5 Seconds");

            SheetRowHSS = InfoSheetHSS.GetRow(2);
            SheetRowHSS.GetCell(0).SetCellValue("Wind SpeedUnit");
            SheetRowHSS.GetCell(1).SetCellValue("deg C");

            SheetRowHSS = InfoSheetHSS.GetRow(3);
            SheetRowHSS.GetCell(0).SetCellValue("Atmospheric PressureUnit");
            SheetRowHSS.GetCell(1).SetCellValue("hPa");

            SheetRowHSS = InfoSheetHSS.GetRow(4);
            SheetRowHSS.GetCell(0).SetCellValue("Sensor Address");
            SheetRowHSS.GetCell(1).SetCellValue("1");

            SheetRowHSS = InfoSheetHSS.GetRow(5);
            SheetRowHSS.GetCell(0).SetCellValue("WR3PTX SN");
            SheetRowHSS.GetCell(1).SetCellValue("2111AA1102");

            SheetRowHSS = InfoSheetHSS.GetRow(6);
            SheetRowHSS.GetCell(0).SetCellValue("WR3PRX SN");
            SheetRowHSS.GetCell(1).SetCellValue("2111AB1102");

            //以下、データヘッダー
            SheetRowHSS = InfoSheetHSS.GetRow(9);
            // This table has five columns. Cell 5 is created and sized but stays empty.
            SheetRowHSS.GetCell(0).SetCellValue("Date");
            SheetRowHSS.GetCell(1).SetCellValue("Time");
            SheetRowHSS.GetCell(2).SetCellValue("Wind Speed");
            SheetRowHSS.GetCell(3).SetCellValue("Temperature");
            SheetRowHSS.GetCell(4).SetCellValue("Atmospheric Pressure");

            for (int i = 10; i < 20; i++)
            {
                SheetRowHSS = InfoSheetHSS.GetRow(i);

                DateTime dTime = DateTime.Parse("2021/1/20 13:15:00").AddSeconds(i);
                // Both cells hold the same DateTime and differ only in style: column 0 shows date
                // and minutes, column 1 shows hour:minute:second.
                SheetRowHSS.GetCell(0).SetCellValue(dTime);
                SheetRowHSS.GetCell(1).SetCellValue(dTime);
                SheetRowHSS.GetCell(2).SetCellValue(20.1);
                SheetRowHSS.GetCell(3).SetCellValue(30.2);
                SheetRowHSS.GetCell(4).SetCellValue(1012);

                SheetRowHSS.GetCell(0).CellStyle = flonCellStyle;
                SheetRowHSS.GetCell(1).CellStyle = fTime;
                SheetRowHSS.GetCell(2).CellStyle = fDeci;
                SheetRowHSS.GetCell(3).CellStyle = fDeci;
                SheetRowHSS.GetCell(4).CellStyle = fInt;

            }
            #endregion
            // FileMode.Create overwrites any existing file at this path.
            FileStream outXSS = new FileStream(ext, FileMode.Create);
            Iworkbook.Write(outXSS, false);

            //  あと処理に備えてSheet 内容削除
            Iworkbook.RemoveSheetAt(0);
            Iworkbook.CreateSheet("WR3PR_210201093308-B");
            InfoSheetHSS = Iworkbook.GetSheet("WR3PR_210201093308-B");
        }

        /// <summary>
        /// Empties both workbooks. Iworkbook is left alone until Write_to_xlsx or Write_to_xls has
        /// set it.
        /// </summary>
        private void SheetClear()
        {
            // Expects workbookXSS to exist and hold a sheet at index 0. WriteExcel_xlsx, its
            // caller, guarantees both before it calls this.
            workbookXSS.RemoveSheetAt(0);
            workbookXSS.CreateSheet("WR3PR_210201093308-B");
            InfoSheetXSS = (XSSFSheet)workbookXSS.GetSheet("WR3PR_210201093308-B");

            if (Iworkbook == null) return;
            Iworkbook.RemoveSheetAt(0);
            Iworkbook.CreateSheet("WR3PR_210201093308-B");
            InfoSheetHSS = Iworkbook.GetSheet("WR3PR_210201093308-B");
        }



    }

}
