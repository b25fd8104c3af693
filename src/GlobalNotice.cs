/*
 * Accumulates a formatted notice in one of four targets, chosen by format: HTML markup, RTF
 * control words, an iTextSharp PDF Phrase, or plain text for an Excel cell. Only the buffer that
 * matches format is written, and this class creates none of them, so a subclass must set format
 * and create that buffer before addText or addBreak runs. addText turns each Styles value into the
 * target's own markup, addBreak ends a line, and NodeExists lets callers skip blank XML nodes.
 */
using System;
using System.Xml;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
namespace Melvinix
{
    public class GlobalNotice
    {
        /// <summary>
        /// Output buffers, one per target; addText and addBreak write only to the one that matches
        /// format.
        /// </summary>
        public StringBuilder innerHtml;
        public StringBuilder innerRtf;
        public Phrase innerPdf;
        public StringBuilder ExcelCell;
        public FormatNotice format;
        /// <summary>
        /// Returns true only for a non-null node with non-empty InnerText; when stringCompare is
        /// given, the text must also equal it exactly (ordinal, case-sensitive).
        /// </summary>
        public bool NodeExists(XmlNode node, string stringCompare = null)
        {
            if (node != null && node.InnerText.Length > 0)
            {
                if (stringCompare != null)
                {
                    if (node.InnerText == stringCompare)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// xls has no case here, so a break adds nothing to ExcelCell.
        /// </summary>
        public void addBreak()
        {
            switch (format)
            {
                case FormatNotice.html:
                    innerHtml.Append("<br/>");
                    break;
                case FormatNotice.rtf:
                    innerRtf.Append(@"\par ");
                    break;
                case FormatNotice.pdf:
                    innerPdf.Add(new Chunk("\n"));
                    break;
                default: break;
            }
        }
        /// <summary>
        /// g and d hold the markup opened before the text and closed after it; normal and
        /// majuscules get no wrapper, and majuscules only upper-cases the text.
        /// </summary>
        public void addText(String text, Styles style = Styles.normal)
        {
            StringBuilder g = new StringBuilder("");
            StringBuilder d = new StringBuilder("");
            //définition du style
            int pdfFontStyle = iTextSharp.text.Font.NORMAL;
            int pdfFontSize = 12;
            switch (style)
            {
                case Styles.grand:
                    pdfFontStyle = iTextSharp.text.Font.BOLD;
                    pdfFontSize = 14;
                    break;
                case Styles.gras:
                    pdfFontStyle = iTextSharp.text.Font.BOLD;
                    break;
                case Styles.italique:
                    pdfFontStyle = iTextSharp.text.Font.ITALIC;
                    break;
                case Styles.petit:
                    pdfFontStyle = iTextSharp.text.Font.ITALIC;
                    pdfFontSize = 10;
                    break;
                case Styles.exposant:
                    pdfFontSize = 7;
                    break;
                case Styles.indice:
                    pdfFontSize = 7;
                    break;
            }
            switch (format)
            {
                // Excel receives plain text, so every style is dropped except the upper-casing of
                // majuscules.
                case FormatNotice.xls:
                    if (style == Styles.majuscules)
                    {
                        ExcelCell.Append(text.ToUpper());
                    }
                    else
                    {
                        ExcelCell.Append(text);
                    }
                    break;
                case FormatNotice.html:
                    switch (style)
                    {
                        case Styles.grand:
                            g.Append("<font style='size:14pt;'><b>");
                            d.Append("</b></font>");
                            break;
                        case Styles.gras:
                            g.Append("<b>");
                            d.Append("</b>");
                            break;
                        case Styles.italique:
                            g.Append("<i>");
                            d.Append("</i>");
                            break;
                        case Styles.petit:
                            g.Append("<font style='size:10px;'><i>");
                            d.Append("</i></font>");
                            break;
                        case Styles.exposant:
                            g.Append("<sup>");
                            d.Append("</sup>");
                            break;
                        case Styles.indice:
                            g.Append("<sub>");
                            d.Append("</sub>");
                            break;
                    }
                    innerHtml.Append(g);
                    if (style == Styles.majuscules)
                    {
                        innerHtml.Append(text.ToUpper());
                    }
                    else
                    {
                        innerHtml.Append(text);
                    }
                    innerHtml.Append(d);
                    break;
                // Each styled run is an RTF group opened by { and control words; \fs counts
                // half-points, so \fs28 is 14pt and \fs20 is 10pt, and the trailing space ends the
                // control word so it does not run into the text.
                case FormatNotice.rtf:
                    switch (style)
                    {
                        case Styles.grand:
                            g.Append("{" + @"\fs28\b ");
                            break;
                        case Styles.gras:
                            g.Append("{" + @"\b ");
                            break;
                        case Styles.italique:
                            g.Append("{" + @"\i ");
                            break;
                        case Styles.petit:
                            g.Append("{" + @"\fs20\i ");
                            break;
                        case Styles.exposant:
                            g.Append("{" + @"\super ");
                            break;
                        case Styles.indice:
                            g.Append("{" + @"\sub ");
                            break;
                    }
                    // Closes the group opened above; normal and majuscules opened none, so a } for
                    // them would unbalance the braces.
                    if (style != Styles.normal && style != Styles.majuscules)
                    {
                        d.Append("}");
                    }
                    innerRtf.Append(g);
                    if (style == Styles.majuscules)
                    {
                        innerRtf.Append(text.ToUpper());
                    }
                    else
                    {
                        innerRtf.Append(text);
                    }
                    innerRtf.Append(d);
                    break;
                case FormatNotice.pdf:
                    if (style == Styles.majuscules)
                    {
                        text = text.ToUpper();
                    }
                    // A new non-embedded Helvetica font with the Cp1252 encoding is built on every
                    // call, at the size and style chosen at the top.
                    Chunk c = new Chunk(text, new iTextSharp.text.Font(BaseFont.CreateFont("Helvetica", "Cp1252", false), pdfFontSize, pdfFontStyle, BaseColor.Black));
                    switch (style)
                    {
                        case Styles.exposant:
                            // Superscript is raised 5 points and subscript lowered 3 points; with
                            // the 7pt size this mimics HTML sup and sub.
                            c.SetTextRise(5);
                            break;
                        case Styles.indice:
                            c.SetTextRise(-3);
                            break;
                    }
                    innerPdf.Add(c);
                    break;
            }
        }
    }
}
