/*
 * Draws a page footer into each PDF page as iTextSharp finishes it. OnEndPage builds a
 * three-column table holding a logo, a block of address text and the page number. It draws a thin
 * rule just above the bottom margin, then writes the table below that rule, into the margin. The
 * cas property, set before pages are written, chooses both the logo address and the text block. No
 * other state is kept between pages, so the logo is fetched and the table rebuilt on every page.
 */
using System;
using System.Windows;


namespace Melvinix.Pdf
{
    /// <summary>
    /// Page event helper: iTextSharp calls OnEndPage for each page once an instance is registered
    /// as the writer's page event.
    /// </summary>
    public class footer : iTextSharp.text.pdf.PdfPageEventHelper
    {

        /// <summary>
        /// Selects the footer variant. "plume" and "aspasia" have their own text; any other value,
        /// null included, leaves the middle cell empty.
        /// </summary>
        public string cas { get; set; }
        public override void OnEndPage(iTextSharp.text.pdf.PdfWriter writer, iTextSharp.text.Document doc)
        {            
            
            // Three columns, in order: logo, text block, page number. AddCell fills them left to
            // right, so the three AddCell calls below must keep this order.
            iTextSharp.text.pdf.PdfPTable footer = new iTextSharp.text.pdf.PdfPTable(3);
            float fBottomMargin = doc.BottomMargin;
            // set the width of the table to be the same as the document
            footer.TotalWidth = doc.PageSize.Width - doc.RightMargin - doc.LeftMargin;
            // Relative widths 20:80:20 share TotalWidth in sixths. For an A4 page 595 wide with
            // 36-point side margins, the total is 523, giving about 87 for the logo, 349 for the
            // text and 87 for the page number.
            footer.SetWidths(new int[] {20,80,20});
            
            // The default logo is replaced when the machine name matches. The "aspasia" check
            // comes after, so it wins on every machine.
            string logoPath = "http://www.archives.example/images-content/VALBERIO_LOGO.png";
            if (System.Environment.MachineName == "DEVPC")
                logoPath = "http://localhost:3000/images-content/VALBERIO_LOGO.png";

            if (this.cas == "aspasia")
            {
                logoPath = "http://localhost/aspasia/images/logos/FR/FR-Color/Aspasia_logo_FR_Color_Small.jpg";
            }
            
            // The image is loaded from the URL on each page end. If the address cannot be read,
            // the call throws inside the page event.
            iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(logoPath);
            // The true argument scales the image to fit the cell, so the logo's size comes from
            // the cell height set below.
            iTextSharp.text.pdf.PdfPCell logoCell = new iTextSharp.text.pdf.PdfPCell(logo, true);
            logoCell.HorizontalAlignment = iTextSharp.text.Element.ALIGN_LEFT;
            logoCell.VerticalAlignment = iTextSharp.text.Element.ALIGN_BOTTOM;
            // The logo gets 35 points less than the bottom margin; a 72-point margin gives a
            // 37-point-high logo cell.
            logoCell.FixedHeight = fBottomMargin - 35f;
            logoCell.Border = 0;
            footer.AddCell(logoCell);

            // One size, 7 points, serves both text variants and the page number.
            int fontSize = 7;
            // Starts empty and stays empty when cas matches no case, but the text cell is still
            // added so the row keeps three cells.
            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph();

            switch (this.cas)
            {
                // One bold name followed by normal-weight lines, each ended by "\n" so that every
                // chunk begins a new line within the cell.
                case "plume" :
                    iTextSharp.text.Chunk chunk0 = new iTextSharp.text.Chunk("Institut Exemple - VALBERIO",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.BOLD, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk0);
                    iTextSharp.text.Chunk chunk00 = new iTextSharp.text.Chunk(" (Maison Exemple)\n",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk00);
                    iTextSharp.text.Chunk chunk1 = new iTextSharp.text.Chunk("Rue Exemple 1 - 0000 Ville - Pays\n",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk1);
                    iTextSharp.text.Chunk chunk2 = new iTextSharp.text.Chunk("Tél. +00 0 000 00 00 - Fax + 00 0 000 00 01 - contact@archives.example - http://www.archives.example\n",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk2);
                    iTextSharp.text.Chunk chunk3 = new iTextSharp.text.Chunk("n° entreprise : 000000000 - n° de compte : 000-0000000-00",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk3);
                    break;
                // Bold and normal chunks alternate within a line. The "\n\n" after the address
                // leaves a blank line before the last bold line.
                case "aspasia":
                    iTextSharp.text.Chunk chunk4 = new iTextSharp.text.Chunk("Extrait d'",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk4);
                    iTextSharp.text.Chunk chunk5 = new iTextSharp.text.Chunk("Aspasia",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.BOLD, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk5);
                    iTextSharp.text.Chunk chunk6 = new iTextSharp.text.Chunk(" (une base de données de l'histoire des spectacles belges francophones)\n",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk6);
                    iTextSharp.text.Chunk chunk7 = new iTextSharp.text.Chunk("www.archives.example/aspasia\n\n",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.BOLD, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk7);
                    iTextSharp.text.Chunk chunk8 = new iTextSharp.text.Chunk("Institut Exemple (Maison Exemple)",
                        new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont("Helvetica", "Cp1252", false), fontSize, iTextSharp.text.Font.BOLD, iTextSharp.text.BaseColor.Black)
                        );
                    p.Add(chunk8);
                    break;
            }

            iTextSharp.text.pdf.PdfPCell textCell = new iTextSharp.text.pdf.PdfPCell(p);
            textCell.Border = 0;
            textCell.VerticalAlignment = iTextSharp.text.Element.ALIGN_TOP;
            // The text and page cells get 20 points less than the margin, 15 more than the logo
            // cell.
            textCell.FixedHeight = fBottomMargin-20f;
            footer.AddCell(textCell);

            // The three leading newlines push the number down three lines in its top-aligned cell.
            iTextSharp.text.Chunk pageCount = new iTextSharp.text.Chunk("\n\n\n" + doc.PageNumber.ToString(),
                iTextSharp.text.FontFactory.GetFont("Helvetica", fontSize));
            iTextSharp.text.pdf.PdfPCell pageCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(pageCount));
            pageCell.Border = 0;
            pageCell.HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT;
            pageCell.VerticalAlignment = iTextSharp.text.Element.ALIGN_TOP;
            pageCell.FixedHeight = fBottomMargin-20f;
            footer.AddCell(pageCell);
            iTextSharp.text.pdf.PdfContentByte cb = writer.DirectContent;
            cb.SetRgbColorStroke(0, 0, 0);
            cb.SetLineWidth(0.5f);
            // The rule runs across the text width, 2 points above the bottom margin. The table is
            // written with its top edge at the bottom margin, so the rule sits just over the
            // footer.
            cb.MoveTo(doc.LeftMargin, doc.BottomMargin+2);
            cb.LineTo(doc.PageSize.Width - doc.RightMargin, doc.BottomMargin +2);
            cb.Stroke();
            // write the rows out to the PDF output stream.
            footer.WriteSelectedRows(0, -1, doc.LeftMargin,doc.BottomMargin, writer.DirectContent);
        }
    }
}
