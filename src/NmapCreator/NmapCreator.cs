/*
 * Writes a Word document named nmap.docx into the given folder, holding a title paragraph followed
 * by a table of nmap results, and reports progress through the caller's BackgroundWorker. The
 * table is built first by AddTableNmap.InsertTableNmap, and progress is reported at 50 before the
 * document body is assembled. The final report, at 100, comes after the document is disposed and
 * carries the file path as its user state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.NmapReport;
using NessusReport.Styler;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using NessusReport.NmapReport.TableHelper;
using static NessusReport.Utility.Utils;

namespace NessusReport.NmapCreator
{
    public class NmapCreator
    {
        /// <summary>
        /// Static, so it holds the host count from the most recent call.
        /// </summary>
        private static int totalSteps;
        ///<summary>
        ///Creates the nmap.docx file in the given folder with a table built from the collected nmap results.
        ///</summary>

        public static void CreateNmapDoc(Dictionary<String, List<VulnNmap>> nmapScan, Object sender, string FilePath)
        {
            SetLanguageDictionary();
            var sFile = "nmap.docx";
            var filePath = System.IO.Path.Combine(FilePath, sFile);
            // sender must be a BackgroundWorker that reports progress; otherwise the cast gives
            // null or ReportProgress throws.
            var bw = sender as BackgroundWorker;

            using (WordprocessingDocument wordDocument = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                // Number of dictionary keys, used as the step count while the table is built.
                totalSteps = nmapScan.Count();

                #region NmapTable
               var ScanTable = AddTableNmap.InsertTableNmap(nmapScan, totalSteps, sender, true);
                bw.ReportProgress(50,  (string) App.Current.FindResource("BuildWord"));
                #endregion NmapTable

                #region Document
                MainDocumentPart mainPart = wordDocument.AddMainDocumentPart();
                mainPart.Document = new Document();


                var body = mainPart.Document.AppendChild(new Body());
                var paraTitle = body.AppendChild(new Paragraph());
                var runTitle = paraTitle.AppendChild(new Run());
                runTitle.AppendChild(new Text("Nmap Table"));
                // The table goes right after the title paragraph, so the title comes first in the
                // body.
                mainPart.Document.Body.InsertAfter(ScanTable, paraTitle);
            }
            #endregion Document

             // Sent after the using block, so the path is reported only once the document has been
             // disposed.
             bw.ReportProgress(100, filePath);
        }
    }

}
