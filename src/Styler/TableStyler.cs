/*
 * Gives a Word table thin single borders on every outer and inner edge and full width, attaching
 * the settings to the table and returning them so the caller can adjust them further.
 */
using System;
using System.Linq;

using DocumentFormat.OpenXml.Wordprocessing;

namespace NessusReport.Styler
{
    static class TableStyler
    {
        #region AddTableProperties

        /// <summary>
        /// Called directly on a table as an extension method; each call builds a new properties
        /// element and appends it.
        /// </summary>
        public static TableProperties AddTableProperties(this Table table)
        {
            // Border Size counts eighths of a point, so 1 draws an eighth-point line; Pct width
            // counts fiftieths of a percent, so 5000 / 50 = 100 percent.
            TableProperties tabPr = new TableProperties(
                new TableBorders(
                    new TopBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    },
                    new BottomBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    },
                    new LeftBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    },
                    new RightBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    },
                    new InsideHorizontalBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    },
                    new InsideVerticalBorder()
                    {
                        Val = new DocumentFormat.OpenXml.EnumValue<BorderValues>(BorderValues.Single),
                        Size = 1
                    }
                ),
                new TableWidth()
                {
                    Width = "5000",
                    Type = TableWidthUnitValues.Pct,
                }
            );

            // Added as the table's last child, after anything the table already holds.
            table.AppendChild(tabPr);
            return tabPr;
        }
        #endregion
    }
}
