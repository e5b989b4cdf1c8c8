using System.Drawing;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using NessusReport.VulnClass;
using WdColor = Microsoft.Office.Interop.Word.WdColor;

namespace NessusReport.Styler
{
    internal static class DocStyler
    {
        public static WdColor ConvertWdColor(string inputColor)
        {
            // FromHtml accepts "#RRGGBB" hex codes and named colours; input it cannot parse throws
            // instead of returning a default.
            System.Drawing.Color color = ColorTranslator.FromHtml(inputColor);
            // Word stores colours as BGR in one integer: red in the low byte, then green, then
            // blue. For example, "#FF8000" gives R=255, G=128, B=0, which is 255 + 0x100*128 =
            // 33023.
            return (WdColor)(color.R + 0x100 * color.G + 0x10000 * color.B);
        }

        /// <summary>
        /// Builds a "Titolo2" heading paragraph that holds the plugin name. Each call adds one new
        /// AbstractNum and one NumberingInstance to the numbering part, creating that part if
        /// needed, so every heading gets its own numbering definition.
        /// </summary>
        public static Paragraph ListPar(WordprocessingDocument document, VulnerabilityList vulnerability,
            int StartValue = 3, int start = 1)
        {
            Paragraph paragraph = new Paragraph()
            {
                RsidParagraphAddition = "005F3962",
                RsidParagraphProperties = "00330DA9",
                RsidRunAdditionDefault = "00330DA9"
            };
            // Create a NumberingDefinition part if it doesn't already exist.
            NumberingDefinitionsPart numberingPart = document.MainDocumentPart.NumberingDefinitionsPart;
            if (numberingPart == null)
            {
                numberingPart =
                    document.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>("NumberingDefinitionsPart001");
                Numbering element = new Numbering();
                element.Save(numberingPart);
            }

            // The new abstract id is the count plus one. It stays unique only while existing ids
            // run 1..n with no gaps.
            int numberingID = numberingPart.Numbering.Elements<AbstractNum>().Count() + 1;
            // Only level index 1 is defined, and its "%1.%2" text shows the level 0 counter
            // followed by this level's counter.
            Level level1 = new Level(new OpenXmlElement[]
            {
                new StartNumberingValue() { Val = start },
                new NumberingFormat() { Val = NumberFormatValues.Decimal },
                new LevelText() { Val = "%1.%2" }
            }) {LevelIndex = 1}; // Note level index is required.

            // AbstractNums elements must come before NumberingInstance elements, so chose first or last appropriately.
            AbstractNum abstractNum1 = new AbstractNum(new OpenXmlElement[] {level1}) {AbstractNumberId = numberingID};
            // When this is the first AbstractNum, the numbering element holds no other children
            // yet, so appending keeps the schema order.
            if (numberingID == 1)
            {
                // Append as last.
                numberingPart.Numbering.Append(abstractNum1);
            }
            else
            {
                // Insert after existing abstractNum.
                AbstractNum lastAbstractNum = numberingPart.Numbering.Elements<AbstractNum>().Last();
                // Inserting after the last AbstractNum keeps every AbstractNum ahead of the
                // NumberingInstance elements that are already there.
                numberingPart.Numbering.InsertAfter(abstractNum1, lastAbstractNum);
            }

            // NumberingInstance elements must come after all AbstractNum elements.
            // NumberingInstance elements must come before NumberingPictureBullet and NumberingBullet elements so said elements should only ever be appended.
            int numberId = numberingPart.Numbering.Elements<NumberingInstance>().Count() + 1;
            NumberingInstance numberingInstance1 = new NumberingInstance() {NumberID = numberId};
            AbstractNumId abstractNumId1 = new AbstractNumId() {Val = numberingID};
            numberingInstance1.Append(abstractNumId1);
            // The start override of level 1 belongs to the instance, after its abstract id.
            numberingInstance1.Append(new LevelOverride(new StartOverrideNumberingValue() {Val = StartValue}) {LevelIndex = 1});
            if (numberId == 1)
            {
                // Append as last.
                numberingPart.Numbering.Append(numberingInstance1);
            }
            else
            {
                // Insert after existing numberingInstance.
                NumberingInstance lastNumberingInstance = numberingPart.Numbering.Elements<NumberingInstance>().Last();
                numberingPart.Numbering.InsertAfter(numberingInstance1, lastNumberingInstance);
            }

            // The level reference has to match the LevelIndex of 1 set above, otherwise the
            // paragraph points at a level that is not defined.
            NumberingProperties numberingProperties = new NumberingProperties(new OpenXmlElement[]
            {
                new NumberingLevelReference() {Val = 1}, // Corresponds to level index 1 of this numbering instance.
                new NumberingId()
                {
                    Val = numberId // New numbering id to use for the new abstractNum instance formatting.
                }
            });
            SpacingBetweenLines spacingBetweenLines1 = new SpacingBetweenLines() {After = "0"};
            ParagraphMarkRunProperties paragraphMarkRunProperties1 = new ParagraphMarkRunProperties();
            RunFonts runFonts1 = new RunFonts() {Ascii = "Arial", HighAnsi = "Arial"};
            ParagraphProperties paragraphProperties =
                new ParagraphProperties(new OpenXmlElement[] {numberingProperties, spacingBetweenLines1})
                {
                    // The style id must already exist in the document's styles part, because this
                    // code does not create it.
                    ParagraphStyleId = new ParagraphStyleId() {Val = "Titolo2"}
                };
            paragraph.ParagraphProperties = paragraphProperties;
            paragraph.AppendChild(new Run(new OpenXmlElement[] {new Text(vulnerability.PluginName)}));
            return paragraph;
        }

        /// <summary>
        /// This reads the numbering part without a null check and calls Last() on its
        /// NumberingInstance elements, so it throws unless the part exists and already holds at
        /// least one instance. It adds its AbstractNum and the instance the paragraph refers to.
        /// </summary>
        public static Paragraph GeneratenumberingListTest(WordprocessingDocument document,
            VulnerabilityList vulnerability, int StartValue = 3, int start = 1)
        {
            NumberingDefinitionsPart numberingPart = document.MainDocumentPart.NumberingDefinitionsPart;
            var numberingID = numberingPart.Numbering.Elements<AbstractNum>().Count() + 1;
            // The restartNumberingAfterBreak attribute is set in the w15 namespace. Word reads
            // that namespace only when it is declared on the numbering root.
            AbstractNum abstractNum1 = new AbstractNum() {AbstractNumberId = numberingID};
            var element = new OpenXmlAttribute("w15", "restartNumberingAfterBreak",
                "http://schemas.microsoft.com/office/word/2012/wordml", "0");
            abstractNum1.SetAttribute(element);

            Paragraph paragraph1 = new Paragraph()
            {
                RsidParagraphMarkRevision = "005B5111",
                RsidParagraphAddition = "0012034F",
                RsidParagraphProperties = "005B5111",
                RsidRunAdditionDefault = "004A6864",
                ParagraphId = "555A4D6E",
                TextId = "49553577"
            };

            ParagraphProperties paragraphProperties1 = new ParagraphProperties();
            ParagraphStyleId paragraphStyleId1 = new ParagraphStyleId() {Val = "Titolo2"};

            Level level1 = new Level() {LevelIndex = 1};
            StartNumberingValue startNumberingValue1 = new StartNumberingValue() {Val = 1};
            StartOverrideNumberingValue startOverrideNumberingValue1 = new StartOverrideNumberingValue() {Val = StartValue};
            NumberingFormat numberingFormat1 = new NumberingFormat() {Val = NumberFormatValues.LowerLetter};
            LevelJustification levelJustification1 = new LevelJustification() {Val = LevelJustificationValues.Left};
            PreviousParagraphProperties previousParagraphProperties1 = new PreviousParagraphProperties();

            NumberingProperties numberingProperties1 = new NumberingProperties();
            NumberingLevelReference numberingLevelReference1 = new NumberingLevelReference() {Val = 1};

            // The new id is one more than the last instance's NumberID, not a count, so it still
            // holds when ids have gaps, as long as the last element carries the highest id.
            var newNumberId = (int) numberingPart.Numbering.Elements<NumberingInstance>().Last().NumberID + 1;
            NumberingId numberingId1 = new NumberingId() {Val =newNumberId};

            LevelText levelText1 = new LevelText() {Val = "%4."};


            level1.Append(startNumberingValue1);
            level1.Append(numberingFormat1);
            level1.Append(levelText1);
            level1.Append(levelJustification1);
            level1.Append(previousParagraphProperties1);

            abstractNum1.Append(level1);
            numberingPart.Numbering.InsertAfter(abstractNum1, numberingPart.Numbering.Elements<AbstractNum>().LastOrDefault());
            numberingPart.Numbering.InsertAfter(new NumberingInstance(new AbstractNumId() {Val = numberingID},
                new LevelOverride(startOverrideNumberingValue1) {LevelIndex = 1}) {NumberID = newNumberId}, numberingPart.Numbering.Elements<NumberingInstance>().Last());

            numberingProperties1.Append(numberingLevelReference1);
            numberingProperties1.Append(numberingId1);

            paragraphProperties1.Append(paragraphStyleId1);
            paragraphProperties1.Append(numberingProperties1);

            Run run1 = new Run() {RsidRunProperties = "005B5111"};
            Text text1 = new Text();
            text1.Text = "Test";

            run1.Append(text1);

            paragraph1.Append(paragraphProperties1);
            paragraph1.Append(run1);


            return paragraph1;
        }


        /// <summary>
        /// The new AbstractNum takes one more than the highest AbstractNumberId in the part, which
        /// may be newly created and empty.
        /// </summary>
        public static Paragraph GeneratenumberingList(this WordprocessingDocument document,
            VulnerabilityList vulnerability, int StartValue = 3, int start = 1)
        {
            Paragraph paragraph = new Paragraph
            {
                RsidParagraphAddition = "005F3962",
                RsidParagraphProperties = "00330DA9",
                RsidRunAdditionDefault = "00330DA9"
            };
            // Create a NumberingDefinition part if it doesn't already exist.
            NumberingDefinitionsPart numberingPart = document.MainDocumentPart.NumberingDefinitionsPart;
            if (numberingPart == null)
            {
                numberingPart =
                    document.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>("NumberingDefinitionsPart001");
                Numbering element = new Numbering();
                element.Save(numberingPart);
            }

            int numberingID = numberingPart.Numbering.Elements<AbstractNum>().Select(a => (int)a.AbstractNumberId).DefaultIfEmpty(0).Max() + 1;
            Level level1 = new Level(new OpenXmlElement[]
                {
                    new StartNumberingValue { Val = start - (start - 1) },
                    new NumberingFormat { Val = NumberFormatValues.Decimal },
                    new LevelText { Val = "%1.%2" }
                })
            { LevelIndex = 1 }; // Note level index is required.

            AbstractNum abstractNum1 = new AbstractNum(new OpenXmlElement[] { level1 }) { AbstractNumberId = numberingID };
            AbstractNum lastAbstractNum = numberingPart.Numbering.Elements<AbstractNum>().LastOrDefault();


            // The new AbstractNum goes after the last existing one, so it still precedes every
            // NumberingInstance; in an empty part it goes first.
            numberingPart.Numbering.InsertAfter(abstractNum1, lastAbstractNum);


            // NumberingInstance elements must come after all AbstractNum elements.
            // NumberingInstance elements must come before NumberingPictureBullet and NumberingBullet elements so said elements should only ever be appended.
            int numberId = numberingPart.Numbering.Elements<NumberingInstance>().Count() + 1;
            NumberingInstance numberingInstance1 = new NumberingInstance() { NumberID = numberId };
            AbstractNumId abstractNumId1 = new AbstractNumId() { Val = numberingID };
            numberingInstance1.Append(abstractNumId1);
            numberingInstance1.Append(new LevelOverride(new StartOverrideNumberingValue { Val = StartValue }) { LevelIndex = 1 });



            // With no NumberingInstance yet, the new one goes right after the new AbstractNum.
            NumberingInstance numberingInstance = numberingPart.Numbering.Elements<NumberingInstance>().LastOrDefault();
            numberingPart.Numbering.InsertAfter(numberingInstance1, (OpenXmlElement)numberingInstance ?? abstractNum1);


            NumberingProperties numberingProperties1 = new NumberingProperties(new OpenXmlElement[]
            {
                new NumberingLevelReference() { Val = 1 }, // Corresponds to level index 1 of this numbering instance.
                new NumberingId()
                {
                    Val = numberId // New numbering id to use for the new abstractNum instance formatting.
                }
            });
            // The After spacing is measured in twentieths of a point, so "1" adds almost no gap,
            // while ListPar uses "0".
            SpacingBetweenLines spacingBetweenLines1 = new SpacingBetweenLines() { After = "1" };
            ParagraphProperties paragraphProperties =
                new ParagraphProperties(new OpenXmlElement[] { numberingProperties1, spacingBetweenLines1 })
                { ParagraphStyleId = new ParagraphStyleId() { Val = "Titolo2" } };
            paragraph.ParagraphProperties = paragraphProperties;
            paragraph.AppendChild(new Run(new OpenXmlElement[] { new Text(vulnerability.PluginName) }));
            return paragraph;
        }
    }
}
