using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.NmapReport;
using NessusReport.NmapReport.TableHelper;
using NessusReport.Replacer;
using NessusReport.Styler;
using NessusReport.Utility;
using NessusReport.VulnClass;
using NessusReport.wordReport.Helper;
using System.ComponentModel;
using System.IO;

namespace NessusReport.wordReport
{
    /// <summary>
    /// Builds the report from a copy of the template held in memory, so the template file on disk
    /// is never modified.
    /// </summary>
    public class OpenXMLReport
    {
        /// <summary>
        /// Reports progress through sender, which must be a BackgroundWorker: the casts below are
        /// not null-checked, so any other sender fails at the first progress report.
        /// </summary>
        public static void CreateOpenXMLDoc(ICollection<VulnerabilityList> vulnerabilities,
            Dictionary<string, VulnerableSystem> vulnerableSystems, string templatePath, string NessusPath,
            string ActivityCode, Dictionary<string, List<VulnNmap>> nmapScan, object sender, string FilePath,
            bool IsNMapselected = false)
        {
            Utils.SetLanguageDictionary();

            // The report name comes from the first vulnerability; an empty collection leaves it
            // null and the Contains calls below throw.
            var reportNameBase = vulnerabilities.OfType<VulnerabilityList>().Select(x => x.ReportName)
                .FirstOrDefault(); //Prendo il nome del Target

            var reportName = "";
            if (reportNameBase.Contains("."))
            {
                reportNameBase = reportNameBase.Replace(".", "_"); //tolgo eventuali "." dal nome del report
            }

            if (reportNameBase.Contains("\\"))
            {
                reportNameBase = reportNameBase.Replace("\\", "_"); //tolgo eventuali "\" dal nome del report
            }

            if (reportNameBase.Contains("/"))
            {
                reportNameBase = reportNameBase.Replace("/", "_"); //tolgo eventuali "/" dal nome del report
            }

            // Names already starting with "RP" are used as they are; all others get the activity
            // code as a prefix, e.g. "A1_10_0_0_1.docx".
            if (reportNameBase.StartsWith("RP"))
            {
                reportName = Path.Combine(FilePath, reportNameBase + ".docx"); //setto il percorso di destinazione finale
            }
            else
            {
                reportName = Path.Combine(FilePath, ActivityCode + "_" + reportNameBase + ".docx"); //setto il percorso di destinazione finale
            }

            #region Variables

            // Stays 0 unless a "tech.report" or "remed.plan" placeholder is found, and that 0 is
            // what raises the missing-placeholder error below.
            var tableElementCount = 0;
            var maxTableElement = 0;
            var backgroundWorker =
                sender as BackgroundWorker; //istanzio un background worker per aggiornare la progress bar

            #endregion

            var array = File.ReadAllBytes(templatePath); //leggo il template

            using (var ms = new MemoryStream())
            {
                // The template bytes go into an expandable MemoryStream so the package can be
                // opened for editing and grow as content is added.
                ms.Write(array, 0, array.Length);

                using (var wordDoc = WordprocessingDocument.Open(ms, true))
                {
                    //Apro il documento word caricato come stream
                    var body = wordDoc.MainDocumentPart.Document.Body;

                    var paragraphs = body.Elements<Paragraph>();

                    var bookmarkStarts = body.Descendants<BookmarkStart>();
                    foreach (var bookmark in bookmarkStarts)
                    {
                        Debug.WriteLine(bookmark.Name + " - " + bookmark.InnerText);
                    }

                    // Chapter number used for heading numbering; it stays 3 unless a
                    // table-of-contents entry for the findings section gives another.
                    var paraCurrentPosInTool = 3; //la lascio con default a 3
                    foreach (var paragraph in paragraphs)
                    foreach (var itemRun in paragraph.Elements<Run>())
                    foreach (var itemText in itemRun.Elements<Text>())
                    {
                        if (itemText.Text.Contains("Findings") ||
                            itemText.Text.Contains("Risultati")) //qui si intercetta il punto dove inserire la tabella
                        {
                            var para = paragraph.GetFirstChild<ParagraphProperties>();
                            var styleId = para?.ParagraphStyleId;
                            // Only table-of-contents entries, English or Italian style, are read,
                            // and only their first character, so chapter numbers above 9 are cut
                            // to one digit.
                            if (styleId != null && (styleId.Val == "toc 1" || styleId.Val == "Sommario1"))
                            {
                                paraCurrentPosInTool = int.Parse(paragraph.InnerText.Substring(0, 1));
                            }
                        }

                        // Port-scan tables go in only when Nmap is selected and this text holds
                        // "{nmap}", or the paragraph is the placeholder split across runs; the
                        // placeholder text is emptied first, so the table goes in once.
                        if (IsNMapselected) // nessus non selezionare
                            if (itemText.Text.ToLower().Contains("{nmap}") || paragraph.InnerText.ToLower().Equals("{nmap}"))
                            {
                                maxTableElement = nmapScan.Count();
                                itemText.Text = "";
                                var nmapTable =
                                    AddTableNmap.InsertTableNmap(nmapScan, maxTableElement, sender,
                                        true); //aggiungo la tabella al word
                                body.InsertBefore(nmapTable, paragraph); // la inserisco nel body del documento
                            }

                        // Matches either the single text run or the whole paragraph text, because
                        // Word can split a placeholder across several runs.
                        if (itemText.Text.ToLower().Equals("tech.report") || paragraph.InnerText.ToLower().Equals("tech.report"))
                        {
                            itemText.Text = "";
                            tableElementCount = 1;
                            maxTableElement = vulnerabilities.Count();
                            // A single entry with PluginID 0 means there are no findings, so no
                            // headings or tables are inserted, but the placeholder still counts as
                            // found.
                            if (!(vulnerabilities.Count() == 1 &&
                                  vulnerabilities.OfType<VulnerabilityList>().Select(x => x.PluginID).FirstOrDefault() ==
                                  0))
                            {
                                foreach (var item in
                                         vulnerabilities) //prelevo gli items della lista che rappresentano il plugin
                                {
                                    var nuovoP = wordDoc
                                        .GeneratenumberingList(item, paraCurrentPosInTool,
                                            tableElementCount); //creo un nuovo paragrafo nella Heading2 o 3 con la vulnerabilità
                                    // Every insert goes before the placeholder paragraph, so
                                    // findings keep their collection order, each as heading,
                                    // table, then page break.
                                    body.InsertBefore(nuovoP,
                                        paragraph); //istanzio i contenuti del nuovo paragrafo e lo inserisco

                                    var nuovaTabella = wordDoc.MainDocumentPart.Document
                                        .InsertTableVuln(item); //aggiungo la tabella con i colori riportati nel template
                                    body.InsertBefore(nuovaTabella,
                                        paragraph); //istanzio i contenuti della nuova tabella e la inserisco nel punto specificato
                                    body.InsertBefore(new Paragraph(new Run(new Break {Type = BreakValues.Page})),
                                        paragraph); //Inserisco un salto pagina per le altre tabelle o contenuti
                                    tableElementCount = tableElementCount + 1;

                                    // The placeholder text is put back after each finding, so
                                    // after the loop the marker is still in the document.
                                    itemText.Text = "tech.report";
                                    Thread.Sleep(50);

                                    // Percentage comes from the item's IntId, not the loop
                                    // position, e.g. IntId 5 of 20 items reports 25.
                                    backgroundWorker.ReportProgress(item.IntId * 100 / maxTableElement,
                                        (string) Application.Current.FindResource("BuildWordTable"));
                                }
                            }
                        }

                        if (itemText.Text.ToLower().Equals("remed.plan") ||
                            paragraph.InnerText.ToLower().Equals("remed.plan")) //stessa procedura di "ReportVuln"
                        {
                            itemText.Text = "";
                            tableElementCount = 1;
                            maxTableElement = vulnerabilities.Count();
                            // Same no-findings check as the technical report; the remediation plan
                            // is one table for all findings.
                            if (!(vulnerabilities.Count() == 1 &&
                                  vulnerabilities.OfType<VulnerabilityList>().Select(x => x.PluginID).FirstOrDefault() ==
                                  0))
                            {
                                var nuovaTabellaRemediation = vulnerabilities.InsertTableRemediation();
                                body.InsertBefore(nuovaTabellaRemediation, paragraph);

                                tableElementCount = tableElementCount + 1;
                                Thread.Sleep(50);
                                foreach (var text in paragraph.Descendants<Text>()) text.Text = text.Text.Replace("}", "");
                            }
                        }

                        // Text boxes are not reached through the paragraph's direct runs, so
                        // "ReportName" inside them is replaced here separately.
                        foreach (var textBoxContent in paragraph.Descendants<TextBoxContent>())
                        foreach (var text in textBoxContent.Descendants<Text>())
                            text.Text = text.Text.Replace("ReportName", reportNameBase);
                    }

                    if (tableElementCount == 0)
                        throw new Exception((string) Application.Current.FindResource("PlaceHolderMiss"));
                    // Table building is reported as the first half of the progress; placeholder
                    // replacement and saving make up the rest.
                    backgroundWorker.ReportProgress(50,
                        (string) Application.Current.FindResource("BuildWord")); // qui indico a 50% la progress bar

                    ReplacePlaceHolderDoc.ReplacePlaceHolders(wordDoc, reportNameBase,
                        ActivityCode); // in riferimento ai cambio template, aggiungo i campi mancanti ed effettuo le opportune modifiche della disposizione
                }

                // Saved only after the document is disposed, because disposing flushes the edited
                // package back into the memory stream.
                File.WriteAllBytes(reportName, ms.ToArray()); //salvo il documento word finale
                // The final progress report carries the output path as its user state instead of a
                // status message.
                backgroundWorker.ReportProgress(100, reportName); // imposto la progress bar a 100% ed invio il nome del report al background worker di chiusura
            }
        }

        /// <summary>
        /// dichiaro la risorsa del linguaggio per la progress bar
        /// </summary>
        private ResourceDictionary langdict = new ResourceDictionary();
        
    }
}
