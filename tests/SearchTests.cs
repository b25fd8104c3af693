/*
 * Checks the static query builders imported from SqlQueryGeneration by running their SQL and
 * comparing the record IDs found. Quick search turns initial-tagged criteria into equations
 * through masks read from rchCrt, with sorting and support filters. Advanced search combines
 * groups of zone criteria with union, intersection and difference operators. Plain-text search
 * matches free words. GetSQLSpecialCote and GetSQLSpecialNomPrenom handle call numbers and names.
 * Ids keeps database order so sorting can be checked, while Advanced and PlainText sort the IDs so
 * only membership counts.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;
using static Melvinix.SqlQueryGeneration;

namespace Melvinix.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Reads one int column per row in the order returned, so ORDER BY clauses in the equation
        /// are visible to the assertions.
        /// </summary>
        static int[] Ids(string equation, string column = "sdDptID") =>
            new SQL { CommandText = equation }.GetDataTable().Rows.Cast<DataRow>().Select(r => (int)r[column]).ToArray();

        /// <summary>
        /// The first character of each string is the mask initial, and the text starts after the
        /// separating character: "W verhaeren" gives initiale "W" and texte "verhaeren".
        /// </summary>
        static List<SearchCriterion> Criteria(params string[] initialeAndText) =>
            initialeAndText.Select(x => new SearchCriterion { initiale = x.Substring(0, 1), texte = x.Substring(2) }).ToList();

        /// <summary>
        /// Reads the rchCrt row for one initial. The first row is used, and a missing initial fails
        /// on Rows[0].
        /// </summary>
        static DataRow Mask(string initiale) => new SQL { CommandText = "select * from rchCrt where rchCrtInitiale='" + initiale + "'" }.GetDataTable().Rows[0];

        [Fact]
        public void QuickSearchOverEveryMaskSortedAndFiltered()
        {
            // The same criterion gives four orders depending on sort key and direction: default,
            // titre descending, auteur and cote.
            Assert.Equal(new[] { 2, 1, 3 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"))));
            Assert.Equal(new[] { 1, 3, 2 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), null, SortingOrder.titre, SortingWay.DESC)));
            Assert.Equal(new[] { 3, 2, 1 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), null, SortingOrder.auteur)));
            Assert.Equal(new[] { 3, 1, 2 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), null, SortingOrder.cote)));
            // A support list of "2" keeps only record 3. An empty list matches nothing, whereas
            // null applies no support filter.
            Assert.Equal(new[] { 3 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), new List<string> { "2" })));
            Assert.Empty(Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), new List<string>())));
            Assert.Equal(new[] { 3 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren"), null, SortingOrder.support, SortingWay.ASC, true)));
            // A trailing star acts as a prefix wildcard, and accented text such as "à" is matched.
            Assert.Equal(new[] { 3 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("T à la*"))));
            // Two criteria must both hold, so adding the title word narrows the results from three
            // records to record 2.
            Assert.Equal(new[] { 2 }, Ids(GetGlobalEquation(DatabaseAimed.Collections, Criteria("W verhaeren", "T CLOÎTRE"))));
            // Called without arguments, the method starts with the select-list aliases: the 51
            // characters cover "pdSprIDpdSps as 'support'," and "sdDptTriTitre as 'titre',".
            Assert.Equal("pdSprIDpdSps as 'support',sdDptTriTitre as 'titre',", GetSqlFromSortingOrder().Substring(0, 51));
            // With true, it returns an order-by list: the chosen alias and direction, then titre
            // as a tie-breaker.
            Assert.Equal("cote DESC,titre", GetSqlFromSortingOrder(true, SortingOrder.cote, SortingWay.DESC));
        }

        [Fact]
        public void QuickSearchFieldBranches()
        {
            // The author mask matches first names followed by family name as a prefix.
            string authors = GetEquationByField(DatabaseAimed.Collections, Mask("A"), new SearchCriterion { texte = "Dominique Rolin" });
            Assert.Contains("spNomPrenoms + ' ' + spNomNomFamille like 'Dominique Rolin%'", authors);
            Assert.Equal(new[] { 3 }, Ids(authors));
            // The leading "de" is dropped, and the remaining word is also tried against family
            // name followed by first names.
            string rejectDe = GetEquationByField(DatabaseAimed.Collections, Mask("A"), new SearchCriterion { texte = "de rolin" });
            Assert.Contains(" or spNomNomFamille + ' ' + spNomPrenoms like 'rolin%'", rejectDe);
            Assert.Equal(new[] { 3 }, Ids(rejectDe));
            // The title mask puts wildcards between and around the words: "la mer" becomes
            // '%la%mer%'.
            Assert.Contains("sdDptTitre like '%la%mer%'", GetEquationByField(DatabaseAimed.Collections, Mask("T"), new SearchCriterion { texte = "la mer" }));
            // The N mask strips accents ("Émile" becomes "Emile") and also tries the reversed word
            // order.
            string naked = GetEquationByField(DatabaseAimed.Collections, Mask("N"), new SearchCriterion { texte = "Émile Verhaeren" });
            Assert.Contains(" or spNomNomNaked like 'Emile Verhaeren%' or spNomNomNaked like 'Verhaeren Emile%')", naked);
            // With three words, rotations are tried: "a b c" also yields "b c a" and "c a b".
            string three = GetEquationByField(DatabaseAimed.Collections, Mask("N"), new SearchCriterion { texte = "a b c" });
            Assert.Contains("like 'b c a%' or spNomNomNaked like 'c a b%'", three);
            Assert.Equal(new[] { 3 }, Ids(GetEquationByField(DatabaseAimed.Collections, Mask("N"), new SearchCriterion { texte = "rolin" })));
        }

        /// <summary>
        /// Fills an advanced criterion. SubTable is always empty, the default type is nvarchar, and
        /// the ending wildcard is on.
        /// </summary>
        static SearchCriterionAdvanced Zone(string crossTable, string crossId, string name, string text, string op = "", string name2 = "", string refTable = "",
            string crossZone = "", string subsetOf = "", string dbType = "nvarchar", bool generic = true) =>
            new SearchCriterionAdvanced { SearchedZoneCrossTable = crossTable, SearchedZoneCrossID = crossId, SearchedZoneName = name, SearchedZoneName2 = name2,
                SearchedZoneReferenceTable = refTable, SearchedZoneCrossZone = crossZone, SearchedZoneSubTable = "", SearchedZoneCrossTableForSubsetTable = subsetOf,
                SearchedText = text, PrecedingOperator = op, SearchedZoneDbType = dbType, EndingGenericCharacter = generic };

        static SearchCriterionAdvancedGroup Group(string op, params SearchCriterionAdvanced[] criteria)
        {
            var g = new SearchCriterionAdvancedGroup { PrecedingOperator = op };
            g.AddRange(criteria);
            return g;
        }

        /// <summary>
        /// Runs an advanced search with 0 and "2" as the fixed arguments and an optional supports
        /// filter. It ignores the returned equation and sorts the IDs.
        /// </summary>
        static int[] Advanced(string supports, params SearchCriterionAdvancedGroup[] groups)
        {
            StringBuilder equation;
            return GetDataTableFromAdvancedSearch(groups.ToList(), out equation, 0, "2", supports).Rows.Cast<DataRow>().Select(r => (int)r["id"]).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// A title criterion searches sdDpt directly. An author criterion goes through xdRsp and
        /// its xdRspIDspNom link into spNom, with first names as a second zone.
        /// </summary>
        static SearchCriterionAdvanced Title(string text, string op = "") => Zone("sdDpt", "sdDptID", "sdDptTitre", text, op);
        static SearchCriterionAdvanced Author(string text, string op = "", string name2 = "spNomPrenoms", bool generic = true) =>
            Zone("xdRsp", "xdRspIDsdDpt", "spNomNomFamille", text, op, name2, "spNom", "xdRspIDspNom", generic: generic);

        [Fact]
        public void AdvancedSearchGroupsAndOperators()
        {
            StringBuilder equation;
            // The equation shows the pattern "le*" turning into 'le%%': the star becomes % and the
            // ending wildcard appends another.
            var found = GetDataTableFromAdvancedSearch(new List<SearchCriterionAdvancedGroup> { Group("+", Title("le*")) }, out equation);
            Assert.Equal(new[] { 1, 2 }, found.Rows.Cast<DataRow>().Select(r => (int)r["id"]).OrderBy(i => i));
            Assert.Equal("( select sdDpt.sdDptID as id  from sdDpt where sdDptTitre like 'le%%')", equation.ToString());
            // The first group's operator has no effect here: "-" still returns records 1 and 2.
            Assert.Equal(new[] { 1, 2 }, Advanced(null, Group("-", Title("le"))));
            // Between groups, ∩ intersects, U unites and \ subtracts the ID sets. Verhaeren minus
            // Rolin leaves 1 and 2.
            Assert.Empty(Advanced(null, Group("+", Title("le")), Group("∩", Author("rolin"))));
            Assert.Equal(new[] { 1, 2, 3 }, Advanced(null, Group("+", Title("le")), Group("U", Author("rolin"))));
            Assert.Equal(new[] { 1, 2 }, Advanced(null, Group("+", Author("verhaeren")), Group("\\", Author("rolin"))));
            // The same three operators also combine criteria inside one group, taken from each
            // criterion's PrecedingOperator.
            Assert.Equal(new[] { 2 }, Advanced(null, Group("+", Title("le"), Title("%cloître", "∩"))));
            Assert.Equal(new[] { 1 }, Advanced(null, Group("+", Title("le"), Title("%cloître", "\\"))));
            Assert.Equal(new[] { 1, 3 }, Advanced(null, Group("+", Title("%villes"), Title("portrait", "U"))));
            // An int-typed zone is compared as a number, here sdDptIDpdSpr 2.
            Assert.Equal(new[] { 3 }, Advanced(null, Group("+", Zone("sdDpt", "sdDptID", "sdDptIDpdSpr", "2", dbType: "int"))));
            // Without the ending wildcard, "Dominique Rolin" and "Rolin, Dominique" both still
            // find record 3.
            Assert.Equal(new[] { 3 }, Advanced(null, Group("+", Author("Dominique Rolin", generic: false))));
            Assert.Equal(new[] { 3 }, Advanced(null, Group("+", Author("Rolin, Dominique", generic: false))));
            Assert.Equal(new[] { 3 }, Advanced("2", Group("+", Author("verhaeren"))));
        }

        [Fact]
        public void AdvancedSearchLinkedSubsetAndUnionTables()
        {
            // The note criterion names xdRsp as the table it is a subset of. Combined with an
            // author criterion that has no second zone, it keeps only record 1.
            var note = Zone("xdRsn", "xdRsnIDsdDpt", "xdRsnNote", "première", "∩", subsetOf: "xdRsp");
            Assert.Equal(new[] { 1 }, Advanced(null, Group("+", Author("verhaeren", "", ""), note)));
            // Keyword and provenance texts are reached through a reference table joined on the
            // cross-table's link column.
            Assert.Equal(new[] { 1, 3 }, Advanced(null, Group("+", Zone("xdCle", "xdCleIDsdDpt", "sdCleTexteCle", "mer", refTable: "sdCle", crossZone: "xdCleIDrefTable"))));
            Assert.Equal(new[] { 2 }, Advanced(null, Group("+", Zone("xdCle", "xdCleIDsdDpt", "sdCleTexteCle", "ghelderode", refTable: "sdCle", crossZone: "xdCleIDrefTable"))));
            Assert.Equal(new[] { 1 }, Advanced(null, Group("+", Zone("xdPro", "xdProIDsdDpt", "pgProTexte", "fonds", refTable: "pgPro", crossZone: "xdProIDpgPro"))));
            Assert.Equal(new[] { 2 }, Advanced(null, Group("+", Zone("xdPro", "xdProIDsdDpt", "pgProTexte", "don", refTable: "pgPro", crossZone: "xdProIDpgPro"))));
            // With WithNum set, the verhaeren author search returns records 2 and 3.
            var withNum = Group("+", Author("verhaeren"));
            withNum.WithNum = true;
            Assert.Equal(new[] { 2, 3 }, Advanced(null, withNum));
        }

        /// <summary>
        /// Runs plain-text search with default arguments and returns the sorted IDs.
        /// </summary>
        static int[] PlainText(params string[] words)
        {
            StringBuilder equation;
            return GetDataTableFromPlainText(words.ToList(), out equation).Rows.Cast<DataRow>().Select(r => (int)r["id"]).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void PlainTextSearch()
        {
            StringBuilder equation;
            Assert.Equal(new[] { 1 }, PlainText("tentaculaires"));
            Assert.Equal(new[] { 2 }, PlainText("Cloître"));
            Assert.Equal(new[] { 1, 2, 3 }, PlainText("Verhaeren"));
            // Several words must all match, so adding "rolin" narrows the results to record 3.
            Assert.Equal(new[] { 3 }, PlainText("verhaeren", "rolin"));
            Assert.Equal(new[] { 3 }, PlainText("Dominique Rolin"));
            Assert.Equal(new[] { 1, 3 }, PlainText("mer"));
            Assert.Equal(new[] { 2 }, PlainText("ghelderode"));
            Assert.Equal(new[] { 3 }, PlainText("anne"));
            // A call number is found whether it is given as two words, as its number alone or as
            // one string.
            Assert.Equal(new[] { 3 }, PlainText("AP", "00003"));
            Assert.Equal(new[] { 3 }, PlainText("00003"));
            Assert.Equal(new[] { 3 }, PlainText("AP 00003"));
            Assert.Equal(new[] { 1 }, PlainText("villes"));
            // Repeating a word does not change the result.
            Assert.Equal(new[] { 1, 3 }, PlainText("mer", "verhaeren", "mer"));
            // With 0 and "5" as extra arguments, "be" finds record 1.
            Assert.Equal(new[] { 1 }, GetDataTableFromPlainText(new List<string> { "be" }, out equation, null, 0, "5").Rows.Cast<DataRow>().Select(r => (int)r["id"]));
            // An int list of 2 restricts the results: "portrait" keeps record 3, while "verhaeren"
            // finds nothing.
            Assert.Equal(new[] { 3 }, GetDataTableFromPlainText(new List<string> { "portrait" }, out equation, new List<int> { 2 }).Rows.Cast<DataRow>().Select(r => (int)r["id"]));
            Assert.Empty(GetDataTableFromPlainText(new List<string> { "verhaeren" }, out equation, new List<int> { 2 }).Rows);
        }

        [Fact]
        public void SpecialCoteAndNames()
        {
            // A whole call number becomes a prefix. Prefix "ML" with numeric text gives 'ML 12%',
            // with other text 'ML %', and digits alone match anywhere.
            Assert.Equal("sdDptCote like 'ML 00001%' ", GetSQLSpecialCote("ML 00001", ""));
            Assert.Equal("sdDptCote like 'ML 12%' ", GetSQLSpecialCote("ML", "12"));
            Assert.Equal("sdDptCote like 'ML %' ", GetSQLSpecialCote("ML", "mer"));
            Assert.Equal("sdDptCote like '%123%' ", GetSQLSpecialCote("123", ""));
            // Each table gets its own name rule: spNom compares one word with first or last name,
            // stNom tries both name orders plus the hyphenated form, and sdCle reverses the
            // hyphenated words. Any other table gives null.
            Assert.Equal("spNom.spNomPrenomNaked = 'rolin' or spNom.spNomNomNaked = 'rolin'", GetSQLSpecialNomPrenom("Rolin", "rolin", "spNom"));
            Assert.Equal("(stNom.stNomPrenomNaked = 'emile' and stNom.stNomNomFamilleNaked = 'verhaeren') or (stNom.stNomPrenomNaked = 'verhaeren' and stNom.stNomNomFamilleNaked = 'emile') or stNom.stNomNomFamilleNaked = 'emile-verhaeren'",
                GetSQLSpecialNomPrenom("Émile Verhaeren", "emile-verhaeren", "stNom"));
            Assert.StartsWith("sdCle.sdCleTexteCleNaked like 'nord-mer%'", GetSQLSpecialNomPrenom("Mer Nord", "mer-nord", "sdCle"));
            Assert.Null(GetSQLSpecialNomPrenom("x", "x", "other"));
        }
    }
}
