/*
 * Builds Word content with the report helpers: GeneratenumberingList for headings, InsertTableVuln
 * for finding tables and InsertTableRemediation for the remediation summary. The first test
 * inserts these into a copy of the bundled template and then runs
 * ReplacePlaceHolderDoc.ReplacePlaceHolders. The second test works in an empty document and checks
 * that images, bookmarks and numbering each get their own ids when several findings are added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.Replacer;
using NessusReport.Styler;
using NessusReport.VulnClass;
using NessusReport.wordReport.Helper;
using Xunit;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace NessusReport.Tests
{
    public class WordReportTests
    {
        /// <summary>
        /// Builds a finding whose text fields are all derived from its id. The image list may be
        /// null.
        /// </summary>
        private static VulnerabilityList Finding(string id, Severity severity, List<string> images)
        {
            return new VulnerabilityList
            {
                Id = id, PluginID = int.Parse(id), PluginName = "Plugin " + id, risk_factor_Enum = severity,
                Description = "Description " + id, Solution = "Fix " + id, Cvss_base_score = "7.5", Cvss_vector = "AV:N",
                Evidence = "Output " + id, IMG = images
            };
        }

        [Fact]
        public void TemplatePartsBuildTheReport()
        {
            string image = ExcelToWordTests.Image();
            var findings = new List<VulnerabilityList> { Finding("10001", Severity.High, new List<string> { image }), Finding("10002", Severity.Low, null) };
            // The template is copied into an expandable MemoryStream, so edits are made in memory
            // and the template file on disk is never changed.
            var bytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "Report.docx"));
            using (var ms = new MemoryStream())
            {
                ms.Write(bytes, 0, bytes.Length);
                using (var doc = WordprocessingDocument.Open(ms, true))
                {
                    var body = doc.MainDocumentPart.Document.Body;
                    // Report content goes in before the "tech.report" marker paragraph.
                    // ReplacePlaceHolders later removes that paragraph, as the assertions below
                    // check.
                    var marker = body.Elements<Paragraph>().First(p => p.InnerText == "tech.report");

                    var heading = doc.GeneratenumberingList(findings[0], 3, 1);
                    var table = doc.MainDocumentPart.Document.InsertTableVuln(findings[0]);
                    body.InsertBefore(heading, marker);
                    body.InsertBefore(table, marker);
                    body.InsertBefore(doc.MainDocumentPart.Document.InsertTableVuln(findings[1]), marker);
                    var remediation = findings.InsertTableRemediation();
                    body.InsertBefore(remediation, marker);

                    Assert.Equal("Titolo2", heading.ParagraphProperties.ParagraphStyleId.Val.Value);
                    Assert.Equal("Plugin 10001", heading.InnerText);
                    var numbering = doc.MainDocumentPart.NumberingDefinitionsPart.Numbering;
                    // After one heading, the numbering part holds two instances and abstract
                    // definitions 1 and 2, and the heading uses instance 2.
                    Assert.Equal(2, numbering.Elements<NumberingInstance>().Count());
                    Assert.Equal(new uint[] { 1, 2 }, numbering.Elements<AbstractNum>().Select(a => (uint)a.AbstractNumberId.Value));
                    Assert.Empty(new OpenXmlValidator().Validate(doc.MainDocumentPart.NumberingDefinitionsPart));
                    Assert.Equal(2, heading.ParagraphProperties.NumberingProperties.NumberingId.Val.Value);

                    var rows = table.Elements<TableRow>().ToList();
                    // Each finding table has 12 rows. Row 1 holds the bookmark named after the
                    // finding Id, row 3 the description, row 5 the severity and row 11 the
                    // evidence images.
                    Assert.Equal(12, rows.Count);
                    Assert.Equal("Description 10001", rows[3].InnerText);
                    Assert.Equal("High", rows[5].Elements<TableCell>().First().InnerText);
                    Assert.Equal("10001", rows[1].Descendants<BookmarkStart>().Single().Name.Value);
                    Assert.Single(rows[11].Descendants<Drawing>());
                    // The image is embedded once as an image part, and its temp file no longer
                    // exists afterwards.
                    Assert.Single(doc.MainDocumentPart.ImageParts);
                    Assert.False(File.Exists(image));

                    var bookmarks = body.Descendants<BookmarkStart>().Select(b => b.Name.Value);
                    var anchors = remediation.Descendants<Hyperlink>().Select(h => h.Anchor.Value).ToList();
                    Assert.Equal(new[] { "10001", "10002" }, anchors);
                    // Each remediation link anchors to a finding Id, and every anchor has a
                    // matching bookmark in the body, so the links resolve inside the document.
                    Assert.Subset(new HashSet<string>(bookmarks), new HashSet<string>(anchors));
                    Assert.Equal("Fix 10002", remediation.Elements<TableRow>().Last().Elements<TableCell>().Last().InnerText);

                    // The report name and code passed here are what the header, the body and the
                    // first table show below.
                    ReplacePlaceHolderDoc.ReplacePlaceHolders(doc, "Branch Net", "A1");

                    // The header reads the code, a hyphen, then the report name.
                    Assert.Equal("A1-Branch Net", doc.MainDocumentPart.HeaderParts.Single().Header.InnerText);
                    Assert.Contains(DateTime.Now.ToShortDateString(), doc.MainDocumentPart.FooterParts.Single().Footer.InnerText);
                    var texts = body.Elements<Paragraph>().Select(p => p.InnerText).ToList();
                    Assert.Contains("Branch Net", texts);
                    Assert.DoesNotContain("tech.report", texts);
                    Assert.DoesNotContain("{nmap}", texts);
                    // The code is written into the last cell of the first table in the body.
                    Assert.Equal("A1", body.Elements<Table>().First().Descendants<TableCell>().Last().InnerText);
                }
            }
        }

        [Fact]
        public void EvidenceImagesBookmarksAndNumberingGetTheirOwnIds()
        {
            // The first finding has two images and two lines of evidence; the second has one image
            // and no evidence text.
            var lines = Finding("10001", Severity.High, new List<string> { ExcelToWordTests.Image(), ExcelToWordTests.Image() });
            lines.Evidence = "Output 10001" + Environment.NewLine + "Output 10001 again";
            var noText = Finding("10002", Severity.Low, new List<string> { ExcelToWordTests.Image() });
            noText.Evidence = "";
            using (var ms = new MemoryStream())
            using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new Document(new Body());
                var body = doc.MainDocumentPart.Document.Body;
                foreach (var finding in new[] { lines, noText })
                {
                    body.Append(doc.GeneratenumberingList(finding, 3, 1));
                    body.Append(doc.MainDocumentPart.Document.InsertTableVuln(finding));
                }

                var evidences = body.Elements<Table>().Select(t => t.Elements<TableRow>().Last()).ToList();
                // Each image becomes its own Drawing in the evidence row, including when the
                // evidence text is empty.
                Assert.Equal(2, evidences[0].Descendants<Drawing>().Count());
                Assert.Single(evidences[1].Descendants<Drawing>());
                // Three drawings across two tables have three distinct DocProperties ids.
                Assert.Equal(3, body.Descendants<DW.DocProperties>().Select(p => p.Id.Value).Distinct().Count());
                Assert.Equal(2, body.Descendants<BookmarkStart>().Select(b => b.Id.Value).Distinct().Count());
                var numbering = doc.MainDocumentPart.NumberingDefinitionsPart.Numbering;
                // A fresh document given two headings ends up with abstract numbering definitions
                // 1 and 2.
                Assert.Equal(new uint[] { 1, 2 }, numbering.Elements<AbstractNum>().Select(a => (uint)a.AbstractNumberId.Value));
            }
        }
    }
}
