/*
 * Looks up vulnerability details from Tenable plugin pages, Tenable plugin search and NVD entries
 * by scraping their HTML, with each page fetched through ConnHandler.CreateConnection.
 * TenableWebInfo reads a plugin page into a WebParser record holding its text sections and CVSS
 * score and vector. GetTenableVector searches Tenable for a plugin title, finds the row whose cell
 * equals that title, and passes the row's plugin ID and link to TenableWebInfo to get the vector.
 * NistParser reads an NVD page for a securitytracker.com reference and returns the text after that
 * page's "Impact" label.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace NessusReport.HTTPConn
{
    public class WebParser
    {
        /// <summary>
        /// Text fields filled by TenableWebInfo; a section missing from the page stays an empty
        /// string.
        /// </summary>
        public string Description { get; set; }
        public string Solution { get; set; }
        public string Base_Score { get; set; }
        public string Vector_score { get; set; }
        public string Synopsis { get; set; }

        public WebParser() { }
        public WebParser(string synopsis,string description, string solution, string base_Score, string vector_score)
        {
            Synopsis = synopsis;
            Description = description;
            Solution = solution;
            Base_Score = base_Score;
            Vector_score = vector_score;
        }

        /// <summary>
        /// One static dictionary is reused by every call: TenableWebInfo clears it first and
        /// returns this same instance, so a caller must copy entries it needs before calling again.
        /// </summary>
        private static Dictionary<int, WebParser> TenableParser = new Dictionary<int, WebParser>();

        /// <summary>
        /// Returns a one-entry dictionary keyed by PluginID. When the ID page has no content block
        /// it falls back to link, a site-relative path such as one taken from search results; when
        /// that page has none either, the dictionary is empty.
        /// </summary>
        public static IDictionary<int, WebParser> TenableWebInfo(int PluginID, string link = "")
        {
            TenableParser.Clear();
            string url = "https://www.tenable.com/plugins/nessus/"+ PluginID;
            var doc = ConnHandler.CreateConnection(url);
            string description = "", solution = "", base_Score = "", vector_score = "",synopsis ="";
            // Plugin text sections are looked for inside div elements whose class attribute is
            // exactly col-md-8.
            HtmlNodeCollection blocks = doc.DocumentNode.SelectNodes("//div[@class='col-md-8']");
            if (blocks == null)
            {
                url = "https://www.tenable.com"+link;
                doc = ConnHandler.CreateConnection(url);
                blocks = doc.DocumentNode.SelectNodes("//div[@class='col-md-8']");
            }
            // If the fallback page also lacks the block, the dictionary is returned empty.
            if (blocks == null) return TenableParser;
            foreach (var plugInfo in blocks)
            {
                foreach (var child in plugInfo.ChildNodes)
                {
                    // Headings sit two levels below each block and must match "Synopsis",
                    // "Description" or "Solution" exactly; everything after a matching heading is
                    // then gathered.
                    foreach (var heading in child.ChildNodes)
                    {
                        if (heading.InnerText.Equals("Synopsis")){
                            for (var nextNode = heading.NextSibling;nextNode != null;nextNode = nextNode.NextSibling){
                                // Each following sibling adds its decoded inner text plus a
                                // newline, so a heading with two following paragraphs yields two
                                // lines.
                                synopsis += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        if (heading.InnerText.Equals("Description"))
                        {
                            for (var nextNode = heading.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                description += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        if (heading.InnerText.Equals("Solution"))
                        {
                            for (var nextNode = heading.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                solution += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        
                    }
                }
                // Score headings are searched over the whole document, not just the current block.
                HtmlNodeCollection scoreHeadings = doc.DocumentNode.SelectNodes("//h5[@class='u-m-t-1']");
                if(scoreHeadings != null)
                {
                    foreach (var scoreHeading in scoreHeadings)
                    {
                        // When both headings are present, whichever is processed later overwrites
                        // the base score and vector, so in document order the last one wins.
                        if (scoreHeading.InnerText.Equals("CVSS v3.0"))
                        {
                             for (var nextNode = scoreHeading.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                             {
                                 // Only a row whose first child mentions the label is read, and
                                 // its second child holds the value.
                                 foreach (var scoreRow in nextNode.ChildNodes)
                                 {
                                     if (scoreRow.HasChildNodes)
                                     {
                                         if (scoreRow.ChildNodes[0].InnerText.Contains("Base Score"))
                                         {
                                             string score = scoreRow.ChildNodes[1].InnerText;
                                             // The score is parsed and written with the invariant
                                             // culture and one decimal, so "10" becomes "10.0" and
                                             // "7.5" stays "7.5" whatever the machine's locale;
                                             // text that is not a number makes double.Parse throw.
                                             base_Score = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0}", double.Parse(score, CultureInfo.InvariantCulture));
                                         }
                                         if (scoreRow.ChildNodes[0].InnerText.Contains("Vector"))
                                         {
                                             vector_score = scoreRow.ChildNodes[1].InnerText;
                                         }
                                     }

                                 }
                             }
                        }
                        else if(scoreHeading.InnerText.Equals("CVSS v2.0"))
                        {
                            for (var nextNode = scoreHeading.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                foreach (var scoreRow in nextNode.ChildNodes)
                                {
                                    if (scoreRow.HasChildNodes)
                                    {
                                        if (scoreRow.ChildNodes[0].InnerText.Contains("Base Score"))
                                        {
                                            string score = scoreRow.ChildNodes[1].InnerText;
                                            base_Score = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0}", double.Parse(score, CultureInfo.InvariantCulture));
                                        }
                                        if (scoreRow.ChildNodes[0].InnerText.Contains("Vector"))
                                        {
                                            vector_score = scoreRow.ChildNodes[1].InnerText;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no score headings at all, defaults are set; if headings exist but no
                    // row matches, the score and vector stay empty strings.
                    base_Score = "0.0";
                    vector_score = "N/A";
                }
                // Set rather than added, as a page can hold more than one col-md-8 block.
                TenableParser[PluginID] = new WebParser(synopsis,description, solution, base_Score, vector_score);
            }
            return TenableParser;
        }

        /// <summary>
        /// Returns the CVSS vector of the plugin whose title equals description, or an empty string
        /// when no search results table is found.
        /// </summary>
        public static string GetTenableVector(string description)
        {
            string pluginId = "", result = "";
            // The title is URL-encoded into the query, so &, #, + and quotes reach the search as
            // they are.
            string query = description;
            string url = "https://www.tenable.com/plugins/search?q="+HttpUtility.UrlEncode(query);
            var doc = ConnHandler.CreateConnection(url);
            HtmlNodeCollection tables = doc.DocumentNode.SelectNodes("//table[@class='table']");
            if (tables == null)
            {
                // Retry with a shorter query: text after the first "()" is dropped, so "Foo ()
                // Bar" searches for "Foo ".
                if (query.Contains("()"))
                {
                    string[] parts = query.Split(new string[] { "()" }, 2, StringSplitOptions.RemoveEmptyEntries);
                    query = parts[0];
                }
                // Then only the text after the first "/" is kept, so "Apache / Tomcat" searches
                // for " Tomcat".
                if (query.Contains("/"))
                {
                    string[] parts = query.Split(new string[] { "/" }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // With RemoveEmptyEntries a leading or trailing "/" leaves a single entry, which
                    // is then the one kept.
                    query = parts.Last();
                }
                url = "https://www.tenable.com/plugins/search?q=" + HttpUtility.UrlEncode(query);
                doc = ConnHandler.CreateConnection(url);
                tables = doc.DocumentNode.SelectNodes("//table[@class='table']");
            }
            if (tables == null) return result;
            foreach (var table in tables)
            {
                foreach (var section in table.ChildNodes)
                {
                    if (section.Name.Equals("tbody"))
                    {
                        foreach (var row in section.ChildNodes)
                        {
                            foreach (var cell in row.ChildNodes)
                            {
                                // The decoded cell text is compared with the full original
                                // description, not with the shortened query, so a retry only finds
                                // exact title matches.
                                if (HttpUtility.HtmlDecode(cell.InnerText).Equals(description))
                                {
                                    // The row's first child gives both the plugin ID text and,
                                    // through its own first child, the href used as the fallback
                                    // link; an ID that is not an integer makes int.Parse throw.
                                    pluginId = row.ChildNodes.ElementAt(0).InnerText;
                                    string link = row.ChildNodes.ElementAt(0).ChildNodes.ElementAt(0).Attributes["href"].Value;
                                    WebParser web;
                                    // Each matching row overwrites result, so the last matching
                                    // row's vector is returned.
                                    if (TenableWebInfo(int.Parse(pluginId), link).TryGetValue(int.Parse(pluginId), out web)) result = web.Vector_score;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the Impact text from the securitytracker.com page referenced by the NVD entry,
        /// or text ending in " N/A" when any step throws.
        /// </summary>
        public static string NistParser(string CVE)
        {
            string url = "https://nvd.nist.gov/vuln/detail/" + CVE;
            var doc = ConnHandler.CreateConnection(url);
            string trackerUrl ="";
            string result = "";
            try
            {
                HtmlNodeCollection cells = doc.DocumentNode.SelectNodes("//td[@data-testid]");
                
                // If no cell carries data-testid, cells is null and the foreach throws, which the
                // catch turns into " N/A".
                foreach (var cell in cells)
                {
                    var att = cell.Attributes["data-testid"];
                    
                  if (att.Value.Contains("vuln-hyperlinks-link"))
                  {
                      if (cell.InnerText.Contains("securitytracker.com"))
                      {
                          // A later securitytracker.com link replaces an earlier one, so the last
                          // one listed is used.
                          trackerUrl = cell.InnerText;
                      }
                  }
                }
                // When no tracker link was found, trackerUrl is still empty and the Uri
                // constructor in CreateConnection throws, ending in " N/A".
                var trackerDoc = ConnHandler.CreateConnection(trackerUrl);
                var boldNodes = trackerDoc.DocumentNode.SelectNodes("//b");
                foreach(var b in boldNodes)
                {
                    if(b.InnerText.Contains("Impact"))
                    {
                      for(var nextNode = b.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                        {
                            // Siblings after each bold node mentioning "Impact" are trimmed and
                            // joined with no separator.
                            result += HtmlEntity.DeEntitize(nextNode.InnerText.Trim());
                        }
                    }

                }
            }
            catch (System.Exception)
            {
                // Appended, so text gathered before the exception is kept in front of " N/A".
                result += " N/A";
            }
           
            return result;
        }
    }
}
