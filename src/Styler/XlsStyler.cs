/*
 * Builds a small spreadsheet Stylesheet made of fonts, fills, borders and cell formats. Each cell
 * format refers to a font, fill and border by its position in those lists, and a cell picks a
 * format by its StyleIndex. The order of every list is therefore part of the contract with any
 * code that sets FontId, FillId, BorderId or StyleIndex.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace NessusReport.Styler
{
    public static class XlsStyler
    {
        /// <summary>
        /// Cell formats by StyleIndex: 0 default, 1 wrapped text with a thin border, 2 bold, 3 thin
        /// border, 4 bold header on a fill with a thin border.
        /// </summary>
        public static Stylesheet GenerateStylesheet()
        {
            // Font 0 is regular Calibri 11 and font 1 is the bold version; FontId = 1 in the cell
            // formats selects the bold one.
            var fonts = new Fonts(
                new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
                new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Calibri" }));

            // The first two fills are the ones every workbook reserves (none and gray125).
            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFBDD7EE" }) { PatternType = PatternValues.Solid }));

            // Border 0 draws nothing. Border 1 draws a thin line on all four sides in the
            // automatic colour, and every bordered format uses BorderId = 1.
            var borders = new Borders(
                new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()),
                new Border(
                    new LeftBorder(new Color { Auto = true }) { Style = BorderStyleValues.Thin },
                    new RightBorder(new Color { Auto = true }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color { Auto = true }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color { Auto = true }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder()));

            // The position of each format here is its StyleIndex. Inserting or reordering entries
            // changes the look of every cell that already uses an index. FillId = 2 picks the
            // solid light fill, the third entry after the two reserved ones.
            var cellFormats = new CellFormats(
                new CellFormat(),
                new CellFormat(new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }) { BorderId = 1, ApplyBorder = true, ApplyAlignment = true },
                new CellFormat { FontId = 1, ApplyFont = true },
                new CellFormat { BorderId = 1, ApplyBorder = true },
                new CellFormat { FontId = 1, FillId = 2, BorderId = 1, ApplyFont = true, ApplyFill = true, ApplyBorder = true });

            // The stylesheet holds only these four collections, with no number formats.
            return new Stylesheet(fonts, fills, borders, cellFormats);
        }
    }
}
