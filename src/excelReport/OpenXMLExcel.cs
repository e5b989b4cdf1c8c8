/*
 * Builds an Excel workbook with one "Tech Report" sheet from parsed vulnerability data, using the
 * Open XML SDK. CreateOpenXMLXLS chooses the output path, creates the package, attaches the
 * stylesheet and a worksheet through InsertWorksheet, and writes a header row. It then writes one
 * row for each host of each vulnerability, placing every cell through InsertCellInWorksheet.
 * Progress goes to the BackgroundWorker passed as sender, and its final report carries the saved
 * file path.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NessusReport.Styler;
using System;
using System.Collections;
using System.Collections.Generic;
using NessusReport.Utility;
using System.Linq;
using NessusReport.VulnClass;
using System.IO;
using System.ComponentModel;
using System.Windows;

namespace NessusReport.excelReport
{
    public class OpenXMLExcel
    {
        /// <summary>
        /// Writes the whole report and closes the file. Rows are addressed by the counter index:
        /// the header sits in row 1, and each host entry takes the next row, so the first data row
        /// is 2. AdvParameters is read at positions 0 to 3 for region, country, site and city, so
        /// it needs at least four entries.
        /// </summary>
        public static void CreateOpenXMLXLS(ICollection<VulnerabilityList> vulnerabilities, Dictionary<string, VulnerableSystem> vulnerableSystems,string templatePath, string FileName, object sender, string FilePath, Boolean WebCheck, string[] AdvParameters)
        {
            Utils.SetLanguageDictionary();
            string filename = vulnerabilities.OfType<VulnerabilityList>().Select(x => x.ReportName).FirstOrDefault();
            string fullPath = "";

            // Dots and slashes in the report name become underscores, so "scan.v2/a" turns into
            // "scan_v2_a" before ".xlsx" is added.
            if (filename.Contains(".")) { filename = filename.Replace(".","_"); }
            if (filename.Contains(@"\")) { filename = filename.Replace("\\", "_"); }
            if (filename.Contains("/")) { filename = filename.Replace("/", "_"); }
            // An explicit FileName wins. The cleaned report name is used only when FileName is
            // null or empty, and FileName is not cleaned.
            if (FileName == null || FileName.Equals(""))
            {
                fullPath = Path.Combine(FilePath, filename + ".xlsx");
            }
            else
            {
                fullPath = Path.Combine(FilePath, FileName + ".xlsx");
            }

            int count = 0;
            BackgroundWorker worker = sender as BackgroundWorker;

            // Create overwrites any existing file at fullPath, and it opens the package before the
            // try, so the finally block below always disposes it.
            SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(fullPath, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);

            try
            {
                var workbookPart = spreadsheetDocument.AddWorkbookPart();
                workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();

                var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                // StyleIndex values used on cells below (1, 3 and 4) are positions in the
                // stylesheet built here, so changing that stylesheet changes how these cells look.
                stylesPart.Stylesheet = XlsStyler.GenerateStylesheet();
                stylesPart.Stylesheet.Save();

                // Min and Max are 1-based column numbers: column 1 (A) is width 10, columns 4-5
                // (D-E) are width 30, and columns 12-15 (L-O) are width 50. InsertWorksheet needs
                // this Columns element to go in before SheetData.
                var columns = new DocumentFormat.OpenXml.Spreadsheet.Columns(
                    new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 1, Max = 1, Width = 10, BestFit = true, CustomWidth = true },
                    new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 4, Max = 5, Width = 30, BestFit = true, CustomWidth = true },
                    new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 12, Max = 15, Width = 50, BestFit = true, CustomWidth = true }
                    );

                var worksheetPart = InsertWorksheet(workbookPart, @"Tech Report", columns);

                string[] TechReportHeader = new string[] {"ID", "REGION", "Country", "IP-Host", "Hostname", "Hostname+group.jaltevia.example",
                    "Hostname Managed by SCCM", "SITE", "City", "Type", "RISK", "Vulnerability", "Synopsis", "Descritpion", "Solution", "Port\\Protocol", "Status" };

                //Generate Header
                char[] alphabetLetters = Enumerable.Range(65, TechReportHeader.Length).Select(i => (char)i).ToArray();
                // Range(65, n) maps the header positions to letters from 'A' onward, so the 17
                // headers fill A through Q. This mapping only holds while there are 26 headers or
                // fewer.
                uint index = 1;
                for (int i = 0; i < TechReportHeader.Length; i++)
                {
                    Cell cell = new Cell();
                    cell = OpenXMLExcel.InsertCellInWorksheet(alphabetLetters[i].ToString(), index, worksheetPart);
                    cell.CellValue = new CellValue(TechReportHeader[i]);
                    cell.DataType = new EnumValue<CellValues>(CellValues.String);
                    cell.StyleIndex = 4;
                }
                // count is the number of vulnerability entries, not host rows, so progress
                // advances once per vulnerability however many hosts each has.
                count = vulnerabilities.Count();
                //Table Content
                if (vulnerabilities.Count() == 1 && vulnerabilities.OfType<VulnerabilityList>().Select(x => x.PluginID).FirstOrDefault() == 0 )
                {
                    //Empty Document
                }
                else
                {
                    // When more than 1024 entries arrive and WebCheck is set, the user is asked to
                    // confirm, and the threshold is passed as the {0} argument of the localized
                    // message. Answering Yes clears WebCheck for the rest of this call.
                    int CountAttention = 1024;
                    //Warning on many rows to analyze
                    if (WebCheck)
                    {
                        if (count > CountAttention)
                        {
                            MessageBoxResult result = MessageBox.Show(String.Format(Application.Current.TryFindResource("CountAttentionMessage").ToString(), CountAttention),
                                                                    Application.Current.TryFindResource("CountAttentionTitle").ToString(), MessageBoxButton.YesNo);
                            if(result == MessageBoxResult.Yes)
                            {
                                WebCheck = false;
                            }
                        }
                    }

                    foreach (VulnerabilityList vul in vulnerabilities)
                    {
                        // The percentage uses integer division. For example, IntId 5 with count 20
                        // reports 25.
                        worker.ReportProgress(vul.IntId * 100 / count, (String.Format(Application.Current.FindResource("BuildExcelRow").ToString(), vul.IntId, count)));

                        var HostList = vul.GetHostList();
                        // Each host is paired with its position i. The same i then picks the IP
                        // from GetIPList and the port from getVulnerableServices, so entries at
                        // equal positions are treated as the same host.
                        var Hosts = HostList.Select((value, i) => new { i, value });
                        foreach (var item in Hosts)
                        {
                            string hostname = item.value;
                            string ip = vul.GetIPList().ElementAt(item.i);

                            //Insert plugin ID
                            index++;
                            Cell techReportinfo = new Cell();
                            // InsertCellInWorksheet creates row index the first time a cell in
                            // that row is requested. Later columns of the same row then reuse it.
                            techReportinfo = OpenXMLExcel.InsertCellInWorksheet("A", index, worksheetPart);
                            // The plugin ID goes in as a numeric cell whose value is the decimal
                            // text of PluginID.
                            techReportinfo.DataType = CellValues.Number;
                            techReportinfo.StyleIndex = 1;
                            techReportinfo.CellValue = new CellValue(vul.PluginID.ToString());

                            //Create Region
                            Cell Region = new Cell();
                            Region = OpenXMLExcel.InsertCellInWorksheet("B", index, worksheetPart);
                            Region.CellValue = new CellValue(AdvParameters[0]);
                            Region.DataType = new EnumValue<CellValues>(CellValues.String);
                            Region.StyleIndex = 3;

                            //Create Country e set default value
                            Cell Country = new Cell();
                            Country = OpenXMLExcel.InsertCellInWorksheet("C", index, worksheetPart);
                            Country.CellValue = new CellValue(AdvParameters[1]);
                            // The country is a name, so it is stored as text like the other
                            // location cells.
                            Country.DataType = new EnumValue<CellValues>(CellValues.String);
                            Country.StyleIndex = 3;

                            //Destination IP
                            Cell IPdest = new Cell();
                            IPdest = OpenXMLExcel.InsertCellInWorksheet("D", index, worksheetPart);
                            IPdest.CellValue = new CellValue(ip);
                            IPdest.DataType = new EnumValue<CellValues>(CellValues.String);
                            IPdest.StyleIndex = 3;

                            //Create hostdest
                            Cell HostDest = new Cell();
                            HostDest = OpenXMLExcel.InsertCellInWorksheet("E", index, worksheetPart);
                            // When a host's value equals its IP, there is no separate name, so
                            // column E is left blank rather than repeating the address.
                            if (ip != item.value)
                            {
                                HostDest.CellValue = new CellValue(item.value);
                            }
                            else
                            {
                                HostDest.CellValue = new CellValue("");
                            }
                            HostDest.DataType = new EnumValue<CellValues>(CellValues.String);
                            HostDest.StyleIndex = 3;

                            //Create GroupHost Formula
                            Cell GroupHost = new Cell();
                            // Column F is a live formula on column E rather than a stored value.
                            // SEARCH ignores case, so a name already containing "group" is kept as
                            // is, and any other name gets the domain suffix appended.
                            GroupHost = OpenXMLExcel.InsertCellInWorksheet("F", index, worksheetPart);
                            GroupHost.DataType = new EnumValue<CellValues>(CellValues.Number);
                            // The formula text is built for the current row. At index 3 it refers
                            // to E3 in all three places.
                            string formula = "IF(ISNUMBER(SEARCH(\"group\",E" + index + ")),E" + index + ",CONCATENATE(E" + index + ",\".group.jaltevia.example\"))";
                            GroupHost.CellFormula = new CellFormula(formula);

                            //Create SCCM Formula
                            Cell SCCMformula = new Cell();
                            SCCMformula = OpenXMLExcel.InsertCellInWorksheet("G", index, worksheetPart);
                            SCCMformula.DataType = new EnumValue<CellValues>(CellValues.Number);

                            // The external workbook and sheet are wrapped in single quotes because
                            // formula syntax needs quoting for a reference containing brackets and
                            // slashes. The "!B:C" range is appended in the formula below.
                            string fileSccm = @"'https://jaltevia.sharepoint.example/sites/InformationSecurityEvent/Shared%20Documents/General/VA/MASTER%20VULNERABILITIES/[complete%20NEW%20VA%20with%20SEC%20and%20ICT_REW-20210917.xlsx]Devices_Manged_By_SCCM'";
                            // This is an exact-match lookup of the column F name in columns B:C of
                            // the external inventory sheet, returning column C. It only resolves
                            // when the spreadsheet program can open that workbook; otherwise the
                            // cell shows an error.
                            // The file format stores formulas without the leading "=".
                            string SccmFormula = "VLOOKUP(F"+ index + "," + fileSccm + "!B:C,2,FALSE)";
                            SCCMformula.CellFormula = new CellFormula(SccmFormula);

                            //Create Site
                            Cell Site = new Cell();
                            Site = OpenXMLExcel.InsertCellInWorksheet("H", index, worksheetPart);
                            Site.CellValue = new CellValue(AdvParameters[2]);
                            Site.DataType = new EnumValue<CellValues>(CellValues.String);
                            Site.StyleIndex = 1;

                            //Create City
                            Cell City = new Cell();
                            City = OpenXMLExcel.InsertCellInWorksheet("I", index, worksheetPart);
                            City.CellValue = new CellValue(AdvParameters[3]);
                            City.DataType = new EnumValue<CellValues>(CellValues.String);
                            City.StyleIndex = 1;

                            //Create Type
                            Cell Type = new Cell();
                            Type = OpenXMLExcel.InsertCellInWorksheet("J", index, worksheetPart);
                            // Column J is written as an empty text cell, so every data row has a
                            // cell there.
                            Type.CellValue = new CellValue("");
                            Type.DataType = new EnumValue<CellValues>(CellValues.String);
                            Type.StyleIndex = 1;

                            //Create RiskFactor
                            Cell RiskFactor = new Cell();
                            RiskFactor = OpenXMLExcel.InsertCellInWorksheet("K", index, worksheetPart);
                            RiskFactor.CellValue = new CellValue(vul.Risk_factor);
                            RiskFactor.DataType = new EnumValue<CellValues>(CellValues.String);
                            RiskFactor.StyleIndex = 1;

                            //Create PluginName
                            Cell PluginName = new Cell();
                            PluginName = OpenXMLExcel.InsertCellInWorksheet("L", index, worksheetPart);
                            PluginName.CellValue = new CellValue(vul.PluginName);
                            PluginName.DataType = new EnumValue<CellValues>(CellValues.String);
                            PluginName.StyleIndex = 1;

                            //Create Synopsis
                            Cell Synopsis = new Cell();
                            Synopsis = OpenXMLExcel.InsertCellInWorksheet("M", index, worksheetPart);
                            Synopsis.CellValue = new CellValue(vul.Synopsis);
                            Synopsis.DataType = new EnumValue<CellValues>(CellValues.String);
                            Synopsis.StyleIndex = 1;

                            //Create Descritpion
                            Cell Descritpion = new Cell();
                            Descritpion = OpenXMLExcel.InsertCellInWorksheet("N", index, worksheetPart);
                            Descritpion.CellValue = new CellValue(vul.Description);
                            Descritpion.DataType = new EnumValue<CellValues>(CellValues.String);
                            Descritpion.StyleIndex = 1;

                            //Create Solution
                            Cell Solution = new Cell();
                            Solution = OpenXMLExcel.InsertCellInWorksheet("O", index, worksheetPart);
                            Solution.CellValue = new CellValue(vul.Solution);
                            Solution.DataType = new EnumValue<CellValues>(CellValues.String);
                            Solution.StyleIndex = 1;

                            //Create Port
                            Cell Port = new Cell();
                            Port = OpenXMLExcel.InsertCellInWorksheet("P", index, worksheetPart);
                            // The port comes from the vulnerable-service list at the same position
                            // i as the host and IP of this row.
                            Port.CellValue = new CellValue(vul.getVulnerableServices().ElementAt(item.i));
                            Port.DataType = new EnumValue<CellValues>(CellValues.String);
                            Port.StyleIndex = 1;

                        }
                    }
                }
                // The final report passes fullPath as the user state, so the progress listener
                // receives the path of the written file.
                worker.ReportProgress(100, fullPath);
                // Cells were added to the in-memory worksheet, so this save writes them to its
                // part before the package is disposed.
                worksheetPart.Worksheet.Save();
            }
            finally
            {
                // Dispose runs even when building fails, so the package is closed and the file is
                // released.
                if (spreadsheetDocument != null)
                    spreadsheetDocument.Dispose();
            }
        }

        /// <summary>
        /// Adds a worksheet part, registers it in the workbook's Sheets list under Sheetname, and
        /// returns it for cell writing. The workbook is saved before returning.
        /// </summary>
        private static DocumentFormat.OpenXml.Packaging.WorksheetPart InsertWorksheet(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, string Sheetname, DocumentFormat.OpenXml.Spreadsheet.Columns columns = null)
        {
            // Add a new worksheet part to the workbook.
            DocumentFormat.OpenXml.Packaging.WorksheetPart newWorksheetPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
            // The worksheet starts with a SheetView so the sheet has a view tied to workbook view
            // 0.
            newWorksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new DocumentFormat.OpenXml.Spreadsheet.SheetViews(new DocumentFormat.OpenXml.Spreadsheet.SheetView() { WorkbookViewId = 0 }));
            if (columns != null)
            {
                // Child order follows the schema: SheetViews, then Columns, then SheetData.
                // Appending the columns after SheetData would produce an invalid sheet.
                newWorksheetPart.Worksheet.Append(columns);
                newWorksheetPart.Worksheet.Append(new DocumentFormat.OpenXml.Spreadsheet.SheetData());
            }
            else
            {
                // Without columns, the worksheet is replaced by one holding only SheetData, which
                // drops the SheetView created above.
                newWorksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new DocumentFormat.OpenXml.Spreadsheet.SheetData());
            }


            newWorksheetPart.Worksheet.Save();

            DocumentFormat.OpenXml.Spreadsheet.Sheets sheets = workbookPart.Workbook.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Sheets>();
            if (sheets == null)
            {
                // The first sheet added to a new workbook also creates the Sheets container.
                sheets = workbookPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
            }

            // The relationship ID ties the Sheet entry in the workbook to the worksheet part just
            // created.
            string relationshipId = workbookPart.GetIdOfPart(newWorksheetPart);

            // Get a unique ID for the new worksheet.
            uint sheetId = 1;
            if (sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Count() > 0)
            {
                // The new ID is one more than the largest existing SheetId. The first sheet gets
                // 1, and if sheets 1 and 3 exist, the next gets 4.
                sheetId = sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Max(s => s.SheetId.Value) + 1;
            }

            // Append the new worksheet and associate it with the workbook.
            DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
            {
                Id = relationshipId,
                SheetId = sheetId,
                Name = Sheetname
            };
            sheets.Append(sheet);

            workbookPart.Workbook.Save();
            return newWorksheetPart;
        }

        // Given a column name, a row index, and a WorksheetPart, inserts a cell into the worksheet.
        // If the cell already exists, returns it.
        private static DocumentFormat.OpenXml.Spreadsheet.Cell InsertCellInWorksheet(string columnName, uint rowIndex, DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart)
        {
            // Returns the cell at columnName plus rowIndex, creating the row or the cell when
            // missing so the caller can set value, type and style.
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet = worksheetPart.Worksheet;
            DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
            string cellReference = columnName + rowIndex;

            // If the worksheet does not contain a row with the specified row index, insert one.
            DocumentFormat.OpenXml.Spreadsheet.Row row;
            // A missing row is appended at the end of SheetData, so rows stay in order only when
            // new row indexes are requested in ascending order, as the report writer does.
            if (sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = rowIndex };
                sheetData.Append(row);
            }

            // If there is not a cell with the specified column name, insert one.  
            if (row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Where(c => c.CellReference.Value == columnName + rowIndex).Count() > 0)
            {
                // An existing cell is returned unchanged, and the caller overwrites its contents.
                return row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Where(c => c.CellReference.Value == cellReference).First();
            }
            else
            {
                // Cells must be in sequential order according to CellReference. Determine where to insert the new cell.
                DocumentFormat.OpenXml.Spreadsheet.Cell refCell = null;
                foreach (DocumentFormat.OpenXml.Spreadsheet.Cell cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                {
                    // Only references of equal length are compared, so "C2" is checked against
                    // "B2" but not against "AA2". The first larger reference, compared without
                    // regard to case, marks the insertion point.
                    if (cell.CellReference.Value.Length == cellReference.Length)
                    {
                        if (string.Compare(cell.CellReference.Value, cellReference, true) > 0)
                        {
                            refCell = cell;
                            break;
                        }
                    }
                }

                DocumentFormat.OpenXml.Spreadsheet.Cell newCell = new DocumentFormat.OpenXml.Spreadsheet.Cell() { CellReference = cellReference };
                // When no larger cell is found, refCell stays null and the new cell goes at the
                // end of the row. For example, with A2 and B2 present, C2 is appended after B2.
                row.InsertBefore(newCell, refCell);

                // The worksheet is saved after each new cell, so its part reflects every cell
                // created so far.
                worksheet.Save();
                return newCell;
            }
        }

        /// <summary>
        /// Reads the row number from a cell reference by taking the first run of digits, so "B12"
        /// gives 12.
        /// </summary>
        private static uint GetRowIndex(string cellName)
        {
            // Create a regular expression to match the row index portion the cell name.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\d+");
            System.Text.RegularExpressions.Match match = regex.Match(cellName);

            // A reference with no digits yields an empty match, and uint.Parse then throws
            // FormatException.
            return uint.Parse(match.Value);
        }
    }
}
