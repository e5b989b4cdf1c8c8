/*
 * Reads an Nmap XML scan into a map from host address to that host's ports, for the report table
 * builders. ParseNmap makes one pass over every host and port element and fills six parallel lists
 * that share one index per port. A second pass over those lists groups the entries by address and
 * drops repeated port numbers. Each port becomes a VulnNmap that holds only strings. TestWord
 * writes a Word file holding one styled, empty table.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.NmapReport.TableHelper;
using NessusReport.Styler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;

namespace NessusReport.NmapReport
{
    public class NmapXMLParse
    {
        private const string Blue = "#4472c4";
        private const string White = "#ffffff";
        /// <summary>
        /// A missing address element or state element, or a missing addr, portid, protocol or state
        /// attribute, throws a NullReferenceException, because .Value is read unchecked. The
        /// service element and its product and version attributes are optional. Hosts keep the
        /// order in which they first appear, and ports keep their order in the file.
        /// </summary>
        public static Dictionary<string, List<VulnNmap>> ParseNmap(String nmapSource)
        {
            String ip = "";
            String port;
            String state;
            String service;
            String product = "Unknown";
            // The six lists grow together, one entry per port, so index i in each list describes
            // the same port. Any change must add to all six lists.
            ArrayList portIdList = new ArrayList(), portState = new ArrayList(), ipAddressList = new ArrayList(), nameList = new ArrayList(), protocolList = new ArrayList(), productList = new ArrayList();
            List<VulnNmap> list;
            Dictionary<String, List<VulnNmap>> ret = new Dictionary<string, List<VulnNmap>>();



            XElement xel = XElement.Load(nmapSource);
            // Re-parsing the loaded element's text gives a document whose Root is that element, so
            // Elements("host") reads the scan's top-level host entries.
            XDocument doc = XDocument.Parse(xel.ToString());

            foreach (XElement host in doc.Root.Elements("host"))
            {


                // Only the first address element is read, so a host that lists several addresses
                // is keyed by whichever one comes first.
                var address = host.Element("address");
                ip = address.Attribute("addr").Value;

                foreach (XElement ports in host.Elements("ports"))
                {
                    foreach (XElement port1 in ports.Elements("port"))
                    {
                        port = port1.Attribute("portid").Value;
                        var protocol = port1.Attribute("protocol").Value;
                        var stateElem = port1.Element("state");
                        state = stateElem.Attribute("state").Value;
                        var servElem = port1.Element("service");
                        // Without a service element, both name and product fall back to
                        // placeholder text. With one, product is "product version" when both
                        // attributes exist, so product "httpd" and version "2.4" give "httpd 2.4".
                        if (servElem != null)
                        {
                            service = servElem.Attribute("name").Value;
                            if (servElem.Attribute("product") != null)
                            {
                                if (servElem.Attribute("version") != null)
                                {
                                    product = servElem.Attribute("product").Value + " " + servElem.Attribute("version").Value;
                                }
                                else
                                {
                                    product = servElem.Attribute("product").Value;
                                }


                            }
                            else
                            {
                                product = "Unknown";
                            }
                        }
                        else
                        {
                            service = "Service unknown";
                            product = "Unknown";
                        }



                        if (ip.Equals("10.32.37.200"))
                        {
                            Console.WriteLine();
                        }
                        ipAddressList.Add(ip);
                        nameList.Add(service);
                        portIdList.Add(port);
                        portState.Add(state);
                        protocolList.Add(protocol);
                        productList.Add(product);


                    }

                }

            }


            // The second pass builds the result: the first port seen for an address creates that
            // address's list, and later ports are appended to it.
            for (int i = 0; i < ipAddressList.Count; i++)
            {

                var vuln = new VulnNmap();
                vuln.portItem = portIdList[i].ToString();
                vuln.protocolItem = protocolList[i].ToString();
                vuln.nameItem = nameList[i].ToString();
                vuln.productItem = productList[i].ToString();
                vuln.portState = portState[i].ToString();

                if (ret.ContainsKey(ipAddressList[i].ToString()))
                {
                    list = ret[ipAddressList[i].ToString()];
                    // Duplicates are judged by port number alone, so 53/tcp followed by 53/udp on
                    // one host keeps only the tcp entry. A host that appears twice in the file
                    // merges into one list.
                    if (list.Exists(x => x.portItem == portIdList[i].ToString()))
                    {
                        //skip
                    }
                    else
                    {

                        list.Add(vuln);
                    }
                }
                else //altrimenti voglio aggiungere l'ip
                {
                    List<VulnNmap> ports = new List<VulnNmap>();
                    ports.Add(vuln);
                    ret.Add(ipAddressList[i].ToString(), ports);

                }
            }

            return ret;
        }



        /// <summary>
        /// Creates the file at a fixed path and adds a main part, a body and one table styled by
        /// TableStyler, with no rows, then saves it.
        /// </summary>
        public static void TestWord(Dictionary<String, List<VulnNmap>> vulnerabilities)
        {
            string docName = @"C:\profili\user01\Desktop\nessus-beta\Test_FinalN.docx";

            using (WordprocessingDocument wordDocument = WordprocessingDocument.Create(docName, WordprocessingDocumentType.Document))
            {

                MainDocumentPart mainPart = wordDocument.AddMainDocumentPart();
                mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                Body body = mainPart.Document.AppendChild(new Body());

                Document doc = wordDocument.MainDocumentPart.Document;


                Table table = new Table();

                TableStyler.AddTableProperties(table);


                doc.Body.Append(table);

                doc.Save();
            }
        }
    }

    /// <summary>
    /// Plain holder for one scanned port. Every field is text read from the XML, and the port
    /// number is kept as a string, so comparisons between ports are textual.
    /// </summary>
    public class VulnNmap
    {
        public String portItem { get; set; }
        public String portState { get; set; }
        public String nameItem { get; set; }
        public String protocolItem { get; set; }
        public String productItem { get; set; }


        public VulnNmap(string portItem, string portState, string nameItem, string protocolItem, string productItem)
        {
            this.portItem = portItem;
            this.portState = portState;
            this.nameItem = nameItem;
            this.protocolItem = protocolItem;
            this.productItem = productItem;
        }

        public VulnNmap()
        {


        }
    }
}
