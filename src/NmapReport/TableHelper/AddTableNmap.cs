/*
 * Builds the Word table that lists each scanned host's ports. InsertTableNmap writes a header row,
 * then one row per port from the map that ParseNmap returns. It calls AddNmapRow with the port's
 * position within its host, so the host cell merges vertically across that host's rows. When
 * progress reporting is on, it reports once per host through the supplied BackgroundWorker.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.Styler;
using NessusReport.Utility;
using NessusReport.wordReport.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace NessusReport.NmapReport.TableHelper
{
    internal class AddTableNmap
    {


        private const string Blue = "#4472c4";
        private const string White = "#ffffff";
        private const string Black = "#000000";

        /// <summary>
        /// With IsProgress true, sender must be a BackgroundWorker and TotalSteps must be non-zero,
        /// otherwise the progress call throws. An empty map yields a table holding only the header
        /// row.
        /// </summary>
        public static Table InsertTableNmap(Dictionary<String, List<VulnNmap>> vulnerabilities, int TotalSteps, object sender = null, Boolean IsProgress = false)
        {
            Utils.SetLanguageDictionary();
            BackgroundWorker worker = new BackgroundWorker();
            if (IsProgress)
            {
                worker = sender as BackgroundWorker;
            }



            Table table = new Table();
            TableStyler.AddTableProperties(table);

            TableRow tr = new TableRow();

            AddTableVuln.AddVulnRow(table, tr, new string[] { "HOST", "ICMP RESPONSE", "PROTOCOL", "PORT" }, Blue, White, false, false, 4);
            table.Append(tr);
            int count = 0;
            foreach (String ip in vulnerabilities.Keys)
            {


                int elem = 0;
                // elem restarts at 0 for each host, so that host's first row starts the merge. A
                // host with no ports adds no rows.
                var rows = new TableRow[vulnerabilities[ip].Count()];


                foreach (VulnNmap port in vulnerabilities[ip])
                {
                    rows[elem] = new TableRow();

                    // The ICMP column is always "YES", whatever the scan data says.
                    AddTableNmap.AddNmapRow(table, rows[elem], new String[] { ip, "YES", port.protocolItem, port.portItem }, elem);

                    table.Append(rows[elem]);
                    elem++;


                }

                // Each host adds a 50 ms pause before its progress report.
                Thread.Sleep(50);
                if (IsProgress)
                {
                    // Progress is computed before count is incremented, so with four hosts and
                    // TotalSteps 4 the reports are 0, 25, 50 and 75 percent. Integer division
                    // truncates any fraction.
                    worker.ReportProgress(((count * 100 / TotalSteps)), (String)App.Current.FindResource("BuildNmap"));
                }



                count++;

            }

            return table;

        }






        /// <summary>
        /// texts needs at least four entries: host, ICMP, protocol and port. A portIndex of 0
        /// starts a vertical merge in the host cell, and any other value continues the cell above,
        /// so each host's first row must pass 0.
        /// </summary>
        public static TableRow AddNmapRow(Table table, TableRow tr, String[] texts, int portIndex, Boolean toMerge = true)
        {
            // Both merge settings are built on every call, but only the one matching portIndex is
            // attached to the host cell.
            TableCellProperties restartProperties = new TableCellProperties();
            VerticalMerge restartMerge = new VerticalMerge() { Val = MergedCellValues.Restart };

            TableCellProperties continueProperties = new TableCellProperties();
            VerticalMerge continueMerge = new VerticalMerge() { Val = MergedCellValues.Continue };


            restartProperties.Append(restartMerge);
            continueProperties.Append(continueMerge);

            TableCell tc;
            TableCell tc1 = new TableCell();
            TableCell tc2 = new TableCell();
            TableCell tc3 = new TableCell();


            if (portIndex == 0)
            {
                tc = new TableCell();
                tc.Append(restartProperties);
                // The host text goes into both restarting and continuing cells; the merge flag
                // alone decides how they join.
                tc.AppendChild(new Paragraph(new Run((new Text(texts[0])))));
                tr.AppendChild(tc);
            }
            else
            {
                tc = new TableCell();
                tc.Append(continueProperties);
                tc.AppendChild(new Paragraph(new Run((new Text(texts[0])))));
                tr.AppendChild(tc);
            }



            // The other three cells carry no properties, so they stay separate on every row.
            tc1.AppendChild(new Paragraph(new Run((new Text(texts[1])))));
            tc2.AppendChild(new Paragraph(new Run((new Text(texts[2])))));
            tc3.AppendChild(new Paragraph(new Run((new Text(texts[3])))));

            tr.Append(tc1);
            tr.Append(tc2);
            tr.Append(tc3);



            return tr;


        }


    }




}
