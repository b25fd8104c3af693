/*
 * Covers the export and utility code: PDF footers drawn by a page event, RTF headers chosen by
 * case, French date wording, date ranges and symmetric encryption. It also covers search-term
 * parsing, counting in files and strings, file-type dispatch, mail sending, tile tables and Dublin
 * Core field mapping. Most tests call a helper directly and compare its output with literal text.
 * The PDF and mail tests first write real output, to memory or to a temporary folder, and then
 * read it back. Each temporary folder gets a GUID in its name so runs do not collide, and is
 * deleted at the end of its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Xunit;

namespace Melvinix.Tests
{
    public class ExportAndHelpersTests
    {
        /// <summary>
        /// Builds a PDF of the given page count with the footer page event for case cas. It returns
        /// "count|page1|page2|...|", with each page's raw content stream decoded as Windows-1252 so
        /// literal strings such as (1) can be searched.
        /// </summary>
        static string PdfWithFooter(string cas, int pages)
        {
            var ms = new MemoryStream();
            var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 50, 50, 50, 90);
            var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, ms);
            // The footer object is registered as a page event, so the writer calls it for each
            // page; cas selects the footer text.
            writer.PageEvent = new Melvinix.Pdf.footer() { cas = cas };
            document.Open();
            for (int i = 0; i < pages; i++)
            {
                // NewPage goes only before pages after the first, so the document ends with
                // exactly pages pages.
                if (i > 0) document.NewPage();
                document.Add(new iTextSharp.text.Paragraph("Page de texte " + i));
            }
            // Close must come before ToArray, because it writes the rest of the PDF into the
            // stream.
            document.Close();
            var reader = new iTextSharp.text.pdf.PdfReader(ms.ToArray());
            var text = new StringBuilder(reader.NumberOfPages + "|");
            for (int p = 1; p <= reader.NumberOfPages; p++)
                text.Append(Encoding.GetEncoding(1252).GetString(reader.GetPageContent(p))).Append("|");
            return text.ToString();
        }

        [Fact]
        public void PdfFooterDrawsTextAndPageNumberOnEveryPage()
        {
            string plume = PdfWithFooter("plume", 2);
            Assert.StartsWith("2|", plume);
            // Splitting "2|p1|p2|" gives the count, the two pages and an empty tail, so exactly
            // two pieces contain the footer text.
            Assert.Equal(2, plume.Split('|').Count(p => p.Contains("(Institut Exemple - VALBERIO)")));
            // Index 1 is page 1, because index 0 holds the page count.
            Assert.Contains("(1)", plume.Split('|')[1]);
            Assert.Contains("(2)", plume.Split('|')[2]);
            Assert.Contains("(Aspasia)", PdfWithFooter("aspasia", 1));
            string other = PdfWithFooter("autre", 1);
            // A case other than plume or aspasia gets no institution text but still gets a page
            // number.
            Assert.DoesNotContain("VALBERIO", other);
            Assert.Contains("(1)", other);
        }

        [Fact]
        public void RtfIntroHasColourTableStylesAndFooterByCas()
        {
            string aspasia = new Melvinix.Rtf.intro("", "aspasia").rtf;
            // \colortbl opens the RTF colour table; its first entry is empty and stands for the
            // default colour, then come black and blue.
            Assert.Contains(@"{\colortbl;\red0\green0\blue0;\red0\green0\blue255;", aspasia);
            // Split returns one more piece than there are separators, so 9 pieces means eight \red
            // entries.
            Assert.Equal(9, aspasia.Split(new[] { @"\red" }, StringSplitOptions.None).Length);
            // Style 1 is the normal paragraph style; style 2 is a heading based on style 1, and
            // the paragraph after it returns to style 1.
            Assert.Contains(@"{\s1 \fs24\qj\fi500 VALBERIO;}{\s2 \fs28\ul\b\sb400\sa200 \sbasedon1\snext1 AMLT1;}", aspasia);
            // For aspasia a bottom margin of 2000 twips is set just before the footer group.
            Assert.Contains(@"\margb2000{\footer", aspasia);
            var plume = new Melvinix.Rtf.intro("", "plume");
            // The plume footer is a right-aligned paragraph that holds only the page-number field
            // \chpgn.
            Assert.Contains(@"{\footer\pard\qr\plain\f0\chpgn\par}", plume.rtf);
            Assert.Equal(6, plume.styles.Length);
            Assert.Equal(@"\fs24\qj\fi500", plume.styleNormal);
        }

        [Fact]
        public void FullTextDates()
        {
            Assert.Equal("1er janvier 2020", ExtensionsMethods.GetFullTextDate("1", "1", "2020"));
            // SituationDate picks the preposition. Beginning gives du before a day, d' before a
            // month that starts with a vowel and de otherwise. End gives à, or au before a day.
            // Precise gives le before a day and en before a month alone.
            Assert.Equal("du 3 mars 2020", ExtensionsMethods.GetFullTextDate("3", "3", "2020", ExtensionsMethods.SituationDate.Beginning));
            // Day 0 counts as no day, just like an empty string.
            Assert.Equal("d'avril 2020", ExtensionsMethods.GetFullTextDate("0", "4", "2020", ExtensionsMethods.SituationDate.Beginning));
            Assert.Equal("de mai", ExtensionsMethods.GetFullTextDate("", "5", "", ExtensionsMethods.SituationDate.Beginning));
            Assert.Equal("à juin 2021", ExtensionsMethods.GetFullTextDate("", "6", "2021", ExtensionsMethods.SituationDate.End));
            Assert.Equal("en octobre 2021", ExtensionsMethods.GetFullTextDate("", "10", "2021", ExtensionsMethods.SituationDate.Precise));
            Assert.Equal("le 2 octobre 2021", ExtensionsMethods.GetFullTextDate("2", "10", "2021", ExtensionsMethods.SituationDate.Precise));
            // A month that cannot be parsed and year 0 leave only the day: au 9.
            Assert.Equal("au 9", ExtensionsMethods.GetFullTextDate("9", "x", "0", ExtensionsMethods.SituationDate.End));
            // Year, month and day, zero-padded to eight digits.
            Assert.Equal("20200305", new DateTime(2020, 3, 5).ToEightDigitsInversedDateString());
            Assert.Equal("20201231", new DateTime(2020, 12, 31).ToEightDigitsInversedDateString());
        }

        [Fact]
        public void DatesRangeIncludesBothEnds()
        {
            // 2020 is a leap year, so 28 February to 1 March gives three rows, 29 February
            // included.
            var range = new GetDatesRange(new DateTime(2020, 2, 28), new DateTime(2020, 3, 1)).datesRange;
            Assert.Equal(new[] { "2020-2-28", "2020-2-29", "2020-3-1" }, range.Rows.Cast<System.Data.DataRow>().Select(r => r["Year"] + "-" + r["Month"] + "-" + r["Day"]));
            Assert.Equal(1, new GetDatesRange(new DateTime(2020, 1, 1), new DateTime(2020, 1, 1)).datesRange.Rows.Count);
            // A start after the end gives a table with no columns at all, not just no rows.
            Assert.Empty(new GetDatesRange(new DateTime(2020, 1, 2), new DateTime(2020, 1, 1)).datesRange.Columns);
        }

        [Fact]
        public void EncryptDecrypt()
        {
            string cipher = "Texte à chiffrer".Encrypt("clé");
            Assert.NotEqual("Texte à chiffrer", cipher);
            Assert.Equal("Texte à chiffrer", cipher.Decrypt("clé"));
            // A wrong key must fail with an exception instead of returning garbled text.
            Assert.ThrowsAny<Exception>(() => cipher.Decrypt("autre"));
            string url = "Texte à chiffrer".Encrypt("clé", true);
            // The URL form is the plain cipher percent-escaped, which also shows that Encrypt
            // gives the same output for the same text and key.
            Assert.Equal(Uri.EscapeDataString(cipher), url);
            // With the same flag, Decrypt accepts the escaped form.
            Assert.Equal("Texte à chiffrer", url.Decrypt("clé", true));
        }

        [Fact]
        public void SearchInFiles()
        {
            var criteria = "\"grand poète\" le la mer vent ciel soleil".SplitToDictionary();
            // A quoted phrase stays one key, spaces included.
            Assert.Equal(new[] { "grand poète", "le", "la", "mer", "vent", "ciel", "soleil" }, criteria.Keys);
            // Each key maps to a flag; here only the phrase, mer and vent are flagged true.
            Assert.Equal(new[] { "grand poète", "mer", "vent" }, criteria.Where(c => c.Value).Select(c => c.Key));
            // Inside parsed terms a * becomes %.
            Assert.True("\"a*b\"".SplitToDictionary().ContainsKey("a%b"));
            // An unclosed quote still yields the phrase, and the phrase key comes before mer even
            // though mer came first in the input.
            Assert.Equal(new[] { "grand poète", "mer" }, "mer \"grand poète".SplitToDictionary().Keys);

            string folder = Path.Combine(Path.GetTempPath(), "melvinix-files-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(folder, "sous"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "Le grand poète aime la mer.\nLa mer, l'amer.");
            File.WriteAllText(Path.Combine(folder, "sous", "b.txt"), "Rien ici");
            File.WriteAllText(Path.Combine(folder, "c.htm"), "la mer");
            // Only .txt files are searched, so c.htm is skipped even though it contains la mer;
            // b.txt, which matches nothing, is absent as well.
            var found = folder.ListFiles("txt", criteria);
            Assert.Equal(new[] { Path.Combine(folder, "a.txt") }, found.Keys);
            // mer counts 2 in a.txt: "la mer" and "La mer" match, while "l'amer" does not.
            Assert.Equal(2, found.Values.Single()["mer"]);
            Assert.Equal(1, found.Values.Single()["grand poète"]);
            Directory.Delete(folder, true);

            var accents = new Dictionary<string, bool> { { "été", true }, { "ete", false } };
            Assert.Equal(2, "L'été, ete et vété".FindOccurencesInString(accents)["été"]);
            var upperAndSigns = new Dictionary<string, bool> { { "Mer", true }, { "c++", true } };
            // Matching ignores case, so Mer counts both mer and Mer; c++ matches C++ once but not
            // the lone C. The values follow the dictionary's insertion order.
            Assert.Equal(new[] { 2, 1 }, "La mer, la Mer et le C++ ou le C".FindOccurencesInString(upperAndSigns).Values);
            // Accents are removed and case is kept.
            Assert.Equal("Ete a l'ecole", "Été à l'école".StripRichString());
        }

        [Fact]
        public void FileDispatchingAndMail()
        {
            // The extension, given without its dot, alone decides the file type.
            Assert.Equal(FileType.image, new FileDispatching("jpeg").fileType);
            Assert.Equal(FileType.document, new FileDispatching("docx").fileType);
            Assert.Equal(FileType.document, new FileDispatching("html").fileType);
            Assert.Equal(FileType.media, new FileDispatching("mp3").fileType);
            Assert.Equal(FileType.image, new FileDispatching("zip").fileType);

            string folder = Path.Combine(Path.GetTempPath(), "melvinix-mail-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Pickup-directory delivery writes the message as an .eml file into folder instead of
            // contacting a server, so it can be read back.
            var client = new SmtpClient("localhost") { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder };
            // The constructor sends the mail at once; no separate send call is made.
            new Mail(client, new MailAddress("lecteur@archives.example"), "contact@archives.example", Encoding.UTF8, "Sujet", "<p>Bonjour</p>", "Bonjour");
            string eml = File.ReadAllText(Directory.GetFiles(folder).Single());
            Assert.Contains("To: lecteur@archives.example", eml);
            Assert.Contains("text/html", eml);
            // Both the HTML body and the plain-text body must appear in the written message.
            Assert.Contains("text/plain", eml);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TilesAndDublinCoreFields()
        {
            // Tile dictionaries are keyed by int; the Cabinets group has keys 1 to 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Structures.Tiles(TileGroup.Cabinets).Keys);
            Assert.Equal("8", Structures.Tiles(TileGroup.Numerisations)[13].srNumID);
            // The Provenance label maps to the AML Dublin Core element.
            Assert.Equal(DublinCore.AML, Encodage.DCFields()["Provenance"]);
        }
    }
}
