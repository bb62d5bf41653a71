/*
 * Writes a two-table DataSet to a temporary .xlsx workbook and opens it again with the Open XML
 * SDK. It checks that the sheets follow the table order and carry the table names. It also checks
 * that each sheet's rows are the header and then the data, with every cell read back as text. The
 * file gets a GUID name so that runs do not collide, and the finally block deletes it even when an
 * assertion fails.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using VeldaTro.Scotland.Library;
using Xunit;

namespace VeldaTro.Scotland.Portable.Library.Tests
{
    public class OpenXMLHandlingTests
    {
        [Fact]
        public void WorkbookHasASheetPerTableWithHeaderAndRows()
        {
            DataSet ds = new DataSet("Report");
            DataTable dtSerials = ds.Tables.Add("Serials");
            dtSerials.Columns.Add("Serial");
            dtSerials.Columns.Add("Slot");
            dtSerials.Rows.Add("101", "1");
            dtSerials.Rows.Add("102", "2");
            DataTable dtSlots = ds.Tables.Add("Slots");
            dtSlots.Columns.Add("Slot");
            dtSlots.Rows.Add("Empty");

            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            try
            {
                OpenXMLHandling.CreateExcelDocument(ds, strPath);
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(strPath, false))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    Sheet[] sheets = workbookPart.Workbook.Descendants<Sheet>().ToArray();
                    Assert.Equal(new[] { "Serials", "Slots" }, sheets.Select(s => s.Name.Value).ToArray());
                    Assert.Equal(new[] { "Serial|Slot", "101|1", "102|2" }, RowTexts(workbookPart, sheets[0]));
                    Assert.Equal(new[] { "Slot", "Empty" }, RowTexts(workbookPart, sheets[1]));
                }
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        /// <summary>
        /// Finds the worksheet part through the relationship id stored on the Sheet and joins each
        /// row's cell texts with a bar, so the cells "101" and "1" become "101|1". An inline-string
        /// cell's InnerText is the text of its Text element.
        /// </summary>
        private static string[] RowTexts(WorkbookPart workbookPart, Sheet sheet)
        {
            WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
            return worksheetPart.Worksheet.Descendants<Row>().Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.InnerText))).ToArray();
        }
    }
}
