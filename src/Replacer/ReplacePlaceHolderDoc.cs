/*
 * Fills the placeholders of a report template opened as a WordprocessingDocument.
 * ReplacePlaceHolders makes four passes over the main part: table cells, header paragraphs, footer
 * texts, and top-level body paragraphs with their text boxes. Each pass matches its own keywords
 * with its own case rule. The report name is formatted differently in the header, the text boxes
 * and plain body text. Section markers such as {nmap} are blanked rather than filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;


namespace NessusReport.Replacer
{
    internal class ReplacePlaceHolderDoc
    {
        public static void ReplacePlaceHolders(WordprocessingDocument wdDoc, String RptName, String ActivityCode)
        {


            // Keywords and Replacements pair up by index, so both arrays must keep the same length
            // and order.
            String[] Keywords = { "reportname", "is.today",  "activity.code" };
            
        // The date uses the current culture's short date pattern.
        String[] Replacements = { RptName, DateTime.Now.ToShortDateString() , ActivityCode};

            //fase di sostituzione delle tabelle
            List<Table> tableElements = wdDoc.MainDocumentPart.Document.Descendants<Table>().ToList();

            // Descendants also reaches tables nested inside other tables.
            foreach (Table tabEle in tableElements)
            {

                
                var tableRow = tabEle.Elements<TableRow>();
                
                foreach (TableRow tr in tableRow)
                {


                    var tableCell = tr.Elements<TableCell>();
               

                foreach(TableCell tc  in tableCell)
                    {

                        
                        

                        for (int p = 0; p < Keywords.Count(); p++)
                        {

                            // A match rebuilds the whole cell: its paragraphs are replaced by one
                            // unformatted paragraph holding the cell text lowercased, with the
                            // keyword swapped for its value. A cell reading "Report: ReportName"
                            // becomes "report: " followed by RptName as given. Cell properties
                            // stay, and because InnerText is read again, later keywords are found
                            // in the rebuilt text too.
                            if (tc.InnerText.ToLower().Contains(Keywords[p]))
                            {
                                
                                Run run = new Run();
                                run.AppendChild(new Text(tc.InnerText.ToLower().Replace(Keywords[p], Replacements[p])));
                                tc.RemoveAllChildren<Paragraph>();
                                tc.AppendChild(new Paragraph(run));
                                
                                Console.WriteLine("PlaceHolder " + Keywords[p] + " Sostituito con "+ Replacements[p]);
                            }
                        }

                    }


                }

            }
            //header
            foreach (DocumentFormat.OpenXml.Packaging.HeaderPart headerPart in wdDoc.MainDocumentPart.HeaderParts)
            {


                // The texts are listed first, because a match empties their paragraph.
                foreach (var text in headerPart.RootElement.Descendants<Text>().ToList())
                {

                    
                    
                    
                    // Parent.Parent of a Text is the element holding its run, usually the
                    // paragraph. That element is emptied and rebuilt, centered, with a single run;
                    // the other texts it held are then detached and skipped.
                    if (text.Parent.Parent?.InnerText.Contains("ReportName") == true)
                    {

                        // Unlike the table and body passes, the header match on "ReportName" is
                        // case-sensitive.
                        ParagraphProperties paragraphProperties3 = new ParagraphProperties();
                        Justification justification3 = new Justification() { Val = JustificationValues.Center };

                        paragraphProperties3.Append(justification3);



                        Console.WriteLine("Header sostituito ");

                        //pulisco il Paragraph
                        var paragraph = text.Parent.Parent;
                        //aggiungo proprietà assente per allineamento
                        paragraph.RemoveAllChildren();

                        // Appending the properties right after emptying the paragraph makes them
                        // its first child, which is where Word expects paragraph properties.
                        paragraph.Append(paragraphProperties3);

                        var run3 = paragraph.AppendChild(new Run());
                        //rimetto il testo del Placeholder ma modificato
                        if (RptName.StartsWith("RP"))
                        {
                            // Names starting with "RP" appear alone. Other names get ActivityCode
                            // and a hyphen in front, so activity "A1" and name "Scan" give
                            // "A1-Scan".
                            run3.AppendChild(new Text(RptName));
                        }
                        else{ 
                            run3.AppendChild(new Text(ActivityCode+"-"+RptName));
                        }
                        
                       

                    }
                   
                }
                
            }


            //footer
            foreach (DocumentFormat.OpenXml.Packaging.FooterPart footerPart in wdDoc.MainDocumentPart.FooterParts)
            {


                // Only the Text value changes here, so the live descendant sequence can be walked
                // directly. The whole text is lowercased, so "Date: is.today" becomes "date: "
                // plus the short date.
                foreach (var text in footerPart.RootElement.Descendants<Text>())
                {
                  
                    
                    if (text.InnerText.ToLower().Contains("is.today"))
                    {
                        Console.WriteLine("Footer sostituito ");
                        text.Text = text.Text.ToLower().Replace("is.today", DateTime.Now.ToShortDateString());
                    }
                }

            }



            //fase di sostituzione dei placeholder
            var body = wdDoc.MainDocumentPart.Document.GetFirstChild<Body>();

            // Elements returns only the body's direct paragraphs, so this pass does not touch
            // paragraphs inside tables.
            var Paragraphlist = body.Elements<Paragraph>();

            foreach (Paragraph body_p in Paragraphlist)
            {
                foreach (var txBoxCont in body_p.Descendants<TextBoxContent>())
                {
                    foreach (var text in txBoxCont.Descendants<Text>())
                    {

                        if (text.InnerText.ToLower().Contains("reportname"))
                        {

                            if (RptName.StartsWith("RP"))
                            {
                                // The case-insensitive Regex.Replace keeps the rest of the text
                                // and its case. Here a non-RP name gets its prefix with an
                                // underscore, unlike the hyphen used in the header.
                                text.Text = Regex.Replace(text.Text, "reportname", RptName, RegexOptions.IgnoreCase);
                            }
                            else
                            {
                                text.Text = Regex.Replace(text.Text, "reportname", ActivityCode+"_"+RptName, RegexOptions.IgnoreCase);
                            }
                            

                            Console.WriteLine("textBox sostituito ");

                        }



                    }
                }


                // Only texts in runs placed directly under the paragraph are checked. The tests
                // run in sequence on the same text, so once one test blanks it, the later tests no
                // longer match.
                foreach (var run in body_p.Elements<Run>())
                {
                    foreach (var text in run.Elements<Text>())
                    {
                        // {List} is matched case-sensitively and tech.report only as the whole
                        // text. {nmap} and {remedplan} match in any case, anywhere in the text.
                        if (text.Text.Contains("{List}"))
                        {

                        


                            text.Text = "";
                        }
                        if (text.Text.ToLower().Equals("tech.report"))
                        {
                            text.Text = "";
                        }

                        
                        if (text.Text.ToLower().Contains("{nmap}"))
                        {
                            text.Text = "";
                        }
                        if (text.Text.ToLower().Contains("{remedplan}"))
                        {
                            text.Text = "";
                        }
                        

                        // Here the entire text is replaced by RptName alone, with no activity code
                        // and none of the surrounding words kept.
                        if (text.Text.ToLower().Contains("reportname"))
                        {
                            text.Text= RptName;

                        }
                        
                    }






                }


            }


        }
    }
}
