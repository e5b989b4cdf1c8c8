/*
 * Loads an image file into a Word document as a PNG image part and builds an inline drawing that
 * points to that part. InsertImage copies the file's bytes into a new image part, asks AddImage
 * for a drawing tied to the part's relationship id, then replaces the drawing's DocProperties id.
 * AddImage reads the pixel size from the file with System.Drawing and turns it into EMUs shown at
 * half size. The drawing is returned, not inserted, so the caller must place it in a run.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace NessusReport.wordReport.Helper
{
    internal class AddImageToBody
    {
        public static DocumentFormat.OpenXml.Wordprocessing.Drawing InsertImage(MainDocumentPart document, string imageFile)
        {
            // The part is always declared as PNG, whatever the file's extension.
            var imagePart = document.AddImagePart(ImagePartType.Png);

            // FileMode.Open throws if the file does not exist. The stream is closed before the
            // drawing is built, and AddImage opens the same file again to read its size.
            using (var fileStream = new FileStream(imageFile, FileMode.Open))
            {
                imagePart.FeedData(fileStream);
            }

            // The drawing id must be unique in the document: it goes above every id already there
            // and grows with each image part, also for drawings not yet added to it.
            var drawing = AddImage(document.GetIdOfPart(imagePart), imageFile);
            // Worked example: if the body already holds DocProperties ids 1 and 4 and the document
            // now has 3 image parts, the new id is 4 + 3 = 7. With no drawings and one part,
            // DefaultIfEmpty gives 0 + 1 = 1.
            drawing.Inline.DocProperties.Id = document.Document.Descendants<DW.DocProperties>().Select(p => p.Id.Value).DefaultIfEmpty(0U).Max() + (uint)document.ImageParts.Count();
            return drawing;
        }

        /// <summary>
        /// Called on its own, the drawing keeps DocProperties id 1 and the fixed names below.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Drawing AddImage(string relationshipId, string fileName)
        {
            int imageWidth = 0;
            int imageHeight = 0;
            // The bitmap is opened only to read its width and height in pixels, and it is disposed
            // right away.
            using (Bitmap Img = new Bitmap(fileName))
            {
                imageWidth = Img.Width;
                imageHeight = Img.Height;
            }

            // 9525 EMUs per pixel is 914400 EMUs per inch over 96 DPI, so 800 px gives 7,620,000
            // EMUs. The decimal-to-int cast throws OverflowException above about 225,457 pixels.
            imageWidth = (int) Math.Round((decimal) imageWidth * 9525M);

            imageHeight = (int) Math.Round((decimal) imageHeight * 9525M);

            // Extent and the Transform2D extents both use half the scaled size, so the 800 px
            // example shows as 3,810,000 EMUs, about 4.17 inches. The two must agree for the
            // stretch fill to cover the frame.
            return new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                new DW.Inline(
                        new DW.Extent {Cx = (imageWidth / 2), Cy = (imageHeight / 2)},
                        new DW.EffectExtent
                        {
                            LeftEdge = 0L,
                            TopEdge = 0L,
                            RightEdge = 0L,
                            BottomEdge = 0L
                        },
                        new DW.DocProperties
                        {
                            Id = 1U,
                            Name = "Picture 1"
                        },
                        new DW.NonVisualGraphicFrameDrawingProperties(
                            new A.GraphicFrameLocks {NoChangeAspect = true}),
                        new A.Graphic(
                            new A.GraphicData(
                                new PIC.Picture(
                                    new PIC.NonVisualPictureProperties(
                                        new PIC.NonVisualDrawingProperties
                                        {
                                            Id = 0U,
                                            Name = "New Bitmap Image.jpg"
                                        },
                                        new PIC.NonVisualPictureDrawingProperties()),
                                    new PIC.BlipFill(
                                        new A.Blip(
                                                new A.BlipExtensionList(
                                                    new A.BlipExtension
                                                    {
                                                        Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}"
                                                    }
                                                )
                                            )
                                            {
                                                // This links the picture to the image part; an id
                                                // that names no relationship of the main part leaves
                                                // an empty picture frame.
                                                Embed = relationshipId,
                                                CompressionState =
                                                    A.BlipCompressionValues
                                                        .Print
                                            },
                                        new A.Stretch(
                                            new A.FillRectangle())),
                                    new PIC.ShapeProperties(
                                        new A.Transform2D(
                                            new A.Offset {X = 0L, Y = 0L},
                                            new A.Extents
                                                {Cx = imageWidth / 2, Cy = imageHeight / 2}),
                                        new A.PresetGeometry(
                                                new A.AdjustValueList()
                                            )
                                            {Preset = A.ShapeTypeValues.Rectangle}))
                            )
                            {
                                // This URI marks the graphic data as holding a pic:pic element,
                                // which Word needs to render it as a picture.
                                Uri =
                                    "http://schemas.openxmlformats.org/drawingml/2006/picture"
                            }))
                {
                    // Zero distances put no gap between the inline picture and the text around it.
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U,
                    EditId = "50D07946"
                });
        }
    }
}
