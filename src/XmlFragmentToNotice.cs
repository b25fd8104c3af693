/*
 * Turns one XML element of a catalogue notice into formatted text, written into the output buffer
 * that matches the chosen format. The constructor switches on the element's name, walks its
 * children through the namespace manager, and emits text pieces, separators and bracket marks
 * through the inherited addText and addBreak. The helpers below wrap pieces in links and microdata
 * spans. Links and spans are written only for HTML, and links only when a base URL is set, so
 * other formats get text alone. A shared counter i tracks the items written, so each branch knows
 * when a separator goes between them.
 */
using System;
using System.Xml;
using System.Text;
using iTextSharp.text;
using System.Linq;

namespace Melvinix
{
    /// <summary>
    /// The whole output is built during construction into the inherited buffer picked by format
    /// (innerHtml, innerRtf, innerPdf or ExcelCell), so an instance is complete once the
    /// constructor returns.
    /// </summary>
    public class XmlFragmentToNotice : GlobalNotice
    {
        /// <summary>
        /// Prefix for every link. When it is empty, addLink writes nothing, so even HTML output has
        /// no anchors. With a base "b", the link "auteurs/7" becomes href 'b/auteurs/7'.
        /// </summary>
        public String baseUrl;

        /// <summary>
        /// The empty baseUrl default turns links off. format is assigned before any add call
        /// because addText and the helpers here branch on it.
        /// </summary>
        public XmlFragmentToNotice(XmlNode XmlFragment, FormatNotice format, XmlNamespaceManager ns, String baseUrl = "")
        {
            this.format = format;
            this.baseUrl = baseUrl;
            // Only the buffer for the chosen format is created. A format outside these four gets
            // no buffer from this switch.
            switch (this.format)
            {
                case FormatNotice.html:
                    innerHtml = new StringBuilder("");
                    break;
                case FormatNotice.rtf:
                    innerRtf = new StringBuilder("");
                    break;
                case FormatNotice.pdf:
                    innerPdf = new Phrase();
                    break;
                case FormatNotice.xls:
                    ExcelCell = new StringBuilder("");
                    break;
            }
            // i counts the items already written in the current branch. Most branches compare it
            // with the child count so that a separator follows every item but the last.
            int i = 0;

            // A null fragment leaves the new buffer empty.
            if (XmlFragment != null) {
                switch (XmlFragment.Name)
                {
                    // Call numbers are bold outside HTML and keep normal style in HTML.
                    case "aml:cote":
                        if (this.format == FormatNotice.html)
                        {
                            addText(XmlFragment.InnerText, Styles.normal);
                        }
                        else
                        {
                            addText(XmlFragment.InnerText, Styles.gras);
                        }
                        break;
                    case "aml:supports":
                        // Only the exact text of the first support is written.
                        addText(XmlFragment.SelectSingleNode("aml:support/aml:supportexact", ns).InnerText, Styles.normal);
                        break;
                    // Titles are italic outside HTML and normal in HTML.
                    case "aml:titre":
                        if (this.format == FormatNotice.html)
                        {
                            addText(XmlFragment.InnerText, Styles.normal);
                        }
                        else
                        {
                            addText(XmlFragment.InnerText, Styles.italique);
                        }
                        break;
                    // Authors are grouped by role. Each run of authors sharing a role text
                    // (fctrsp) is written as the role, then the names joined by ", ", and runs are
                    // joined by " ; ". For roles par, par, illustrations the output reads par
                    // NAME1, NAME2 ; illustrations de NAME3.
                    case "aml:responsabilites":
                        if (NodeExists(XmlFragment.SelectSingleNode("aml:auteurs", ns), null))
                        {
                            // FctRespPrecedente holds the current role text and FctRespPrecNom the
                            // role before it. Crochet is "1" while a "[" opened for authors with
                            // crochets 1 still waits for its "]".
                            String FctRespPrecedente = "", FctRespPrecNom = "", Crochet = "0";
                            foreach (XmlNode Resp in XmlFragment.SelectSingleNode("aml:auteurs", ns).ChildNodes)
                            {
                                i++;
                                String AuteurNom = "", Prenom = "";
                                if (NodeExists(Resp.SelectSingleNode("aml:prenom", ns), null))
                                {
                                    Prenom = Resp.SelectSingleNode("aml:prenom", ns).InnerText;
                                }
                                if (NodeExists(Resp.SelectSingleNode("aml:nom", ns), null))
                                {
                                    AuteurNom = Resp.SelectSingleNode("aml:nom", ns).InnerText;
                                }

                                // The open bracket group is closed as soon as an author without
                                // crochets 1 arrives. Because this runs before the separator step,
                                // "]" lands before " ; " or ", ".
                                if (Crochet == "1" && Resp.SelectSingleNode("aml:crochets", ns).InnerText != "1")
                                {
                                    addText("]", Styles.normal);
                                    Crochet = "0";
                                }

                                // A change of role starts a new block: separator, an optional "[",
                                // the role text, then possibly "de " or "d'". The first author
                                // also counts as a change, because FctRespPrecedente starts empty.
                                if (FctRespPrecedente != Resp.SelectSingleNode("aml:fctrsp", ns).InnerText)
                                {
                                    FctRespPrecNom = FctRespPrecedente;
                                    FctRespPrecedente = Resp.SelectSingleNode("aml:fctrsp", ns).InnerText;
                                    // The first author gets no leading separator.
                                    if (i > 1)
                                    {
                                        // interview followed by par is joined by a single space.
                                        // sous la direction followed by an author whose fctnom is
                                        // auteur inserts " ; [texte(s) de]". Every other change
                                        // uses " ; ".
                                        if(FctRespPrecNom == "interview" && FctRespPrecedente == "par") {
                                            addText(" ", Styles.normal);
                                        } else if (FctRespPrecNom == "sous la direction" && Resp.SelectSingleNode("aml:fctnom", ns).InnerText == "auteur")
                                        {
                                            addText(" ; [texte(s) de]", Styles.normal);
                                        }
                                        else {
                                            addText(" ; ", Styles.normal);
                                        }
                                    }
                                    // A bracket group opens only once; later authors with crochets
                                    // 1 inside the same group add no second "[".
                                    if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "1" && Crochet != "1")
                                    {
                                        addText("[", Styles.normal);
                                        Crochet = "1";
                                    }
                                    addText(FctRespPrecedente + " ", Styles.normal);

                                    // "de" or "d'" is added only when all of these hold: the role
                                    // text contains none of par, après or directeur; the role is
                                    // neither éditeur responsable nor rédacteur en chef; fctnom
                                    // isn't auteur; and a first name exists.
                                    if (!FctRespPrecedente.Contains("par") && !FctRespPrecedente.Contains("après") && !FctRespPrecedente.Contains("directeur") && FctRespPrecedente != "éditeur responsable" && FctRespPrecedente != "rédacteur en chef" && Resp.SelectSingleNode("aml:fctnom", ns).InnerText != "auteur" && Prenom.Length > 0)
                                    {
                                        // The elision test looks only for an uppercase initial
                                        // among A, E, I, O, U and Y. Anne gives d', while a
                                        // lowercase or accented initial gives de.
                                        if (Prenom.Substring(0, 1) == "A" || Prenom.Substring(0, 1) == "E" || Prenom.Substring(0, 1) == "I" || Prenom.Substring(0, 1) == "O" || Prenom.Substring(0, 1) == "U" || Prenom.Substring(0, 1) == "Y")
                                        {
                                            addText("d'", Styles.normal);
                                        }
                                        else
                                        {
                                            addText("de ", Styles.normal);
                                        }
                                    }
                                }
                                else
                                {
                                    // Authors sharing the role of the author before them are
                                    // joined by ", ".
                                    if (i > 1)
                                    {
                                        addText(", ", Styles.normal);
                                    }
                                    // The group opens here too when a crochets 1 author continues
                                    // a role started without brackets.
                                    if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "1" && Crochet != "1")
                                    {
                                        addText("[", Styles.normal);
                                        Crochet = "1";
                                    }
                                }

                                // A first name starting with "(" is written after the last name as
                                // one normal-style piece, and crochets codes 2 to 6 are not
                                // applied to it.
                                if (Prenom.Length > 0 && Prenom.Substring(0, 1) == "(")
                                {
                                    addLink(LinksLimit.open, "auteurs/" + Resp.SelectSingleNode("aml:id", ns).InnerText, true);
                                    addMicrodata(LinksLimit.open, Resp.SelectSingleNode("aml:fct_schema", ns).InnerText);
                                    addText(AuteurNom + " " + Prenom, Styles.normal);
                                    addMicrodata(LinksLimit.close);
                                    addLink(LinksLimit.close, null, true);
                                }
                                else
                                {
                                    // The crochets codes place brackets inside the name. For first
                                    // name Abc and last name DEF: 2 gives A[bc] DEF, 3 gives A[bc
                                    // DEF], 4 gives Abc [DEF], 5 gives Abc D[EF], 6 gives [Abc]
                                    // DEF. The last name is written in the majuscules style.
                                    addLink(LinksLimit.open, "auteurs/" + Resp.SelectSingleNode("aml:id", ns).InnerText, true);
                                    addMicrodata(LinksLimit.open, Resp.SelectSingleNode("aml:fct_schema", ns).InnerText);
                                    // Without a first name, only the last name is written, with no
                                    // leading space.
                                    if (Prenom.Length > 0)
                                    {
                                        if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "2" || Resp.SelectSingleNode("aml:crochets", ns).InnerText == "3")
                                        {
                                            addText(Prenom.Substring(0, 1) + "[" + Prenom.Substring(1, Prenom.Length - 1), Styles.normal);
                                            if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "2")
                                            {
                                                addText("]", Styles.normal);
                                            }
                                        }
                                        else
                                        {
                                            if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "6")
                                            {
                                                addText("[", Styles.normal);
                                            }
                                            addText(Prenom, Styles.normal);
                                            if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "6")
                                            {
                                                addText("]", Styles.normal);
                                            }
                                        }
                                        addText(" ", Styles.normal);
                                    }
                                    if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "4")
                                    {
                                        addText("[", Styles.normal);
                                    }
                                    // Code 5 splits the last name only when it is non-empty.
                                    if (AuteurNom.Length > 0 && Resp.SelectSingleNode("aml:crochets", ns).InnerText == "5")
                                    {
                                        addText(AuteurNom.Substring(0, 1) + "[" + AuteurNom.Substring(1, AuteurNom.Length - 1), Styles.majuscules);
                                    }
                                    else
                                    {
                                        addText(AuteurNom, Styles.majuscules);
                                    }
                                    // Codes 3, 4 and 5 all close their bracket after the last
                                    // name.
                                    if (Resp.SelectSingleNode("aml:crochets", ns).InnerText == "3" || Resp.SelectSingleNode("aml:crochets", ns).InnerText == "4" || Resp.SelectSingleNode("aml:crochets", ns).InnerText == "5")
                                    {
                                        addText("]", Styles.normal);
                                    }
                                    // The span closes before the link, mirroring the order in
                                    // which they were opened.
                                    addMicrodata(LinksLimit.close);
                                    addLink(LinksLimit.close, null, true);
                                }
                                // After the last author, a bracket group that is still open gets
                                // its "]".
                                if (i == XmlFragment.SelectSingleNode("aml:auteurs", ns).ChildNodes.Count && Crochet == "1") {
                                    addText("]", Styles.normal);
                                }
                            }
                        }
                        else
                        {
                            // Without an auteurs element, the whole text is written as it stands.
                            addText(XmlFragment.InnerText, Styles.normal);
                        }
                        break;
                    // Place and publisher entries are written in three passes, each marking what
                    // it wrote. Pass one groups places by a shared publisher, pass two groups
                    // publishers by a shared place among what remains, and pass three writes the
                    // leftovers one by one. For (Paris,X), (Lyon,X), (Paris,Y), (Paris,Z),
                    // (Rome,W) the output is Paris ; Lyon : X ; Paris : Y : Z ; Rome : W.
                    case "aml:lieuxediteurs":
                        foreach (XmlNode lieuediteur in XmlFragment.ChildNodes)
                        {
                            // Every entry is tagged done="0" on the caller's own document, and the
                            // tags stay there afterwards. XmlAttributeCollection.Append replaces
                            // an existing attribute of the same name, so processing the same
                            // fragment again starts from "0".
                            XmlAttribute done = XmlFragment.OwnerDocument.CreateAttribute("done");
                            done.Value = "0";
                            lieuediteur.Attributes.Append(done);
                        }

                        int cpt1 = 0, max1 = 0;
                        // Pass one handles only publishers that appear in more than one entry.
                        foreach (XmlNode lieuediteur in XmlFragment.ChildNodes)
                        {
                            if (lieuediteur.Attributes["done"].Value != "1")
                            {
                                XmlNode edt_node = lieuediteur.SelectSingleNode("aml:editeur", ns);
                                String edt = edt_node.Attributes["id"].Value;
                                // A publisher used by a single entry is left for the later passes.
                                if (XmlFragment.SelectNodes("aml:lieuediteur[./aml:editeur/@id='" + edt + "']", ns).Count > 1)
                                {
                                    max1 = XmlFragment.SelectNodes("aml:lieuediteur[./aml:editeur/@id='" + edt + "']", ns).Count;
                                    // Each publisher group counts its own places, and a group
                                    // after another is set apart by " ; ".
                                    cpt1 = 0;
                                    // i > 0 means an earlier publisher group has already been
                                    // written.
                                    if (i > 0)
                                    {
                                        addText(" ; ", Styles.normal);
                                    }
                                    foreach (XmlNode lieved in XmlFragment.SelectNodes("aml:lieuediteur[./aml:editeur/@id='" + edt + "']", ns))
                                    {
                                        cpt1++;
                                        addLieuEditeur(lieved.SelectSingleNode("aml:lieu", ns).InnerText, lieved.SelectSingleNode("aml:lieu", ns).Attributes["crochet"].Value, lieved.SelectSingleNode("aml:lieu", ns).Attributes["id"].Value, "lieux");
                                        // Places in a group are joined by " ; ", and the publisher
                                        // follows the last place after " : ". In the example, the
                                        // X group gives Paris ; Lyon : X.
                                        if (cpt1 < max1)
                                        {
                                            addText(" ; ", Styles.normal);

                                        }
                                        if (cpt1 == max1)
                                        {
                                            addText(" : ", Styles.normal);
                                            addLieuEditeur(lieved.SelectSingleNode("aml:editeur", ns).InnerText, lieved.SelectSingleNode("aml:editeur", ns).Attributes["crochet"].Value, lieved.SelectSingleNode("aml:editeur", ns).Attributes["id"].Value, "editeurs");

                                        }
                                        // Marking the entry done keeps the outer loop and the
                                        // later passes from writing it again.
                                        lieved.Attributes["done"].Value = "1";
                                        i++;
                                    }
                                }
                            }
                        }
                        // Pass one's output is joined to what remains only if pass one wrote
                        // something.
                        if (XmlFragment.SelectNodes("aml:lieuediteur[./@done='0']", ns).Count > 0 && i > 0)
                        {
                            addText(" ; ",Styles.normal);
                        }
                        cpt1 = 0;
                        // firstPassEnd lets pass two tell its own groups apart from pass one's
                        // output when choosing separators.
                        int firstPassEnd = i;
                        // Pass two groups the remaining entries by a place id shared by more than
                        // one of them. A place used once is left for pass three.
                        foreach (XmlNode lieuediteur in XmlFragment.SelectNodes("aml:lieuediteur[./@done='0']", ns))
                        {
                            String lieu = lieuediteur.SelectSingleNode("aml:lieu", ns).Attributes["id"].Value;
                            if (XmlFragment.SelectNodes("aml:lieuediteur[./aml:lieu/@id='" + lieu + "' and ./@done='0']", ns).Count > 1)
                            {
                                max1 = XmlFragment.SelectNodes("aml:lieuediteur[./aml:lieu/@id='" + lieu + "' and ./@done='0']", ns).Count;
                                // Each place group counts its own publishers, and a group after
                                // another of this pass is set apart by " ; ".
                                cpt1 = 0;
                                if (i > firstPassEnd)
                                {
                                    addText(" ; ", Styles.normal);
                                }
                                foreach (XmlNode lieved in XmlFragment.SelectNodes("aml:lieuediteur[./aml:lieu/@id='" + lieu + "' and ./@done='0']", ns))
                                {
                                    cpt1++;
                                    // The place is written once, before its first publisher. The
                                    // publishers then follow, joined by " : ", giving Paris : Y :
                                    // Z.
                                    if (cpt1 == 1)
                                    {
                                        addLieuEditeur(lieved.SelectSingleNode("aml:lieu", ns).InnerText, lieved.SelectSingleNode("aml:lieu", ns).Attributes["crochet"].Value, lieved.SelectSingleNode("aml:lieu", ns).Attributes["id"].Value, "lieux");
                                        addText(" : ", Styles.normal);
                                    }
                                    addLieuEditeur(lieved.SelectSingleNode("aml:editeur", ns).InnerText, lieved.SelectSingleNode("aml:editeur", ns).Attributes["crochet"].Value, lieved.SelectSingleNode("aml:editeur", ns).Attributes["id"].Value, "editeurs");
                                    if (cpt1 < max1)
                                    {
                                        addText(" : ", Styles.normal);
                                    }
                                    lieved.Attributes["done"].Value = "1";
                                    i++;
                                }
                            }
                        }
                        // " ; " joins the second pass to the third only if the second pass wrote
                        // something and entries remain.
                        if (XmlFragment.SelectNodes("aml:lieuediteur[./@done='0']", ns).Count > 0 && i > firstPassEnd)
                        {
                            addText(" ; ", Styles.normal);
                        }
                        cpt1 = 0;
                        // Pass three writes each remaining entry as place : publisher and joins
                        // them with " ; ". max1 is taken before the loop so that the last entry
                        // gets no trailing separator.
                        max1 = XmlFragment.SelectNodes("aml:lieuediteur[./@done='0']", ns).Count;
                        foreach (XmlNode lieuediteur in XmlFragment.SelectNodes("aml:lieuediteur[./@done='0']", ns))
                        {
                            addLieuEditeur(lieuediteur.SelectSingleNode("aml:lieu", ns).InnerText, lieuediteur.SelectSingleNode("aml:lieu", ns).Attributes["crochet"].Value, lieuediteur.SelectSingleNode("aml:lieu", ns).Attributes["id"].Value, "lieux");
                            addText(" : ", Styles.normal);
                            addLieuEditeur(lieuediteur.SelectSingleNode("aml:editeur", ns).InnerText, lieuediteur.SelectSingleNode("aml:editeur", ns).Attributes["crochet"].Value, lieuediteur.SelectSingleNode("aml:editeur", ns).Attributes["id"].Value, "editeurs");
                            cpt1++;
                            if (cpt1 < max1)
                            {
                                addText(" ; ", Styles.normal);
                            }
                        }
                        break;
                    // Each collection is written as name / director, number, and collections are
                    // joined by " ; ". Outside HTML the whole list is wrapped in parentheses, for
                    // example (Coll A / NAME, 12 ; Coll B).
                    case "aml:collections":
                        if (this.format != FormatNotice.html)
                        {
                            addText("(", Styles.normal);
                        }
                        foreach (XmlNode c in XmlFragment.ChildNodes)
                        {
                            i++;
                            // A collection without a name also gets no link, but its director and
                            // number are still written.
                            if (NodeExists(c.SelectSingleNode("aml:nom", ns), null))
                            {
                                addLink(LinksLimit.open, "collections/" + c.SelectSingleNode("aml:id", ns).InnerText, true);
                                addText(c.SelectSingleNode("aml:nom", ns).InnerText, Styles.normal);
                                addLink(LinksLimit.close, null, true);
                            }
                            if (NodeExists(c.SelectSingleNode("aml:directeur", ns), null))
                            {
                                addText(" / " + c.SelectSingleNode("aml:directeur", ns).InnerText, Styles.normal);
                            }
                            if (NodeExists(c.SelectSingleNode("aml:numero", ns), null))
                            {
                                addText(", " + c.SelectSingleNode("aml:numero", ns).InnerText, Styles.normal);
                            }
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" ; ", Styles.normal);
                            }

                        }
                        if (this.format != FormatNotice.html)
                        {
                            addText(")", Styles.normal);
                        }
                        break;
                    // Each collation is written either as its free text or as pages : ill. ;
                    // dimensions cm + extra. For pages 200 (pages_num 1), ill "ill." and
                    // dimensions 24 (dimensions_num 1), the output is 200 p. : ill. ; 24 cm.
                    case "aml:description":
                        foreach (XmlNode c in XmlFragment.SelectNodes("aml:collation", ns))
                        {
                            i++;
                            // A libre element replaces all the structured parts of that collation.
                            if (NodeExists(c.SelectSingleNode("aml:libre", ns), null))
                            {
                                addText(c.SelectSingleNode("aml:libre", ns).InnerText, Styles.normal);
                            }
                            else
                            {
                                if (NodeExists(c.SelectSingleNode("aml:pages", ns), null))
                                {
                                    // When pages_num is "1", the page count is marked as
                                    // numberOfPages and " p." is appended. Otherwise the pages
                                    // text is written bare.
                                    if (NodeExists(c.SelectSingleNode("aml:pages_num", ns), "1")) {
                                        addMicrodata(LinksLimit.open, "numberOfPages");
                                        addText(c.SelectSingleNode("aml:pages", ns).InnerText, Styles.normal);
                                        addMicrodata(LinksLimit.close);
                                        addText(" p.", Styles.normal);
                                    } else {
                                        addText(c.SelectSingleNode("aml:pages", ns).InnerText, Styles.normal);
                                    }
                                    if (NodeExists(c.SelectSingleNode("aml:ill", ns), null))
                                    {
                                        addText(" : ", Styles.normal);

                                    }
                                }
                                if (NodeExists(c.SelectSingleNode("aml:ill", ns), null))
                                {
                                    addText(c.SelectSingleNode("aml:ill", ns).InnerText, Styles.normal);
                                }
                                // " ; " goes before the dimensions only when pages or ill came
                                // first.
                                if ((NodeExists(c.SelectSingleNode("aml:pages", ns), null) || NodeExists(c.SelectSingleNode("aml:ill", ns), null)) && NodeExists(c.SelectSingleNode("aml:dimensions", ns), null))
                                {
                                    addText(" ; ", Styles.normal);
                                }
                                if (NodeExists(c.SelectSingleNode("aml:dimensions", ns), null))
                                {
                                    addText(c.SelectSingleNode("aml:dimensions", ns).InnerText, Styles.normal);
                                }
                                // " cm" depends only on dimensions_num, not on whether a
                                // dimensions element exists.
                                if (NodeExists(c.SelectSingleNode("aml:dimensions_num", ns), "1"))
                                {
                                    addText(" cm", Styles.normal);
                                }
                                if (NodeExists(c.SelectSingleNode("aml:supdes", ns), null))
                                {
                                    // Both "CD" and "+ CD" come out as " + CD", because the " +"
                                    // is added only when the text lacks its own "+".
                                    if(!c.SelectSingleNode("aml:supdes", ns).InnerText.StartsWith("+")) {
                                        addText(" +", Styles.normal);
                                    }
                                    addText(" "+c.SelectSingleNode("aml:supdes", ns).InnerText, Styles.normal);
                                }
                            }
                            // i is compared with the count of all children, durations included.
                            // With one collation and one duree, i is 1 against 2 here, so " ; "
                            // follows the collation.
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" ; ", Styles.normal);
                            }
                        }
                        // Durations continue the same i. Each is written as hours, minutes and
                        // seconds with zero or missing parts dropped, so 1, 30, 0 gives 1h30min,
                        // and all zeros writes nothing.
                        foreach (XmlNode duree in XmlFragment.SelectNodes("aml:duree", ns))
                        {
                            i++;
                            if (NodeExists(duree.SelectSingleNode("aml:heures", ns), null) && duree.SelectSingleNode("aml:heures", ns).InnerText != "0")
                            {
                                addText(duree.SelectSingleNode("aml:heures", ns).InnerText + "h", Styles.normal);
                            }
                            if (NodeExists(duree.SelectSingleNode("aml:minutes", ns), null) && duree.SelectSingleNode("aml:minutes", ns).InnerText != "0")
                            {
                                addText(duree.SelectSingleNode("aml:minutes", ns).InnerText + "min", Styles.normal);
                            }
                            if (NodeExists(duree.SelectSingleNode("aml:secondes", ns), null) && duree.SelectSingleNode("aml:secondes", ns).InnerText != "0")
                            {
                                addText(duree.SelectSingleNode("aml:secondes", ns).InnerText + "s", Styles.normal);
                            }
                            // Durations are joined to whatever follows by " - ".
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" - ", Styles.normal);
                            }
                        }
                        break;
                    case "aml:langues":
                        // Each language is written as its linked name, with a suffix from its
                        // type: O gives (version originale), T gives (traduction), and any other
                        // type adds nothing. Languages are joined by " - ".
                        foreach (XmlNode langue in XmlFragment.ChildNodes)
                        {
                            i++;
                            if (NodeExists(langue.SelectSingleNode("aml:nom", ns), null))
                            {
                                addLink(LinksLimit.open, "langues/" + langue.SelectSingleNode("aml:id", ns).InnerText, true);
                                addText(langue.SelectSingleNode("aml:nom", ns).InnerText, Styles.normal);
                                addLink(LinksLimit.close, null, true);
                            }
                            if (NodeExists(langue.SelectSingleNode("aml:type", ns), null))
                            {
                                switch (langue.SelectSingleNode("aml:type", ns).InnerText)
                                {
                                    case "O":
                                        addText(" (version originale)", Styles.normal);
                                        break;
                                    case "T":
                                        addText(" (traduction)", Styles.normal);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" - ", Styles.normal);
                            }
                        }
                        break;
                    case "aml:sujets":
                        // Form subjects come first, each wrapped as a genre span. Between them, a
                        // classement of exactly two characters gives " - " and any other length
                        // gives " / ".
                        if (NodeExists(XmlFragment.SelectSingleNode("aml:fxps", ns), null))
                        {
                            foreach (XmlNode fxp in XmlFragment.SelectSingleNode("aml:fxps", ns).ChildNodes)
                            {
                                i++;
                                if (i > 1)
                                {
                                    // The first form subject takes no separator, so its classement
                                    // is not read.
                                    if (fxp.SelectSingleNode("aml:classement", ns).InnerText.Length == 2)
                                    {
                                        addText(" - ", Styles.normal);
                                    }
                                    else
                                    {
                                        addText(" / ", Styles.normal);
                                    }
                                }
                                addMicrodata(LinksLimit.open, "genre");
                                addText(fxp.SelectSingleNode("aml:nom", ns).InnerText, Styles.normal);
                                addMicrodata(LinksLimit.close);
                            }
                        }
                        // Keywords continue the same i, so the first keyword gets a separator
                        // whenever form subjects were written before it.
                        if (NodeExists(XmlFragment.SelectSingleNode("aml:motscles", ns), null))
                        {
                            foreach (XmlNode fxp in XmlFragment.SelectSingleNode("aml:motscles", ns).ChildNodes)
                            {
                                if (NodeExists(fxp, null))
                                {
                                    if (i > 0)
                                    {
                                        // A niveau above 1 gives " / " and any other level gives "
                                        // - ". Convert.ToInt32 throws on text that isn't an
                                        // integer.
                                        if (Convert.ToInt32(fxp.SelectSingleNode("aml:niveau", ns).InnerText) > 1)
                                        {
                                            addText(" / ", Styles.normal);
                                        }
                                        else
                                        {
                                            addText(" - ", Styles.normal);
                                        }
                                    }
                                    i++;
                                    // The link path puts casmc straight after "sujets" with no
                                    // slash, then "/" and the id.
                                    addLink(LinksLimit.open, "sujets" + fxp.SelectSingleNode("aml:casmc", ns).InnerText + "/" + fxp.SelectSingleNode("aml:id", ns).InnerText, true);
                                    addText(fxp.SelectSingleNode("aml:mot", ns).InnerText, Styles.normal);
                                    addLink(LinksLimit.close, null, true);
                                }
                            }
                        }
                        break;
                    case "aml:provenances":
                        // Each provenance is written as name : date (supplement), with missing
                        // parts skipped, and provenances are joined by " - ".
                        foreach (XmlNode provenance in XmlFragment.ChildNodes)
                        {
                            i++;
                            if (NodeExists(provenance.SelectSingleNode("aml:nom", ns), null))
                            {
                                addText(provenance.SelectSingleNode("aml:nom", ns).InnerText, Styles.normal);
                            }
                            if (NodeExists(provenance.SelectSingleNode("aml:date", ns), null))
                            {
                                addText(" : " + provenance.SelectSingleNode("aml:date", ns).InnerText, Styles.normal);
                            }
                            if (NodeExists(provenance.SelectSingleNode("aml:supplement", ns), null))
                            {
                                addText(" (" + provenance.SelectSingleNode("aml:supplement", ns).InnerText + ")", Styles.normal);
                            }
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" - ", Styles.normal);
                            }
                        }
                        break;
                    case "aml:distributions":
                        // Each cast is written as title : count actor(s) (men H, women F)
                        // [complement]. For 5, 3 and 2 the output is 5 acteurs (3H, 2F). A count
                        // of 1 or less gives the singular acteur.
                        foreach (XmlNode distribution in XmlFragment.ChildNodes)
                        {
                            i++;
                            if (NodeExists(distribution.SelectSingleNode("aml:titre", ns), null))
                            {
                                addText(distribution.SelectSingleNode("aml:titre", ns).InnerText + " : ", Styles.normal);
                            }
                            if (NodeExists(distribution.SelectSingleNode("aml:acteursN", ns), null))
                            {
                                addText(distribution.SelectSingleNode("aml:acteursN", ns).InnerText, Styles.normal);
                                // The counts go through Convert.ToInt32, which throws on text that
                                // isn't an integer.
                                if (Convert.ToInt32(distribution.SelectSingleNode("aml:acteursN", ns).InnerText) > 1)
                                {
                                    addText(" acteurs", Styles.normal);
                                }
                                else
                                {
                                    addText(" acteur", Styles.normal);
                                }
                                // The breakdown needs both acteursH and acteursF to exist, and at
                                // least one of them above zero. With 0 men and 2 women it gives
                                // (2F).
                                if (NodeExists(distribution.SelectSingleNode("aml:acteursH", ns), null) && NodeExists(distribution.SelectSingleNode("aml:acteursF", ns), null))
                                {
                                    if (Convert.ToInt32(distribution.SelectSingleNode("aml:acteursH", ns).InnerText) > 0 || Convert.ToInt32(distribution.SelectSingleNode("aml:acteursF", ns).InnerText) > 0)
                                    {
                                        addText(" (", Styles.normal);
                                        if (Convert.ToInt32(distribution.SelectSingleNode("aml:acteursH", ns).InnerText) > 0)
                                        {
                                            addText(distribution.SelectSingleNode("aml:acteursH", ns).InnerText + "H", Styles.normal);
                                        }
                                        if (Convert.ToInt32(distribution.SelectSingleNode("aml:acteursH", ns).InnerText) > 0 && Convert.ToInt32(distribution.SelectSingleNode("aml:acteursF", ns).InnerText) > 0)
                                        {
                                            addText(", ", Styles.normal);
                                        }
                                        if (Convert.ToInt32(distribution.SelectSingleNode("aml:acteursF", ns).InnerText) > 0)
                                        {
                                            addText(distribution.SelectSingleNode("aml:acteursF", ns).InnerText + "F", Styles.normal);
                                        }
                                        addText(")", Styles.normal);
                                    }
                                }
                            }
                            if (NodeExists(distribution.SelectSingleNode("aml:complement", ns), null))
                            {
                                addText(" [" + distribution.SelectSingleNode("aml:complement", ns).InnerText + "]", Styles.normal);
                            }
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addText(" - ", Styles.normal);
                            }
                        }
                        break;
                    case "aml:resumes":
                        // Summaries use the petit style outside HTML and normal style in HTML. A
                        // break goes between summaries but not after the last.
                        foreach (XmlNode resume in XmlFragment.ChildNodes)
                        {
                            i++;
                            if (this.format != FormatNotice.html)
                            {
                                addText(resume.InnerText, Styles.petit);
                            }
                            else
                            {
                                addText(resume.InnerText, Styles.normal);
                            }
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addBreak();
                            }
                        }
                        break;
                    case "aml:inventaire":
                        // Each inventory child's text is written with a break between entries.
                        foreach (XmlNode ms in XmlFragment.ChildNodes)
                        {
                            i++;
                            addText(ms.InnerText, Styles.normal);
                            if (i < XmlFragment.ChildNodes.Count)
                            {
                                addBreak();
                            }
                        }
                        break;
                    default:
                        // Any other element name writes its full inner text in normal style.
                        addText(XmlFragment.InnerText, Styles.normal);
                        break;
                }
            }
        }
        /// <summary>
        /// Writes an HTML span carrying the given itemprop. An open call with a property writes the
        /// opening tag, and any other call writes "&lt;/span&gt;", so calls must pair open with
        /// close. Non-HTML formats get nothing.
        /// </summary>
        public void addMicrodata(LinksLimit limit, String prop = null)
        {
            switch (format)
            {
                case FormatNotice.html:
                    if (limit == LinksLimit.open && prop != null)
                    {
                        innerHtml.Append("<span itemprop='"+prop+"'>");
                    }
                    else
                    {
                        innerHtml.Append("</span>");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes an HTML anchor only when baseUrl is non-empty. An open call with a link writes
        /// the href, prefixed by baseUrl and "/" when includeBaseUrl is true, and any other call
        /// writes "&lt;/a&gt;". Opens and closes must pair up.
        /// </summary>
        public void addLink(LinksLimit limit, String link = null, Boolean includeBaseUrl = true)
        {
            if (baseUrl.Length > 0)
            {
                switch (format)
                {
                    case FormatNotice.html:
                        if (limit == LinksLimit.open && link != null)
                        {
                            innerHtml.Append("<a href='");
                            if (includeBaseUrl)
                            {
                                innerHtml.Append(baseUrl + "/");
                            }
                            innerHtml.Append(link);
                            innerHtml.Append("'>");
                        }
                        else
                        {
                            innerHtml.Append("</a>");
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Writes one place or publisher. lieuOuEditeur is the link folder, lieux or editeurs,
        /// joined to the id, and publishers also get a publisher span. A crochet of "-1" puts the
        /// item in brackets, and the text "A déterminer" is replaced by " - " with no link or span.
        /// </summary>
        public void addLieuEditeur(String texte, String crochet, String id, String lieuOuEditeur)
        {
            if (crochet == "-1")
            {
                addText("[", Styles.normal);
            }
            if (texte == "A déterminer")
            {
                addText(" - ", Styles.normal);
            }
            else
            {
                addLink(LinksLimit.open, lieuOuEditeur + "/" + id, true);
                if (lieuOuEditeur == "editeurs")
                {
                    addMicrodata(LinksLimit.open, "publisher");
                    addText(texte, Styles.normal);
                    addMicrodata(LinksLimit.close);
                }
                else
                {
                    addText(texte, Styles.normal);
                }
                addLink(LinksLimit.close, null, true);
            }
            if (crochet == "-1")
            {
                addText("]", Styles.normal);
            }
        }
    }
}
