using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace NessusReport.HTTPConn
{
    /// <summary>
    /// Holds the plugin details scraped from the public plugin pages and builds the dictionaries
    /// returned to callers.
    /// </summary>
    public class WebParser
    {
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
        /// This cache is shared and cleared on every TenableWebInfo call, so callers get back the
        /// same instance and it holds at most one plugin.
        /// </summary>
        private static Dictionary<int, WebParser> TenableParser = new Dictionary<int, WebParser>();
        private static WebParser tenable = new WebParser();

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
            HtmlNodeCollection t = null;
            t = doc.DocumentNode.SelectNodes("//div[@class='col-md-8']");
            if (t == null)
            {
                url = "https://www.tenable.com"+link;
                doc = ConnHandler.CreateConnection(url);
                t = doc.DocumentNode.SelectNodes("//div[@class='col-md-8']");
            }
            // If the fallback page also lacks the block, the dictionary is returned empty.
            if (t == null) return TenableParser;
            foreach (var plugInfo in t)
            {
                HtmlNodeCollection node0 = plugInfo.ChildNodes;
                foreach (var child in node0)
                {
                    HtmlNodeCollection childnode0 = child.ChildNodes;
                    foreach (var child1 in childnode0)
                    {
                        // Everything after the heading among the same siblings is appended, one
                        // line per node, with entities decoded.
                        if (child1.InnerText.Equals("Synopsis")){
                            for (var nextNode = child1.NextSibling;nextNode != null;nextNode = nextNode.NextSibling){
                                synopsis += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        if (child1.InnerText.Equals("Description"))
                        {
                            for (var nextNode = child1.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                description += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        if (child1.InnerText.Equals("Solution"))
                        {
                            for (var nextNode = child1.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                solution += HtmlEntity.DeEntitize(nextNode.InnerText + Environment.NewLine);
                            }
                        }
                        
                    }
                }
                // This searches the whole document rather than plugInfo, so each matching content
                // block re-reads the same scores.
                HtmlNodeCollection t0 = doc.DocumentNode.SelectNodes("//h5[@class='u-m-t-1']");
                if(t0 != null)
                {
                    foreach (var v0 in t0)
                    {
                        // Both versions write to the same fields, and the later heading in
                        // document order wins, so with both present the v2.0 values usually
                        // replace the v3.0 ones.
                        if (v0.InnerText.Equals("CVSS v3.0"))
                        {
                             for (var nextNode = v0.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                             {
                                 HtmlNodeCollection node00 = nextNode.ChildNodes;
                                 foreach (var child0 in node00)
                                 {
                                     if (child0.HasChildNodes)
                                     {
                                         if (child0.ChildNodes[0].InnerText.Contains("Base Score"))
                                         {
                                             string b = child0.ChildNodes[1].InnerText;
                                             // Normalises to one decimal with invariant culture.
                                             // For example "7" becomes "7.0" and "9.80" becomes
                                             // "9.8"; text that is not a number throws
                                             // FormatException.
                                             base_Score = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0}", double.Parse(b, CultureInfo.InvariantCulture));
                                         }
                                         if (child0.ChildNodes[0].InnerText.Contains("Vector"))
                                         {
                                             vector_score = child0.ChildNodes[1].InnerText;
                                         }
                                     }

                                 }
                             }
                        }
                        else if(v0.InnerText.Equals("CVSS v2.0"))
                        {
                            for (var nextNode = v0.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                            {
                                HtmlNodeCollection node00 = nextNode.ChildNodes;
                                foreach (var child0 in node00)
                                {
                                    if (child0.HasChildNodes)
                                    {
                                        if (child0.ChildNodes[0].InnerText.Contains("Base Score"))
                                        {
                                            string b = child0.ChildNodes[1].InnerText;
                                            base_Score = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0}", double.Parse(b, CultureInfo.InvariantCulture));
                                        }
                                        if (child0.ChildNodes[0].InnerText.Contains("Vector"))
                                        {
                                            vector_score = child0.ChildNodes[1].InnerText;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                    // Pages without score headings get a neutral score and "N/A" as the vector.
                    base_Score = "0.0";
                    vector_score = "N/A";
                }
                tenable = new WebParser(synopsis,description, solution, base_Score, vector_score);
                // Set rather than added, as a page can hold more than one col-md-8 block.
                TenableParser[PluginID] = tenable;
            }
            return TenableParser;
        }

        /// <summary>
        /// Looks up a plugin by its exact title and returns its CVSS vector, or "" when no row
        /// matches.
        /// </summary>
        public static string GetTenableId(string description)
        {
            string Output = "", result = "";
            // The title is URL-encoded into the query, so &, #, + and quotes reach the search as
            // they are.
            string decode = description;
            string url = "https://www.tenable.com/plugins/search?q="+HttpUtility.UrlEncode(decode);
            var doc = ConnHandler.CreateConnection(url);
            HtmlNodeCollection t = doc.DocumentNode.SelectNodes("//table[@class='table']");
            if (t == null)
            {
                // Retry with a shorter query: first drop everything from "()" on, then keep only
                // the part after the first "/".
                if (decode.Contains("()"))
                {
                    string[] sc = decode.Split(new string[] { "()" }, 2, StringSplitOptions.RemoveEmptyEntries);
                    decode = sc[0].ToString();
                }
                if (decode.Contains("/"))
                {
                    string[] sc = decode.Split(new string[] { "/" }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // With RemoveEmptyEntries a leading or trailing "/" leaves a single entry, which
                    // is then the one kept.
                    decode = sc.Last().ToString();
                }
                url = "https://www.tenable.com/plugins/search?q=" + HttpUtility.UrlEncode(decode);
                doc = ConnHandler.CreateConnection(url);
                t = doc.DocumentNode.SelectNodes("//table[@class='table']");
            }
            if (t == null) return result;
            foreach (var child in t)
            {
                HtmlNodeCollection node0 = child.ChildNodes;
                foreach (var child0 in node0)
                {
                    if (child0.Name.Equals("tbody"))
                    {
                        HtmlNodeCollection node00 = child0.ChildNodes;
                        foreach (var child00 in node00)
                        {
                            HtmlNodeCollection node000 = child00.ChildNodes;
                            foreach (var child000 in node000)
                            {
                                HtmlNodeCollection node0000 = child000.ChildNodes;
                                
                                // Matches any cell of a result row against the original
                                // description; the first cell is taken as the plugin ID and holds
                                // its link.
                                if (HttpUtility.HtmlDecode(child000.InnerText).Equals(description))
                                {
                                    Output = node000.ElementAt(0).InnerText;
                                    string link = node000.ElementAt(0).ChildNodes.ElementAt(0).Attributes["href"].Value;
                                    IDictionary<int, WebParser> dict1 = new Dictionary<int, WebParser>();
                                    // int.Parse throws if the first cell's text is not a plain
                                    // integer.
                                    dict1 = TenableWebInfo(int.Parse(Output), link);
                                    WebParser web;
                                    if (dict1.TryGetValue(int.Parse(Output), out web)) result = web.Vector_score;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the security tracker reference listed on the CVE detail page and joins the text
        /// after its "Impact" heading. Any exception on the way adds " N/A" to whatever text was
        /// gathered before it.
        /// </summary>
        public static string NistParser(string CVE)
        {
            string url = "https://nvd.nist.gov/vuln/detail/" + CVE;
            var doc = ConnHandler.CreateConnection(url);
            string SecTechUrl ="";
            string result = "";
            try
            {
                HtmlNodeCollection t = doc.DocumentNode.SelectNodes("//td[@data-testid]");
                
                foreach (var v in t)
                {
                    var att = v.Attributes["data-testid"];
                    
                  if (att.Value.Contains("vuln-hyperlinks-link"))
                  {
                      if (v.InnerText.Contains("securitytracker.com"))
                      {
                          // When several links match, the last one listed wins.
                          SecTechUrl = v.InnerText;
                      }
                  }
                }
                string sec = SecTechUrl;
                var docTract = ConnHandler.CreateConnection(sec);
                var tractVect = docTract.DocumentNode.SelectNodes("//b");
                foreach(var b in tractVect)
                {
                    if(b.InnerText.Contains("Impact"))
                    {
                      for(var nextNode = b.NextSibling; nextNode != null; nextNode = nextNode.NextSibling)
                        {
                            result += HtmlEntity.DeEntitize(nextNode.InnerText.Trim());
                        }
                    }

                }
            }
            catch (System.Exception)
            {
                result += " N/A";
            }
           
            return result;
        }
    }
}
