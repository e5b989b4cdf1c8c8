/*
 * Builds Word tables for a vulnerability report with the Open XML SDK. InsertTableVuln lays out
 * one detail table per finding as stacked title and value rows, and InsertTableRemediation lays
 * out one summary table with a row per finding. Both build their rows through AddVulnRow, which
 * fills a row with cells but leaves appending it to the caller. Each then shades the severity cell
 * by the finding's severity. The detail table's ID line is wrapped in a bookmark named after the
 * ID, and the summary table's ID cell is an internal hyperlink whose anchor is that same name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.VulnClass;

namespace NessusReport.wordReport.Helper
{
    /// <summary>
    /// Extension methods: InsertTableVuln is called on a Document and InsertTableRemediation on a
    /// collection of findings. Each returns its table without placing it in the body.
    /// </summary>
    static class AddTableVuln
    {
        /// <summary>
        /// Blue fills title rows and White fills value rows. White is also the title text color,
        /// and Black is the value text color.
        /// </summary>
        private const string Blue = "#4472c4";
        private const string White = "#ffffff";
        private const string Black = "#000000";
        /// <summary>
        /// Severity fills, chosen in the switch blocks below: Critical uses criticalColor, High
        /// uses Red, Medium uses mediumColor, Low uses lowColor and Info uses infoColor.
        /// </summary>
        private static string Red = "#ff0000"; 
        private static string criticalColor = "#c00000";
        private static string mediumColor = "#ffc000";
        private static string lowColor = "#ffff00";
        private static string infoColor = "#668cff";
        /// <summary>
        /// Returns a detail table for one finding and does not insert it into doc. doc is read for
        /// existing bookmark ids and receives the evidence images. Rows are built first and
        /// appended later, so the Append calls at the end set the row order: ID, description,
        /// severity, remediation, affected machine and evidences, each under a blue title row.
        /// </summary>
        public static Table InsertTableVuln(this Document doc, VulnerabilityList vuln)
        {
            Table table = new Table();
            // Single borders go on every edge and between all cells. A Pct width is in fiftieths
            // of a percent, so 5000 means the full width (5000 / 50 = 100%).
            table.Append(new TableProperties(new OpenXmlElement[] { new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new BottomBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new LeftBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new RightBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new InsideHorizontalBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new InsideVerticalBorder { Val = BorderValues.Single, Size = 1 }),
                                                                  new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }
            }));
            TableRow tr1 = new TableRow();
            // Title rows merge three cells into one, so only the first text shows. The two empty
            // strings are placeholders for the hidden cells.
            AddVulnRow(table, tr1, new string[] { "ID", "", ""}, Blue, White, true, true, 3);
            TableRow tr2 = new TableRow();
            // isBookmarked, together with doc, wraps the ID text in a bookmark named after it. The
            // two empty cells have no lines, so no bookmark is made for them.
            AddVulnRow(table, tr2, new string[] { vuln.Id, "", "" }, White, Black, false, true, 3, false, false, null, doc, true);
           
            TableRow descriptionTitle = new TableRow();
            AddVulnRow(table, descriptionTitle, new string[] { "Descrizione", "", "" }, Blue, White, true, true, 3);
            TableRow description = new TableRow();
            AddVulnRow(table, description, new string[] { vuln.Description, "", "" }, White, Black, false, true, 3);
            TableRow severityTitle = new TableRow();
            // The severity title row and the severity value row are the only rows that are not
            // merged, so Severity, CVE and CVSS keep separate columns.
            AddVulnRow(table, severityTitle, new string[] { "Severity", "CVE", "CVSS" }, Blue, White, true, false, 3);
            TableRow severity = new TableRow();
            // Low passes isLow so that the bold severity name is black on the yellow fill. The
            // string comparison matches the enum member name Low.
            if (vuln.risk_factor_Enum.ToString().Equals("Low"))
                AddVulnRow(table, severity, new string[] { vuln.risk_factor_Enum.ToString(), vuln.GetCveSet(), vuln.Cvss_base_score + " - " + vuln.Cvss_vector }, White, Black, false, false, 3, true, true);
            else
                AddVulnRow(table, severity, new string[] { vuln.risk_factor_Enum.ToString(), vuln.GetCveSet(), vuln.Cvss_base_score + " - " + vuln.Cvss_vector }, White, Black, false, false, 3, true);
            //colore delle cella a seconda del risk_factor
            Shading shading;
            // These properties are built outside AddVulnRow and attached after the row exists.
            // Only cell 0, which holds the severity name, gets the severity color, and the CVE and
            // CVSS cells keep the white fill. A severity outside the five cases leaves these
            // properties empty.
            TableCellProperties tableCellProperties = new TableCellProperties();
            switch (vuln.risk_factor_Enum)
            {
                case Severity.Critical:
                    // Critical
                    shading = new Shading() { Color = "auto", Fill = criticalColor, Val = ShadingPatternValues.Clear };
                    tableCellProperties.Append(new OpenXmlElement[] { shading });
                    break;
                case Severity.High:
                    // High
                    shading = new Shading() { Color = "auto", Fill = Red, Val = ShadingPatternValues.Clear };
                    tableCellProperties.Append(new OpenXmlElement[] { shading });
                    break;
                case Severity.Medium:
                    // Medium
                    shading = new Shading() { Color = "auto", Fill = mediumColor, Val = ShadingPatternValues.Clear };
                    tableCellProperties.Append(new OpenXmlElement[] { shading });
                    break;
                case Severity.Low:
                    // Low
                    shading = new Shading() { Color = "auto", Fill = lowColor, Val = ShadingPatternValues.Clear };
                    tableCellProperties.Append(new OpenXmlElement[] { shading });
                    break;
                case Severity.Info:
                    // Info
                    shading = new Shading() { Color = "auto", Fill = infoColor, Val = ShadingPatternValues.Clear };
                    tableCellProperties.Append(new OpenXmlElement[] { shading });
                    break;
            }

            // COLORE PRIMA CELLA SEVERITY
            severity.Descendants<TableCell>().ElementAt(0).Append(new OpenXmlElement[] { tableCellProperties });

            TableRow remediationTitle = new TableRow();
            AddVulnRow(table, remediationTitle, new string[] { "Remediation", "", "" }, Blue, White, true, true, 3);
            TableRow remediation = new TableRow();
            AddVulnRow(table, remediation, new string[] { vuln.Solution, "", "" }, White, Black, false, true, 3);
            TableRow affectedMachineTitle = new TableRow();
            AddVulnRow(table, affectedMachineTitle, new string[] { "Affected Machine", "", "" }, Blue, White, true, true, 3);
            TableRow affectedMachine = new TableRow();
            var machineServices = new StringBuilder();
            // Each service is followed by a newline, so AddVulnRow's split on '\n' gives each
            // service its own paragraph, and removeNullFromArray drops the trailing empty piece.
            // For services a and b, the text is a, newline, b, newline, which yields two
            // paragraphs. No services gives an empty string, which gets the fallback empty
            // paragraph.
            foreach (var item in vuln.getVulnerableServices())
            {
                machineServices.Append(item);
                machineServices.Append(System.Environment.NewLine);
            }
            AddVulnRow(table, affectedMachine, new string[] { machineServices.ToString(), "", "" }, White, Black, false, true, 3);

            TableRow evidencesTitle = new TableRow();
            AddVulnRow(table, evidencesTitle, new string[] { "Evidences", "", "" }, Blue, White, true, true, 3);
            TableRow evidences = new TableRow();
            // vuln.IMG holds image file paths. Each file is embedded into doc and then deleted
            // from disk, so the files are gone once this table is built.
            AddVulnRow(table, evidences, new string[] { vuln.Evidence, "", "" }, White, Black,false, true, 3, false, false, vuln.IMG, doc);


            // Rows are attached only here, after the TableProperties, so the properties stay the
            // table's first child.
            table.Append(new OpenXmlElement[] { tr1 });
            table.Append(new OpenXmlElement[] { tr2 });
            table.Append(new OpenXmlElement[] { descriptionTitle });
            table.Append(new OpenXmlElement[] { description });
            table.Append(new OpenXmlElement[] { severityTitle});
            table.Append(new OpenXmlElement[] { severity });
            table.Append(new OpenXmlElement[] { remediationTitle });
            table.Append(new OpenXmlElement[] { remediation });
            table.Append(new OpenXmlElement[] { affectedMachineTitle });
            table.Append(new OpenXmlElement[] { affectedMachine });
            table.Append(new OpenXmlElement[] { evidencesTitle });
            table.Append(new OpenXmlElement[] { evidences });


            return table;

        }


        /// <summary>
        /// Builds one summary table: a title row, then one row per finding in the collection's
        /// enumeration order, holding its ID, severity name and solution. An empty collection
        /// yields just the title row. Nothing is bookmarked and no images are added, so no document
        /// is needed.
        /// </summary>
        public static Table InsertTableRemediation(this ICollection<VulnerabilityList> vulnerabilities)
        {
            Table table = new Table();
            table.Append(new TableProperties(new OpenXmlElement[] { new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new BottomBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new LeftBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new RightBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new InsideHorizontalBorder { Val = BorderValues.Single, Size = 1 },
                                                                                                      new InsideVerticalBorder { Val = BorderValues.Single, Size = 1 }),
                                                                  new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }
            }));
            TableRow tr1 = new TableRow();
            AddVulnRow(table, tr1, new string[] { "ID", "Severity", "Description" }, Blue, White, true, false,3);
            table.Append(new OpenXmlElement[] { tr1 });

            foreach (var vuln in vulnerabilities)
            {
                TableRow remediation = new TableRow();
                // ishyperlink turns cell 0 into a link whose anchor is the ID text, which points
                // at the bookmark of the same name made by InsertTableVuln. doc can be null here
                // because isBookmarked is false and imageList is null.
                AddVulnRow(table, remediation, new string[] { vuln.Id, vuln.risk_factor_Enum.ToString(), vuln.Solution }, White, Black, false, false, 3, false, false, null, null, false,true);
                Shading shading;
                TableCellProperties tableCellProperties = new TableCellProperties();
                // Uses the same severity-to-color mapping as InsertTableVuln, but applies it to
                // cell 1, because this table puts the severity name in its second column.
                switch (vuln.risk_factor_Enum)
                {
                    case Severity.Critical:
                        // Critical
                        shading = new Shading() { Color = "auto", Fill = criticalColor, Val = ShadingPatternValues.Clear };
                        tableCellProperties.Append(new OpenXmlElement[] { shading });
                        break;
                    case Severity.High:
                        // High
                        shading = new Shading() { Color = "auto", Fill = Red, Val = ShadingPatternValues.Clear };
                        tableCellProperties.Append(new OpenXmlElement[] { shading });
                        break;
                    case Severity.Medium:
                        // Medium
                        shading = new Shading() { Color = "auto", Fill = mediumColor, Val = ShadingPatternValues.Clear };
                        tableCellProperties.Append(new OpenXmlElement[] { shading });
                        break;
                    case Severity.Low:
                        // Low
                        shading = new Shading() { Color = "auto", Fill = lowColor, Val = ShadingPatternValues.Clear };
                        tableCellProperties.Append(new OpenXmlElement[] { shading });
                        break;
                    case Severity.Info:
                        // Info
                        shading = new Shading() { Color = "auto", Fill = infoColor, Val = ShadingPatternValues.Clear };
                        tableCellProperties.Append(new OpenXmlElement[] { shading });
                        break;
                }

                // COLORE SECONDA CELLA SEVERITY
                remediation.Descendants<TableCell>().ElementAt(1).Append(new OpenXmlElement[] { tableCellProperties });



                table.Append(new OpenXmlElement[] { remediation });
            }

            return table;
        }

        /// <summary>
        /// Fills tr with numCell cells but does not add it to table; the caller appends the row, so
        /// the order of the caller's Append calls sets the row order. texts needs at least
        /// numCell entries, or indexing throws. When toMerge is true, only the first entry's text
        /// is visible, so callers pass "" for the others. Each cell gets at least one paragraph.
        /// For an empty entry this comes from the fallback below, because a Word table cell must
        /// contain a paragraph.
        /// </summary>
        public static TableRow AddVulnRow(Table table, TableRow tr, string[] texts, string cellColor = White, string txtColor = Black, bool isBold = false, bool toMerge = true, int numCell = 3, bool firstCellIsBold = false, bool isLow = false, List<string> imageList = null, Document doc = null, bool isBookmarked = false, bool ishyperlink = false)
        {
            // These are parallel arrays indexed by column. Index i holds the pieces of cell i, and
            // the second loop fills each cell with text and appends it to tr.
            TableCell[] tableCell = new TableCell[numCell];
            TableCellProperties[] cellProperties = new TableCellProperties[numCell];
            HorizontalMerge[] hMerge = new HorizontalMerge[numCell];
            Shading[] shading = new Shading[numCell];
            RunProperties[] runProperties = new RunProperties[numCell];

            for (int i = 0; i < numCell;)
            {
                tableCell[i] = new TableCell();

                cellProperties[i] = new TableCellProperties();
                // indicates the first cell of the merge
                if (i == 0) hMerge[i] = new HorizontalMerge { Val = MergedCellValues.Restart };
                else hMerge[i] = new HorizontalMerge();
                shading[i] = new Shading() { Color = "auto", Fill = cellColor, Val = ShadingPatternValues.Clear };

                // SE MERGIO O NO LE CELLE COSI JUSTIFICO IL CONTENUTO BIEN
                if (toMerge)
                {
                    // With toMerge, cell 0 restarts a horizontal merge and cells 1 onward continue
                    // it, so three grid cells show as one full-width cell. Without toMerge, the
                    // HorizontalMerge objects are built but never attached.
                    cellProperties[i].Append(new OpenXmlElement[] { hMerge[i] });
                    cellProperties[i].Append(new OpenXmlElement[] { shading[i] });
                }
                else
                {
                    cellProperties[i].Append(new OpenXmlElement[] { shading[i] });
                }


                runProperties[i] = new RunProperties();
                // Bold is always written. When isBold is false its Val is false, so the run is
                // explicitly not bold.
                runProperties[i].Append(new OpenXmlElement[] { new Color { Val = txtColor }, new Bold { Val = isBold } });

                i++;
            }


            for (int j = 0; j < numCell; j++)
            {
                // Each text is split on '\n' so that every line becomes its own paragraph, and a
                // null entry would throw here. For example, x, newline, newline, y splits into x,
                // an empty piece and y; removeNullFromArray keeps x and y, giving two paragraphs.
                string[] inner = texts[j].Split('\n');
                inner = removeNullFromArray(inner);
                for (int k = 0; k < inner.Count(); k++)
                {
                    // This only restyles column 0, such as the severity name, whatever j is. Low
                    // (isLow) gets black text because white text would be unreadable on the
                    // yellow fill. Other severities get white text.
                    if (firstCellIsBold)
                    {
                        if (isLow)
                        {
                            runProperties[0].Append(new OpenXmlElement[] { new Color { Val = Black }, new Bold { Val = true } });
                        }
                        else
                        {
                            runProperties[0].Append(new OpenXmlElement[] { new Color { Val = White }, new Bold { Val = true } });
                        }
                    }

                    BookmarkStart bookmarkstart = new BookmarkStart()
                    {
                        Name = inner[k].ToString()
                    };

                    BookmarkEnd bookmarkend = new BookmarkEnd();
                    // The bookmark wraps the paragraph, so a link jumps to the ID line of the
                    // detail table. Its id is one more than the highest in doc, which holds the
                    // tables inserted before this one.
                    if (isBookmarked)
                    {
                        // With existing ids 0 and 3 this gives 4, and with no bookmarks
                        // DefaultIfEmpty makes it 1. int.Parse throws on any existing id that is
                        // not numeric, and doc must be non-null whenever isBookmarked is set.
                        bookmarkstart.Id = (doc.Descendants<BookmarkStart>().Select(b => int.Parse(b.Id)).DefaultIfEmpty(0).Max() + 1).ToString();
                        bookmarkend.Id = bookmarkstart.Id.Value;
                        tableCell[j].AppendChild(bookmarkstart);
                        // Each paragraph gets its own deep copy of the run properties, because an
                        // Open XML element can have only one parent.
                        tableCell[j].Append(new Paragraph(new Run(new OpenXmlElement[] {runProperties[j].CloneNode(true), new Text(inner[k].ToString()) })));
                        tableCell[j].AppendChild(bookmarkend);
                    }
                    else if(ishyperlink && j==0)
                    {
                        // Generar un hyperlink in quella cella
                        tableCell[j].Append(new OpenXmlElement[] {   new Paragraph(new Hyperlink(new OpenXmlElement[] { new Run(new OpenXmlElement[] { new RunProperties(new OpenXmlElement[] { new RunStyle() { Val = "Hyperlink" }, new Underline() { Val = UnderlineValues.None }, new Color(){ThemeColor=ThemeColorValues.Hyperlink} }), new DocumentFormat.OpenXml.Wordprocessing.Text() { Text = inner[k].ToString() } }) {RsidRunProperties="00D56462"}}) {History=true,Anchor= inner[k].ToString() })}); //ID




                    }
                    else
                    {
                        // In the plain case each line becomes one paragraph, so a text with three
                        // lines gives three paragraphs in the same cell.
                        tableCell[j].Append(new OpenXmlElement[] { new Paragraph(new Run(new OpenXmlElement[] { runProperties[j].CloneNode(true), new Text(inner[k].ToString()) })) });
                    }
                }

                // doc must be non-null whenever imageList is given, because images are added
                // to its MainDocumentPart. The images go once, after the text lines of the first
                // cell, even when the text is empty.
                if (imageList != null && j == 0)
                {
                    foreach (string img in imageList)
                    {
                        // Each image goes in its own paragraph below the text lines of cell 0, and
                        // the paragraph reuses a copy of that cell's run properties.
                        var drawing = AddImageToBody.InsertImage(doc.MainDocumentPart, img);
                        tableCell[j].AppendChild(new Paragraph(new Run(new OpenXmlElement[] {runProperties[j].CloneNode(true),  drawing })));

                        File.Delete(img);
                    }
                }

                // The test checks the whole original entry, not its split lines. The original
                // runProperties[j] is attached directly here rather than cloned, because when the
                // entry is empty no text paragraph has used it.
                if (texts[j].Equals(""))
                {
                    tableCell[j].Append(new OpenXmlElement[] { new Paragraph(new Run(new OpenXmlElement[] { runProperties[j], new Text(texts[j].ToString()) })) });
                }






                tableCell[j].Append(new OpenXmlElement[] { cellProperties[j] });

                // Cells are added in column order, so texts[0] becomes the leftmost column.
                tr.AppendChild<TableCell>(tableCell[j]);
            }
            return tr;
        }

        private static string[] removeNullFromArray(string[] array)
        {
            // Split never yields null, so in practice this drops empty pieces, such as the one
            // after a trailing newline or between two newlines. a.Count() counts characters
            // through LINQ.
            return array.Where(a => a != null && a.Count() > 0).ToArray();
        }
    }
}
