/*
 * Tests WebParser lookups, which are served from web.json through the proxy the test run sets.
 * They cover plugin page text and CVSS values, vector search by plugin title and CVE descriptions.
 * The last test turns on web lookup in the Nessus reader and checks that web text replaces the
 * scan text, while grouping by host and port stays the same.
 */
using System;
using NessusReport.HTTPConn;
using NessusReport.VulnClass;
using Xunit;

namespace NessusReport.Tests
{
    /// <summary>
    /// Runs against the web stand-in (stubs/web) that tests/run.sh starts and names in http_proxy,
    /// with the pages of web.json.
    /// </summary>
    public class WebParserTests
    {
        [Fact]
        public void TenableWebInfoReadsThePluginPageAndFallsBackToTheLink()
        {
            // Every text field read from the plugin page ends with Environment.NewLine.
            var tls = TenableWebInfo(10001);
            Assert.Equal("The remote service supports weak ciphers." + Environment.NewLine, tls.Synopsis);
            Assert.Equal("The remote host supports SSL ciphers that offer weak encryption." + Environment.NewLine, tls.Description);
            Assert.Equal("Reconfigure the service to avoid weak ciphers." + Environment.NewLine, tls.Solution);
            Assert.Equal("5.0", tls.Base_Score);
            Assert.Equal("CVSS2#AV:N/AC:L/Au:N/C:P/I:N/A:N", tls.Vector_score);

            // Given an explicit link, the lookup reads that page. Without the link, plugin 10003
            // yields an empty dictionary.
            var legacy = WebParser.TenableWebInfo(10003, "/plugins/nessus/10003/legacy")[10003];
            Assert.Equal("Remove the service." + Environment.NewLine, legacy.Solution);
            // A page without CVSS data gives a base score of "0.0" and the vector "N/A".
            Assert.Equal("0.0", legacy.Base_Score);
            Assert.Equal("N/A", legacy.Vector_score);
            Assert.Empty(WebParser.TenableWebInfo(10003));
        }

        /// <summary>
        /// The lookup returns a dictionary keyed by plugin ID, and this helper takes the entry for
        /// the ID it asked for.
        /// </summary>
        private static WebParser TenableWebInfo(int pluginId)
        {
            return WebParser.TenableWebInfo(pluginId)[pluginId];
        }

        [Fact]
        public void GetTenableVectorFindsAnExactTitleAndRetriesWithoutParentheses()
        {
            // An exact title match returns the CVSS 3 vector. A title with empty parentheses and
            // an unknown title both give "".
            Assert.Equal("CVSS:3.0/AV:N/AC:L/PR:N/UI:N/S:U/C:L/I:N/A:N", WebParser.GetTenableVector("Web Server Banner"));
            Assert.Equal("", WebParser.GetTenableVector("Web Server () Banner"));
            Assert.Equal("", WebParser.GetTenableVector("No Such Plugin"));
            // Titles containing '+' and '&' are still found, and here the match returns a
            // CVSS2-form vector.
            Assert.Equal("CVSS2#AV:L/AC:L/Au:N/C:P/I:P/A:P", WebParser.GetTenableVector("Visual C++ Runtime & Libraries Detection"));
        }

        [Fact]
        public void NistParserFollowsTheTrackerLink()
        {
            Assert.Equal("A remote user can read encrypted traffic.", WebParser.NistParser("CVE-2020-0001"));
            // A CVE whose page has no description gives " N/A", with a leading space.
            Assert.Equal(" N/A", WebParser.NistParser("CVE-2020-0002"));
        }

        [Fact]
        public void NessusReaderTakesWebInfoForFindingsOutsideTheCache()
        {
            // The fourth argument set to true turns on the web lookup; the cache path stays empty.
            var list = VulnerabilityList.buildVulnerabilityListFromNessus(NessusReaderTests.Write(NessusReaderTests.Scan, ".nessus"),
                "A1", NessusReaderTests.Worker(), true, false, false, "");

            Assert.Equal("The remote host supports SSL ciphers that offer weak encryption." + Environment.NewLine, list[0].Description);
            Assert.Equal("5.0", list[0].Cvss_base_score);
            // Plugin 10002 has no synopsis in the scan, so this text can only come from the web
            // page.
            Assert.Equal("The web server discloses its version." + Environment.NewLine, list[1].Synopsis);
            Assert.Equal("CVSS:3.0/AV:N/AC:L/PR:N/UI:N/S:U/C:L/I:N/A:N", list[1].Cvss_vector);
            // Web text changes the fields of a finding but not its list of host and port services.
            Assert.Equal(new[] { "10.0.0.5:80/tcp", "10.0.0.5:8080/tcp" }, list[1].getVulnerableServices());
        }
    }
}
