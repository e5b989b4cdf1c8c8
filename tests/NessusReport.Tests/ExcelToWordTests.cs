/*
 * Builds a small .xlsx workbook in the temp folder with a "Tech Report" sheet and a "Report Info"
 * sheet. It reads both back through ReadData2Xls and turns the rows into findings with
 * VulnerabilityList.BuildVulnerabilityListFromExcel. The workbook mixes every cell type the reader
 * handles and leaves gaps in rows, so the test covers column placement, header naming and grouping
 * by plugin ID in one pass. Image is also shared with WordReportTests as a source of evidence
 * pictures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NessusReport.Excel2Word;
using NessusReport.VulnClass;
using Xunit;

namespace NessusReport.Tests
{
    public class ExcelToWordTests
    {
        /// <summary>
        /// These names are written as the header row of the sheet. The test expects the table's
        /// column names to equal this array exactly and in order.
        /// </summary>
        private static readonly string[] Header = { "ID", "REGION", "Country", "IP-Host", "Hostname", "Hostname+group.jaltevia.example",
            "Hostname Managed by SCCM", "SITE", "City", "Type", "RISK", "Vulnerability", "Synopsis", "Descritpion", "Solution", "Port\\Protocol", "Status", "Evidence" };

        /// <summary>
        /// Writes a blank 40x20 PNG to a random temp path and returns the path, which a finding can
        /// then carry as an evidence image.
        /// </summary>
        internal static string Image()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            using (var bitmap = new Bitmap(40, 20))
            {
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// A cell of each kind a reviewed workbook holds: shared strings (s), inline strings
        /// (inline), the t="str" cells that OpenXMLExcel writes (str) and numbers (n).
        /// </summary>
        private static Cell Cell(string reference, string kind, string text, SharedStringTable shared)
        {
            // Each cell carries its reference, so the reader places it by column letter rather
            // than by its order in the row.
            var cell = new Cell { CellReference = reference };
            switch (kind)
            {
                case "s":
                    // The item is appended before its index is taken, so Count() - 1 is its
                    // position: the first shared cell gets "0", the next "1", and so on.
                    shared.Append(new SharedStringItem(new Text(text)));
                    cell.DataType = CellValues.SharedString;
                    cell.CellValue = new CellValue((shared.Count() - 1).ToString());
                    break;
                case "inline":
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new Text(text));
                    break;
                case "str":
                    cell.DataType = CellValues.String;
                    cell.CellValue = new CellValue(text);
                    break;
                // With no DataType the cell is a plain number; the reader returns its stored text.
                default:
                    cell.CellValue = new CellValue(text);
                    break;
            }
            return cell;
        }

        /// <summary>
        /// The sheet is linked to its part through the relationship id, and it appears in the
        /// Sheets list in the order AddSheet is called.
        /// </summary>
        private static void AddSheet(WorkbookPart workbookPart, uint id, string name, SheetData data)
        {
            var part = workbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet(data);
            workbookPart.Workbook.Sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(part), SheetId = id, Name = name });
        }

        /// <summary>
        /// The workbook is saved when the using block disposes the document, so the path is only
        /// complete once the method returns.
        /// </summary>
        private static string Workbook(string imagePath)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook(new Sheets());
                var shared = new SharedStringTable();
                workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = shared;

                // "Report Info" has no header row, so "Branch Net" in B2 becomes row 1, column 1
                // of the table read back.
                var info = new SheetData(
                    new Row(Cell("A1", "s", "Activity", shared), Cell("B1", "s", "Code RP12_345", shared)) { RowIndex = 1 },
                    new Row(Cell("A2", "s", "Operational perimeter", shared), Cell("B2", "inline", "Branch Net", shared)) { RowIndex = 2 });
                var header = new Row { RowIndex = 1 };
                for (int i = 0; i < Header.Length; i++)
                {
                    // 'A' + i gives the letters A to R for the 18 header names; this only works
                    // while there are at most 26 columns.
                    header.Append(Cell((char)('A' + i) + "1", "str", Header[i], shared));
                }
                // Rows 2 and 3 share plugin 10001 on two hosts. Row 3 has no E (Hostname) cell,
                // and row 4 is plugin 19506 with risk "None". R2 holds the image path, a newline,
                // then the evidence text.
                var tech = new SheetData(header,
                    new Row(Cell("A2", "n", "10001", shared), Cell("D2", "s", "10.0.0.5", shared), Cell("E2", "inline", "srv1", shared),
                        Cell("K2", "str", "High", shared), Cell("L2", "s", "TLS Weak Cipher", shared), Cell("M2", "str", "Weak ciphers.", shared),
                        Cell("N2", "str", "Reviewed description.", shared), Cell("O2", "str", "Disable them.", shared),
                        Cell("P2", "str", "10.0.0.5:443/tcp", shared), Cell("R2", "str", imagePath + "\nRC4 offered", shared)) { RowIndex = 2 },
                    new Row(Cell("A3", "n", "10001", shared), Cell("D3", "s", "10.0.0.6", shared), Cell("K3", "str", "High", shared),
                        Cell("L3", "s", "TLS Weak Cipher", shared), Cell("P3", "str", "10.0.0.6:443/tcp", shared)) { RowIndex = 3 },
                    new Row(Cell("A4", "n", "19506", shared), Cell("D4", "s", "10.0.0.5", shared), Cell("K4", "str", "None", shared),
                        Cell("L4", "str", "Scan Information", shared), Cell("P4", "str", "10.0.0.5:0/tcp", shared)) { RowIndex = 4 });
                // The reader finds sheets by name, so the order in which they are added does not
                // matter to it.
                AddSheet(workbookPart, 1, "Tech Report", tech);
                AddSheet(workbookPart, 2, "Report Info", info);
            }
            return path;
        }

        [Fact]
        public void ReviewedWorkbookBecomesFindings()
        {
            string image = Image();
            string path = Workbook(image);

            var info = ReadData2Xls.ExtractReportInfo(path);
            var table = ReadData2Xls.ReadAsDataTable(path);
            // info.Rows[1][1] is "Branch Net", which is passed in as the report name.
            var list = VulnerabilityList.BuildVulnerabilityListFromExcel(table, info.Rows[1][1].ToString(), NessusReaderTests.Worker());

            Assert.Equal("Code RP12_345", info.Rows[0][1]);
            Assert.Equal(Header, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // The header row becomes column names, which leaves three data rows.
            Assert.Equal(3, table.Rows.Count);
            // Row 3 had no E cell, so padding and the column default leave its Hostname as "".
            Assert.Equal("", table.Rows[1]["Hostname"]);
            // The three rows group into two findings by plugin ID, in the order the IDs first
            // appear.
            Assert.Equal(new[] { 10001, 19506 }, list.Select(v => v.PluginID));
            var tls = list[0];
            Assert.Equal("Branch Net", tls.ReportName);
            Assert.Equal(Severity.High, tls.risk_factor_Enum);
            Assert.Equal("Reviewed description.", tls.Description);
            Assert.Equal("Disable them.", tls.Solution);
            // Row 2 gives its Hostname "srv1". Row 3 has an empty Hostname, and its IP address
            // takes its place.
            Assert.Equal(new[] { "srv1", "10.0.0.6" }, tls.GetHostList());
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, tls.GetIPList());
            Assert.Equal(new[] { "10.0.0.5:443/tcp", "10.0.0.6:443/tcp" }, tls.getVulnerableServices());
            // The first line of the evidence cell becomes the image list. The remaining text
            // becomes Evidence, ended with Environment.NewLine.
            Assert.Equal(new[] { image }, tls.IMG);
            Assert.Equal("RC4 offered" + Environment.NewLine, tls.Evidence);
            // Risk "None" maps to Severity.Info, and a finding with no evidence cell leaves IMG
            // null.
            Assert.Equal(Severity.Info, list[1].risk_factor_Enum);
            Assert.Null(list[1].IMG);
        }
    }
}
