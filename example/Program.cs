// Example: exports the AML notice shipped beside it (notice.xml) to notice.html, notice.rtf and
// notice.pdf (with the PDF footer and its logo, served by the stand-ins) in the current folder.
using System;
using System.IO;
using System.Xml;
using Melvinix;

/// <summary>
/// Loads notice.xml from the executable's folder and writes three exports into the current folder,
/// each from its own GroupNotice built with a fresh document and namespace manager. Load is called
/// once per export, and Main wraps each GroupNotice result in its format's outer markup: an html
/// body for HTML, braces around an intro header for RTF, or an A4 iTextSharp document for PDF, with
/// a footer page event attached to the writer before the document opens.
/// </summary>
public static class Program
{
    private static XmlDocument Load(out XmlNamespaceManager ns)
    {
        XmlDocument doc = new XmlDocument();
        // The notice is read from the executable's folder, while the exports are written relative
        // to the current folder, so the two can differ.
        doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notice.xml"));
        ns = new XmlNamespaceManager(doc.NameTable);
        // Binds the aml prefix so that XPath queries run with this manager can use it.
        ns.AddNamespace("aml", "http://www.archives.example/aml");
        return doc;
    }

    public static void Main()
    {
        XmlNamespaceManager ns;
        File.WriteAllText("notice.html", "<html><body>" + new GroupNotice(Load(out ns), FormatNotice.html, ns).innerHtml + "</body></html>");
        File.WriteAllText("notice.rtf", "{" + new Melvinix.Rtf.intro("", "plume").rtf + new GroupNotice(Load(out ns), FormatNotice.rtf, ns).innerRtf + "}");
        using (FileStream pdf = File.Create("notice.pdf"))
        {
            // Margins are in points: 50 on the left, right and top, and 90 at the bottom.
            iTextSharp.text.Document document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 50, 50, 50, 90);
            iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, pdf);
            writer.PageEvent = new Melvinix.Pdf.footer() { cas = "plume" };
            document.Open();
            document.Add(new iTextSharp.text.Paragraph(new GroupNotice(Load(out ns), FormatNotice.pdf, ns).innerPdf));
            document.Close();
        }
        Console.WriteLine("notice.html, notice.rtf and notice.pdf written");
    }
}
