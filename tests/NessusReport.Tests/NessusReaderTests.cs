/*
 * Runs VulnerabilityList.buildVulnerabilityListFromNessus on a small .nessus scan written to the
 * temp folder. The tests check grouping by plugin ID, the chosen CVSS values, host naming,
 * filtering of informational items, an empty report and text taken from a cached Word document.
 * Scan, Worker and Write are shared with the other test classes in this project. Because the
 * reader fills static state, each test reads whatever the latest call left behind.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.VulnClass;
using NessusReport.wordReport.Helper;
using Xunit;

// The readers fill one static dictionary of systems and WebParser one static cache, as the
// program runs one report at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NessusReport.Tests
{
    public class NessusReaderTests
    {
        internal const string Scan = @"<?xml version=""1.0"" ?>
<NessusClientData_v2>
  <Report name=""Scan Alpha"">
    <ReportHost name=""10.0.0.5"">
      <HostProperties>
        <tag name=""host-ip"">10.0.0.5</tag>
        <tag name=""host-fqdn"">srv1.example.local</tag>
        <tag name=""netbios-name"">SRV1</tag>
      </HostProperties>
      <ReportItem port=""443"" protocol=""tcp"" severity=""3"" pluginID=""10001"" pluginName=""TLS Weak Cipher"">
        <synopsis>Weak ciphers.</synopsis>
        <description>The server offers weak ciphers.</description>
        <solution>Disable them.</solution>
        <risk_factor>High</risk_factor>
        <cvss3_base_score>7.5</cvss3_base_score>
        <cvss3_vector>CVSS:3.0/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:N/A:N</cvss3_vector>
        <cvss_base_score>5.0</cvss_base_score>
        <cvss_vector>AV:N/AC:L/Au:N/C:P/I:N/A:N</cvss_vector>
        <cve>CVE-2020-0001</cve>
        <cve>CVE-2020-0002</cve>
        <plugin_output>RC4 offered</plugin_output>
      </ReportItem>
      <ReportItem port=""80"" protocol=""tcp"" severity=""2"" pluginID=""10002"" pluginName=""Web Server Banner"">
        <description>The banner shows the version.</description>
        <solution>Hide it.</solution>
        <risk_factor>Medium</risk_factor>
        <cvss_base_score>5.3</cvss_base_score>
        <cvss_vector>AV:N/AC:L/Au:N/C:P/I:N/A:N</cvss_vector>
      </ReportItem>
      <ReportItem port=""8080"" protocol=""tcp"" severity=""2"" pluginID=""10002"" pluginName=""Web Server Banner"">
        <description>The banner shows the version.</description>
        <solution>Hide it.</solution>
        <risk_factor>Medium</risk_factor>
      </ReportItem>
      <ReportItem port=""0"" protocol=""tcp"" severity=""0"" pluginID=""19506"" pluginName=""Scan Information"">
        <description>Scan details.</description>
        <risk_factor>None</risk_factor>
      </ReportItem>
    </ReportHost>
    <ReportHost name=""10.0.0.6"">
      <HostProperties>
      </HostProperties>
      <ReportItem port=""443"" protocol=""tcp"" severity=""3"" pluginID=""10001"" pluginName=""TLS Weak Cipher"">
        <synopsis>Weak ciphers.</synopsis>
        <description>The server offers weak ciphers.</description>
        <solution>Disable them.</solution>
        <risk_factor>High</risk_factor>
        <cve>CVE-2020-0001</cve>
      </ReportItem>
    </ReportHost>
  </Report>
</NessusClientData_v2>";

        /// <summary>
        /// ReportProgress on a BackgroundWorker throws InvalidOperationException unless
        /// WorkerReportsProgress is true.
        /// </summary>
        internal static BackgroundWorker Worker()
        {
            return new BackgroundWorker { WorkerReportsProgress = true };
        }

        /// <summary>
        /// Writes the content to a random temp file with the given extension and returns its path.
        /// </summary>
        internal static string Write(string content, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void GroupsOccurrencesByPluginWithParallelLists()
        {
            var worker = Worker();
            var progress = new System.Collections.Generic.List<int>();
            worker.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);

            // The booleans select, in order, web lookup, showing informational items and the
            // internal-scan naming, as the other tests that switch them on show. The last argument
            // is the cache document path, and "" means no cache.
            var list = VulnerabilityList.buildVulnerabilityListFromNessus(Write(Scan, ".nessus"), "A1", worker, false, false, false, "");

            // Plugin 19506 is informational and is dropped when informational items are not shown.
            Assert.Equal(new[] { 10001, 10002 }, list.Select(v => v.PluginID));
            Assert.Equal(new[] { 1, 2 }, list.Select(v => v.IntId));
            // Progress is reported twice for this scan, at 50 and then at 100.
            Assert.Equal(new[] { 50, 100 }, progress);
            var tls = list[0];
            Assert.Equal("Scan Alpha", tls.ReportName);
            Assert.Equal("10001", tls.Id);
            Assert.Equal(Severity.High, tls.risk_factor_Enum);
            Assert.Equal("High", tls.Risk_factor);
            // Both cvss3 and cvss values are present, and the cvss3 score 7.5 and its vector are
            // the ones kept.
            Assert.Equal("7.5", tls.Cvss_base_score);
            Assert.StartsWith("CVSS:3.0/", tls.Cvss_vector);
            // CVEs from the occurrences are joined with ", ".
            Assert.Equal("CVE-2020-0001, CVE-2020-0002", tls.GetCveSet());
            // The first host is named by its FQDN. The second host has no properties, so its IP
            // address stands in as its name.
            Assert.Equal(new[] { "srv1.example.local", "10.0.0.6" }, tls.GetHostList());
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, tls.GetIPList());
            Assert.Equal(new[] { "10.0.0.5:443/tcp", "10.0.0.6:443/tcp" }, tls.getVulnerableServices());
            Assert.Contains("10.0.0.5:443/tcp", tls.Evidence);
            Assert.Contains("RC4 offered", tls.Evidence);
            var banner = list[1];
            Assert.Equal(Severity.Medium, banner.risk_factor_Enum);
            // The score 5.3 comes from the port 80 occurrence; the 8080 one has no CVSS and does
            // not replace it.
            Assert.Equal("5.3", banner.Cvss_base_score);
            Assert.Equal(new[] { "10.0.0.5:80/tcp", "10.0.0.5:8080/tcp" }, banner.getVulnerableServices());
            // The static dictionary of systems is keyed by IP address and holds both scanned
            // hosts.
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, VulnerabilityList.vulnerableSystems.Keys);
        }

        [Fact]
        public void ShowInfoKeepsInfoItemsAndInternalScanTakesNetbiosNames()
        {
            var list = VulnerabilityList.buildVulnerabilityListFromNessus(Write(Scan, ".nessus"), "A1", Worker(), false, true, true, "");

            Assert.Equal(new[] { 10001, 10002, 19506 }, list.Select(v => v.PluginID));
            Assert.Equal(Severity.Info, list[2].risk_factor_Enum);
            // With internal-scan naming on, the NetBIOS name SRV1 replaces the FQDN.
            Assert.Equal(new[] { "SRV1", "10.0.0.6" }, list[0].GetHostList());
        }

        [Fact]
        public void ReportWithoutItemsGivesOneEmptyEntry()
        {
            // The only host has no ReportItem elements.
            string empty = @"<NessusClientData_v2><Report name=""Empty Net""><ReportHost name=""10.1.1.1""/></Report></NessusClientData_v2>";

            var list = VulnerabilityList.buildVulnerabilityListFromNessus(Write(empty, ".nessus"), "A1", Worker(), false, false, false, "");

            var entry = Assert.Single(list);
            // Instead of an empty list, the reader returns one entry with PluginID 0 that still
            // carries the report name.
            Assert.Equal(0, entry.PluginID);
            Assert.Equal("Empty Net", entry.ReportName);
        }

        [Fact]
        public void CacheDocumentReplacesDescriptionAndSolution()
        {
            // The cache document is built with the same table writers the report uses, so the
            // reader can find a finding's text in it as a generated report would hold it.
            string cachePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".docx");
            using (var doc = WordprocessingDocument.Create(cachePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new Document(new Body());
                var cached = new VulnerabilityList { Id = "10002", Description = "Reviewed text." + System.Environment.NewLine + "Second line.", Solution = "Reviewed fix.", Evidence = "" };
                var body = doc.MainDocumentPart.Document.Body;
                body.Append(new[] { cached }.InsertTableRemediation());
                body.Append(doc.MainDocumentPart.Document.InsertTableVuln(cached));
            }

            var list = VulnerabilityList.buildVulnerabilityListFromNessus(Write(Scan, ".nessus"), "A1", Worker(), false, false, false, cachePath);

            // Plugin 10001 is not in the cache, so it keeps the description from the scan.
            Assert.Equal("The server offers weak ciphers.", list[0].Description);
            // A multi-line description survives the round trip through the Word tables with its
            // line break intact.
            Assert.Equal("Reviewed text." + System.Environment.NewLine + "Second line.", list[1].Description);
            Assert.Equal("Reviewed fix.", list[1].Solution);
        }
    }
}
