/*
 * Tests the conversion of AML notice XML into HTML, RTF, Excel cells and PDF text. GroupNotice
 * takes a whole notice and lays its fields out by their exportGroup, exportblock and separator
 * attributes. XmlFragmentToNotice renders a single element, and the element's name selects the
 * formatting. The format argument chooses which output property gets filled. Html wraps a fragment
 * in a notice root that carries the aml namespace and renders its first child; Author and Place
 * write author and place–publisher elements with bracket codes. The expected strings pin down
 * punctuation, upper-cased surnames, brackets, elision, microdata spans and links.
 */
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace Melvinix.Tests
{
    static class AuthorSpans
    {
        /// <summary>
        /// Removes author microdata so names compare as plain text; it drops every closing span, so
        /// it only suits output whose only spans are author spans.
        /// </summary>
        public static string WithoutAuthorSpans(this string html) => html.Replace("<span itemprop='author'>", "").Replace("</span>", "");
    }

    public class NoticeTests
    {
        /// <summary>
        /// The namespace URI is bound to the aml prefix both in the XML and in the namespace
        /// manager; the two must agree for prefixed lookups to match.
        /// </summary>
        const string Aml = "http://www.archives.example/aml";

        static XmlNamespaceManager Ns(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("aml", Aml);
            return ns;
        }

        /// <summary>
        /// An empty baseUrl gives plain text with no links; the base-URL test shows the linked
        /// form.
        /// </summary>
        static string Html(string fragment, string baseUrl = "")
        {
            var doc = new XmlDocument();
            doc.LoadXml("<aml:notice xmlns:aml='" + Aml + "'>" + fragment + "</aml:notice>");
            return new XmlFragmentToNotice(doc.DocumentElement.FirstChild, FormatNotice.html, Ns(doc), baseUrl).innerHtml.ToString();
        }

        /// <summary>
        /// crochets holds a bracket code, 0 by default; fctrsp is the role text printed before the
        /// names, and fctnom is the role name.
        /// </summary>
        static string Author(string id, string prenom, string nom, string fctrsp, string fctnom = "x", string crochets = "0") =>
            "<aml:auteur><aml:id>" + id + "</aml:id><aml:prenom>" + prenom + "</aml:prenom><aml:nom>" + nom + "</aml:nom><aml:crochets>" + crochets +
            "</aml:crochets><aml:fctrsp>" + fctrsp + "</aml:fctrsp><aml:fctnom>" + fctnom + "</aml:fctnom><aml:fct_schema>author</aml:fct_schema></aml:auteur>";

        /// <summary>
        /// A crochet of '-1' on the place brackets it; the publisher's crochet is always 0 here.
        /// </summary>
        static string Place(string lieuId, string lieu, string edtId, string edt, string crochet = "0") =>
            "<aml:lieuediteur><aml:lieu id='" + lieuId + "' crochet='" + crochet + "'>" + lieu + "</aml:lieu><aml:editeur id='" + edtId + "' crochet='0'>" + edt + "</aml:editeur></aml:lieuediteur>";

        /// <summary>
        /// Group 2 holds titre and langues. titre's exportblock names auteur, so the author text
        /// joins titre's block after ' / ' and is not printed as group 3. Group 4 is empty and
        /// yields no line.
        /// </summary>
        const string Notice = "<aml:notice xmlns:aml='" + Aml + "'>" +
            "<aml:cote exportGroup='1' exportGroupSeparator='' exportBlockSeparator='' exportblock=''>ML 1/2</aml:cote>" +
            "<aml:titre exportGroup='2' exportGroupSeparator='' exportBlockSeparator=' / ' exportblock='auteur'>Titre</aml:titre>" +
            "<aml:langues exportGroup='2' exportGroupSeparator='. ' exportBlockSeparator='' exportblock=''><aml:langue><aml:id>1</aml:id><aml:nom>français</aml:nom></aml:langue></aml:langues>" +
            "<aml:auteur exportGroup='3' exportGroupSeparator='' exportBlockSeparator='' exportblock=''>Jean Dupont.</aml:auteur>" +
            "<aml:vide exportGroup='4' exportGroupSeparator='' exportBlockSeparator='' exportblock=''></aml:vide>" +
            "</aml:notice>";

        static GroupNotice Group(FormatNotice format)
        {
            var doc = new XmlDocument();
            doc.LoadXml(Notice);
            return new GroupNotice(doc, format, Ns(doc));
        }

        [Fact]
        public void GroupNoticeWritesGroupsWithSeparatorsAndBlocks()
        {
            // Each group ends with <br/>. The langues separator '. ' loses its dot after the
            // author text, because that text already ends with one.
            Assert.Equal("ML 1/2<br/>Titre / Jean Dupont. français<br/>", Group(FormatNotice.html).innerHtml.ToString());
            // In RTF, cote is bold, titre is italic, and each group ends with \par and a space.
            Assert.Equal(@"{\b ML 1/2}\par {\i Titre} / Jean Dupont. français\par ", Group(FormatNotice.rtf).innerRtf.ToString());
            // Excel gets one cell per field in document order, with auteur in its own cell and an
            // empty cell for vide.
            Assert.Equal(new[] { "ML 1/2", "Titre", "français", "Jean Dupont.", "" }, Group(FormatNotice.xls).ExcelCellsArray);
            Assert.Contains("français", Group(FormatNotice.pdf).innerPdf.Content);
        }

        [Fact]
        public void GroupSeparatorKeepsItsDotAfterAFieldWithoutOne()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<aml:notice xmlns:aml='" + Aml + "'><aml:a exportGroup='1' exportGroupSeparator='' exportBlockSeparator='' exportblock=''>Paris</aml:a>" +
                "<aml:b exportGroup='1' exportGroupSeparator='. ' exportBlockSeparator='' exportblock=''>Suite.</aml:b></aml:notice>");
            // Paris has no final dot, so the separator keeps its own: Paris + '. ' + Suite. gives
            // "Paris. Suite.".
            Assert.Equal("Paris. Suite.<br/>", new GroupNotice(doc, FormatNotice.html, Ns(doc)).innerHtml.ToString());
        }

        [Fact]
        public void SimpleElementsAndStyles()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<aml:notice xmlns:aml='" + Aml + "'><aml:cote>C 1</aml:cote><aml:supports><aml:support><aml:supportexact>Livre</aml:supportexact></aml:support></aml:supports><aml:resumes><aml:resume>R1</aml:resume><aml:resume>R2</aml:resume></aml:resumes></aml:notice>");
            var ns = Ns(doc);
            var nodes = doc.DocumentElement.ChildNodes;
            Assert.Equal("C 1", new XmlFragmentToNotice(nodes[0], FormatNotice.html, ns).innerHtml.ToString());
            // supports reduce to the supportexact text.
            Assert.Equal("Livre", new XmlFragmentToNotice(nodes[1], FormatNotice.xls, ns).ExcelCell.ToString());
            // Each resume becomes a small italic group; groups are joined by \par with nothing
            // after the last one.
            Assert.Equal(@"{\fs20\i R1}\par {\fs20\i R2}", new XmlFragmentToNotice(nodes[2], FormatNotice.rtf, ns).innerRtf.ToString());
            Assert.Equal("R1<br/>R2", new XmlFragmentToNotice(nodes[2], FormatNotice.html, ns).innerHtml.ToString());
            // An element with no special handling renders as its text.
            Assert.Equal("Autre", Html("<aml:autre>Autre</aml:autre>"));
            Assert.Equal("L1<br/>L2", Html("<aml:inventaire><aml:l>L1</aml:l><aml:l>L2</aml:l></aml:inventaire>"));
        }

        [Fact]
        public void ResponsibilitiesRolesBracketsAndElision()
        {
            // Authors who share a role are grouped after it with commas, and groups are joined by
            // ' ; '. Surnames are upper-cased, illustrations takes d' before a vowel, and bracket
            // code 4 brackets the surname.
            Assert.Equal("par Jean DUPONT, Paul MARTIN ; illustrations d'Anne LEROY ; traduit par Luc [DURAND]",
                Html("<aml:responsabilites><aml:auteurs>" + Author("1", "Jean", "Dupont", "par", "auteur") + Author("2", "Paul", "Martin", "par", "auteur") +
                Author("3", "Anne", "Leroy", "illustrations") + Author("5", "Luc", "Durand", "traduit par", "x", "4") +
                "</aml:auteurs></aml:responsabilites>").WithoutAuthorSpans());
            // sous la direction gains 'de' before the name.
            Assert.Equal("interview par Jean DUPONT ; sous la direction de Max DURAND ; [texte(s) de]par Léa MARTIN",
                Html("<aml:responsabilites><aml:auteurs>" + Author("1", "Jean", "Dupont", "interview par", "auteur") + Author("2", "Max", "Durand", "sous la direction") +
                Author("3", "Léa", "Martin", "par", "auteur") + "</aml:auteurs></aml:responsabilites>").WithoutAuthorSpans());
            // A first name of '(dir.)' is placed after the surname, which then keeps its case;
            // Trim drops the spaces around the result.
            Assert.Equal("Dupont (dir.)", Html("<aml:responsabilites><aml:auteurs>" + Author("1", "(dir.)", "Dupont", "") + "</aml:auteurs></aml:responsabilites>")
                .WithoutAuthorSpans().Trim());
            // Plain text inside responsabilites passes through unchanged.
            Assert.Equal("Texte libre", Html("<aml:responsabilites>Texte libre</aml:responsabilites>"));
        }

        [Fact]
        public void ResponsibilitiesBracketCodesOnNames()
        {
            string Names(string code) => Html("<aml:responsabilites><aml:auteurs>" + Author("1", "Jean", "Dupont", "par", "auteur", code) + "</aml:auteurs></aml:responsabilites>")
                .WithoutAuthorSpans();
            // Bracket codes: 1 brackets the whole entry including its role, 2 the first name after
            // its initial, 3 everything after that initial, 5 the surname after its initial, and 6
            // the whole first name.
            Assert.Equal("[par Jean DUPONT]", Names("1"));
            Assert.Equal("par J[ean] DUPONT", Names("2"));
            Assert.Equal("par J[ean DUPONT]", Names("3"));
            Assert.Equal("par Jean D[UPONT]", Names("5"));
            Assert.Equal("par [Jean] DUPONT", Names("6"));
        }

        [Fact]
        public void PublishersInThreePasses()
        {
            // Removes the publisher spans and every closing span.
            string Strip(string s) => s.Replace("<span itemprop='publisher'>", "").Replace("</span>", "");
            // Consecutive places with the same publisher id are joined by ' ; ' and followed once
            // by ' : ' and the publisher.
            Assert.Equal("L1 ; L2 : P1 ; L3 ; L4 : P2", Strip(Html("<aml:lieuxediteurs>" + Place("1", "L1", "10", "P1") + Place("2", "L2", "10", "P1") +
                Place("3", "L3", "20", "P2") + Place("4", "L4", "20", "P2") + "</aml:lieuxediteurs>")));
            // Two entries with place id 5 list both publishers after a single L5; crochet -1
            // brackets L6.
            Assert.Equal("L1 ; L2 : P1 ; L5 : P3 : P4 ; [L6] : P5 ; L7 : P6", Strip(Html("<aml:lieuxediteurs>" + Place("1", "L1", "10", "P1") + Place("2", "L2", "10", "P1") +
                Place("5", "L5", "30", "P3") + Place("5", "L5", "40", "P4") + Place("6", "L6", "50", "P5", "-1") + Place("7", "L7", "60", "P6") + "</aml:lieuxediteurs>")));
            Assert.Equal("Paris ; Bruxelles : Flammarion ; Gand ; Anvers : Hoste ; [Liège] : Dessain", Strip(Html("<aml:lieuxediteurs>" +
                Place("1", "Paris", "7", "Flammarion") + Place("2", "Bruxelles", "7", "Flammarion") + Place("3", "Gand", "8", "Hoste") +
                Place("4", "Anvers", "8", "Hoste") + Place("5", "Liège", "9", "Dessain", "-1") + "</aml:lieuxediteurs>")));
            Assert.Equal("L5 : P3 : P4 ; L8 : P7 : P8", Strip(Html("<aml:lieuxediteurs>" + Place("5", "L5", "30", "P3") + Place("5", "L5", "40", "P4") +
                Place("8", "L8", "70", "P7") + Place("8", "L8", "80", "P8") + "</aml:lieuxediteurs>")));
            // The place name 'A déterminer' prints as ' - ', which leaves two spaces before the
            // colon.
            Assert.Equal(" -  : P1", Strip(Html("<aml:lieuxediteurs>" + Place("1", "A déterminer", "10", "P1") + "</aml:lieuxediteurs>")));
        }

        [Fact]
        public void CollectionsDescriptionLanguagesSubjectsProvenancesDistributions()
        {
            // A collection prints as its name, ' / ' and the director, then ', ' and the number;
            // collections are joined by ' ; '.
            Assert.Equal("Poésie / Max, 3 ; Essais", Html("<aml:collections><aml:c><aml:id>1</aml:id><aml:nom>Poésie</aml:nom><aml:directeur>Max</aml:directeur><aml:numero>3</aml:numero></aml:c><aml:c><aml:id>2</aml:id><aml:nom>Essais</aml:nom></aml:c></aml:collections>"));
            var doc = new XmlDocument();
            doc.LoadXml("<aml:notice xmlns:aml='" + Aml + "'><aml:collections><aml:c><aml:id>1</aml:id><aml:nom>Poésie</aml:nom></aml:c></aml:collections></aml:notice>");
            // For Excel the collection is put in parentheses.
            Assert.Equal("(Poésie)", new XmlFragmentToNotice(doc.DocumentElement.FirstChild, FormatNotice.xls, Ns(doc)).ExcelCell.ToString());
            // The page count gets numberOfPages microdata and 'p.', dimensions gain 'cm' and the
            // extra support follows ' + '. A zero minutes part is dropped from the duration,
            // giving 1h30s.
            Assert.Equal("<span itemprop='numberOfPages'>120</span> p. : ill. ; 21 cm + 1 CD ; 1h30s", Html("<aml:description><aml:collation><aml:pages>120</aml:pages><aml:pages_num>1</aml:pages_num><aml:ill>ill.</aml:ill>" +
                "<aml:dimensions>21</aml:dimensions><aml:dimensions_num>1</aml:dimensions_num><aml:supdes>1 CD</aml:supdes></aml:collation><aml:duree><aml:heures>1</aml:heures><aml:minutes>0</aml:minutes><aml:secondes>30</aml:secondes></aml:duree></aml:description>"));
            // Free collation text replaces the built description.
            Assert.Equal("n.p.", Html("<aml:description><aml:collation><aml:libre>n.p.</aml:libre></aml:collation></aml:description>"));
            // Type O reads (version originale) and T reads (traduction); languages are joined by '
            // - '.
            Assert.Equal("français (version originale) - néerlandais (traduction)", Html("<aml:langues><aml:langue><aml:id>1</aml:id><aml:nom>français</aml:nom><aml:type>O</aml:type></aml:langue><aml:langue><aml:id>2</aml:id><aml:nom>néerlandais</aml:nom><aml:type>T</aml:type></aml:langue></aml:langues>"));
            // Classifications are joined by ' / ' with genre microdata, keywords are joined the
            // same way, and the two lists are joined by ' - '.
            Assert.Equal("<span itemprop='genre'>Poésie</span> / <span itemprop='genre'>Sonnet</span> - Mer / Vague", Html("<aml:sujets><aml:fxps><aml:fxp><aml:classement>01</aml:classement><aml:nom>Poésie</aml:nom></aml:fxp><aml:fxp><aml:classement>0101</aml:classement><aml:nom>Sonnet</aml:nom></aml:fxp></aml:fxps>" +
                "<aml:motscles><aml:mc><aml:niveau>1</aml:niveau><aml:casmc>1</aml:casmc><aml:id>5</aml:id><aml:mot>Mer</aml:mot></aml:mc><aml:mc><aml:niveau>2</aml:niveau><aml:casmc>1</aml:casmc><aml:id>6</aml:id><aml:mot>Vague</aml:mot></aml:mc></aml:motscles></aml:sujets>"));
            // A provenance prints as its name, ' : ' and the date, then the supplement in
            // parentheses; missing parts drop out together with their punctuation.
            Assert.Equal("Fonds X : 1990 (don) - Fonds Y", Html("<aml:provenances><aml:p><aml:nom>Fonds X</aml:nom><aml:date>1990</aml:date><aml:supplement>don</aml:supplement></aml:p><aml:p><aml:nom>Fonds Y</aml:nom></aml:p></aml:provenances>"));
            // A cast shows the total count, then men and women in parentheses with zero counts
            // left out; acteur stays singular for 1, and the complement goes in brackets.
            Assert.Equal("Création : 5 acteurs (2H, 3F) [mise en scène] - 1 acteur (1H)", Html("<aml:distributions><aml:d><aml:titre>Création</aml:titre><aml:acteursN>5</aml:acteursN><aml:acteursH>2</aml:acteursH><aml:acteursF>3</aml:acteursF><aml:complement>mise en scène</aml:complement></aml:d>" +
                "<aml:d><aml:acteursN>1</aml:acteursN><aml:acteursH>1</aml:acteursH><aml:acteursF>0</aml:acteursF></aml:d></aml:distributions>"));
        }

        [Fact]
        public void LinksAndMicrodataWithBaseUrl()
        {
            // With a base URL, authors link to auteurs/id and keep their author span inside the
            // link.
            Assert.Equal("par <a href='http://x/auteurs/7'><span itemprop='author'>Jean DUPONT</span></a>",
                Html("<aml:responsabilites><aml:auteurs>" + Author("7", "Jean", "Dupont", "par", "auteur") + "</aml:auteurs></aml:responsabilites>", "http://x"));
            // Places link to lieux/id and publishers to editeurs/id.
            Assert.Equal("<a href='http://x/lieux/1'>L1</a> : <a href='http://x/editeurs/10'><span itemprop='publisher'>P1</span></a>",
                Html("<aml:lieuxediteurs>" + Place("1", "L1", "10", "P1") + "</aml:lieuxediteurs>", "http://x"));
            // A keyword links under sujets1 with its id.
            Assert.Equal("<a href='http://x/sujets1/5'>Mer</a>", Html("<aml:sujets><aml:motscles><aml:mc><aml:niveau>1</aml:niveau><aml:casmc>1</aml:casmc><aml:id>5</aml:id><aml:mot>Mer</aml:mot></aml:mc></aml:motscles></aml:sujets>", "http://x"));
        }
    }
}
