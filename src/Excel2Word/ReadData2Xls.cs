/*
 * Reads one named sheet of an .xlsx workbook into a DataTable whose cells are all strings, using
 * the Open XML SDK. The two public methods choose the sheet and say whether its first row supplies
 * column names. ReadSheet walks each row and places every cell at the column index from its
 * reference, filling skipped columns with empty strings. It then copies the row into the table.
 * CellText turns a cell into text, whether it is a shared string, an inline string or a raw stored
 * value.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace NessusReport.Excel2Word
{
    /// <summary>
    /// Reads the sheets of a reviewed workbook, every value as text.
    /// </summary>
    public class ReadData2Xls
    {
        /// <summary>
        /// The "Tech Report" sheet, with the column names of its first row.
        /// </summary>
        public static DataTable ReadAsDataTable(string path)
        {
            return ReadSheet(path, "Tech Report", true);
        }

        /// <summary>
        /// The "Report Info" sheet, columns by position.
        /// </summary>
        public static DataTable ExtractReportInfo(string path)
        {
            return ReadSheet(path, "Report Info", false);
        }

        /// <summary>
        /// The workbook is opened read-only and closed before the table is returned, so the table
        /// holds no link to the file. Every column gets a DefaultValue of "", so a cell that a row
        /// never sets reads as "" rather than DBNull.
        /// </summary>
        private static DataTable ReadSheet(string path, string sheetName, bool hasHeader)
        {
            var table = new DataTable(sheetName);
            using (var document = SpreadsheetDocument.Open(path, false))
            {
                var workbookPart = document.WorkbookPart;
                // First throws InvalidOperationException when the workbook has no sheet with
                // exactly this name.
                var sheet = workbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == sheetName);
                var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                // When the workbook has no shared string part, the null-conditional leaves
                // sharedStrings null.
                var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ToList();

                foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
                {
                    var values = new List<string>();
                    foreach (var cell in row.Elements<Cell>())
                    {
                        // A missing cell leaves an empty value in its column.
                        int column = cell.CellReference == null ? values.Count : ColumnIndex(cell.CellReference.Value);
                        while (values.Count < column)
                        {
                            values.Add("");
                        }
                        values.Add(CellText(cell, sharedStrings));
                    }

                    // With a header, the first row read names the columns and adds no data row.
                    // DataTable throws DuplicateNameException if two header cells have the same
                    // text.
                    if (hasHeader && table.Columns.Count == 0)
                    {
                        values.ForEach(name => table.Columns.Add(name).DefaultValue = "");
                        continue;
                    }
                    // Without a header, the columns grow to the widest row seen so far. Rows added
                    // earlier read "" in the new columns because of the default value.
                    while (!hasHeader && table.Columns.Count < values.Count)
                    {
                        table.Columns.Add().DefaultValue = "";
                    }
                    var dataRow = table.NewRow();
                    // Values past the last column are dropped, so a data row wider than the header
                    // loses its trailing cells.
                    for (int i = 0; i < values.Count && i < table.Columns.Count; i++)
                    {
                        dataRow[i] = values[i];
                    }
                    table.Rows.Add(dataRow);
                }
            }
            return table;
        }

        /// <summary>
        /// Zero-based column of a reference such as "P12" (15).
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            // For "P12", P gives 16, and subtracting 1 gives 15. For "AA3", the result is 1*26+1 =
            // 27, which becomes 26. Only the leading letters are read; the row digits stop the
            // loop.
            int column = 0;
            foreach (char c in reference.TakeWhile(char.IsLetter))
            {
                column = column * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }
            return column - 1;
        }

        private static string CellText(Cell cell, List<SharedStringItem> sharedStrings)
        {
            // For a shared string cell, CellValue holds the item's position in the shared string
            // list, not the text itself.
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                return sharedStrings[int.Parse(cell.CellValue.Text)].InnerText;
            }
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                return cell.InlineString.InnerText;
            }
            // Numbers, t="str" cells and any other type return their stored text unchanged. A cell
            // with no value gives "".
            return cell.CellValue?.Text ?? "";
        }
    }
}
