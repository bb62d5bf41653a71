using System.Data;
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace VeldaTro.Scotland.Library
{
    public class ProgramSettings
    {
        // The spreadsheet program to open workbooks with; empty for the one the file type is
        // associated with.
        public string StrExcelProgram { get; set; }
    }

    public class OpenXMLHandling
    {
        // Writes an .xlsx workbook with a worksheet per table, named after it: a first row of
        // column names, then a row per DataRow, every value as text.
        public static void CreateExcelDocument(DataSet ds, string path)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                uint uSheetId = 1;
                foreach (DataTable dt in ds.Tables)
                {
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(sheetData);
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = uSheetId++, Name = dt.TableName });

                    Row rowHeader = new Row();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        rowHeader.Append(TextCell(dc.ColumnName));
                    }
                    sheetData.Append(rowHeader);
                    foreach (DataRow dr in dt.Rows)
                    {
                        Row row = new Row();
                        foreach (object value in dr.ItemArray)
                        {
                            row.Append(TextCell(value.ToString()));
                        }
                        sheetData.Append(row);
                    }
                }
                workbookPart.Workbook.Save();
            }
        }

        private static Cell TextCell(string strText)
        {
            return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(strText)) };
        }

        // Opens the workbook in the program that the settings name, or else in the one that its
        // file type is associated with.
        public static void ViewFileInExcel(ProgramSettings ps, string path)
        {
            if (string.IsNullOrEmpty(ps.StrExcelProgram))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            else
            {
                Process.Start(ps.StrExcelProgram, "\"" + path + "\"");
            }
        }
    }
}
