/*
 * Tests the nmap side of the report. NmapXMLParse.ParseNmap turns an nmap XML file into a list of
 * ports per host address. AddTableNmap.AddNmapRow writes one Word table row per port and merges
 * the host cell down over rows for the same host.
 */
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.NmapReport;
using NessusReport.NmapReport.TableHelper;
using Xunit;

namespace NessusReport.Tests
{
    public class NmapTests
    {
        [Fact]
        public void ParseNmapKeepsEachPortOnceAndSkipsHostsWithoutPorts()
        {
            // Port 53 appears for both tcp and udp. Port 9999 is filtered and has no service
            // element, and the second host has no ports element at all.
            string xml = @"<nmaprun>
  <host><address addr=""10.0.0.5"" addrtype=""ipv4""/><ports>
    <port protocol=""tcp"" portid=""53""><state state=""open""/><service name=""domain"" product=""dnsmasq"" version=""2.80""/></port>
    <port protocol=""udp"" portid=""53""><state state=""open""/><service name=""domain""/></port>
    <port protocol=""tcp"" portid=""9999""><state state=""filtered""/></port>
  </ports></host>
  <host><address addr=""10.0.0.6"" addrtype=""ipv4""/></host>
</nmaprun>";

            var ports = NmapXMLParse.ParseNmap(NessusReaderTests.Write(xml, ".xml"));

            // A host with no ports produces no entry.
            var host = Assert.Single(ports);
            Assert.Equal("10.0.0.5", host.Key);
            // The udp 53 entry repeats a port number already seen, so only the first one, on tcp,
            // is kept.
            Assert.Equal(new[] { "53", "9999" }, host.Value.Select(p => p.portItem));
            Assert.Equal("tcp", host.Value[0].protocolItem);
            // Product and version are joined with a single space.
            Assert.Equal("dnsmasq 2.80", host.Value[0].productItem);
            // A port without a service element gets the name "Service unknown".
            Assert.Equal("Service unknown", host.Value[1].nameItem);
            Assert.Equal("filtered", host.Value[1].portState);
        }

        [Fact]
        public void AddNmapRowMergesTheHostCellDown()
        {
            var table = new Table();
            // Index 0 starts a vertical merge (Restart) on the host cell, and index 1 continues it
            // (Continue), so the rows show a single host cell.
            var first = AddTableNmap.AddNmapRow(table, new TableRow(), new[] { "10.0.0.5", "YES", "tcp", "53" }, 0);
            var next = AddTableNmap.AddNmapRow(table, new TableRow(), new[] { "10.0.0.5", "YES", "tcp", "9999" }, 1);

            Assert.Equal(MergedCellValues.Restart, first.Elements<TableCell>().First().Descendants<VerticalMerge>().Single().Val.Value);
            Assert.Equal(MergedCellValues.Continue, next.Elements<TableCell>().First().Descendants<VerticalMerge>().Single().Val.Value);
            // The continued row still carries the host text in its first cell; the merge only
            // hides it.
            Assert.Equal(new[] { "10.0.0.5", "YES", "tcp", "9999" }, next.Elements<TableCell>().Select(c => c.InnerText));
        }
    }
}
