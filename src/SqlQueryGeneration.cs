/*
 * Builds SQL text for three kinds of document search and, for two of them, runs it. Quick search:
 * GetGlobalEquation reads field definitions from rchCrt and asks GetEquationByField for one select
 * per criterion, combining them with intersect (or a union over every field for initiale "W"),
 * then appends the order by from GetSqlFromSortingOrder. Advanced search first fills the select,
 * join and where builders held on each SearchCriterionAdvanced, then joins the groups with
 * operatorsList. Plain-text search fills a dbZone-driven template with placeholder tokens once per
 * word. Both then go to ExecuteGetIDFromSQLEquationStoredProcedure. Search values are written into
 * SQL literals with single quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data.SqlClient;
using System.Data;
namespace Melvinix
{
    public static class SqlQueryGeneration
    {
        public enum DatabaseAimed { Collections, // id 2 in bdd alpha
            Aspasia // id 3 in bdd alpha
        }
        /// <summary>
        /// The numeric value of each member indexes orderBySQLFields in GetSqlFromSortingOrder, so
        /// the member order must match that array. The names themselves become column aliases and
        /// order by targets.
        /// </summary>
        public enum SortingOrder { support, titre, auteur, cote }
        /// <summary>
        /// The member name is written as-is after the sort column, so it must stay a valid SQL
        /// direction keyword.
        /// </summary>
        public enum SortingWay { ASC, DESC }

        /// <summary>
        /// Quick-search criterion. initiale selects the rchCrt row whose rchCrtInitiale matches,
        /// and "W" means every row. texte is the searched text, which GetGlobalEquation rewrites in
        /// place.
        /// </summary>
        public class SearchCriterion
        {
            public int id { set; get; }
            public string texte { set; get; }
            public string initiale { set; get; }
            public string champ { set; get; }
        }
        /// <summary>
        /// Has two modes. With withParams false, the other arguments are ignored and the result is
        /// a select-list fragment of all four sort expressions, each aliased by its enum name. With
        /// withParams true, the result is an order by fragment such as "cote DESC,titre". When the
        /// order is already titre, the result is just "titre ASC".
        /// </summary>
        public static string GetSqlFromSortingOrder(bool withParams =false, SortingOrder sortingOrder= SortingOrder.support, SortingWay sortingWay=SortingWay.ASC)
        {
            StringBuilder sortingOrderSQLRow = new StringBuilder("");

            // Entries follow the SortingOrder members: support, titre, auteur, cote. The auteur
            // subquery is correlated on sdDpt.sdDptID, so any select using this list must have
            // sdDpt in its from clause. It takes the first family name, ordered by ppFct.ppFctClas
            // and then by name.
            string[] orderBySQLFields = { "pdSprIDpdSps","sdDptTriTitre",
                @"(select top(1) spNom.spNomNomFamille
                        from xdRsp
                        inner join spNom on xdRsp.xdRspIDspNom=spNom.spNomID and xdRsp.xdRspIDsdDpt=sdDpt.sdDptID
                        inner join ppFct on xdRsp.xdRspIDppFct=ppFct.ppFctID
                        order by ppFct.ppFctClas,spNom.spNomNomFamille,spNom.spNomPrenoms)","sdDptCote"
                                        };
            if (!withParams)
            {
                // Loops over every enum member, so each select built from this list carries all
                // four sort columns whatever sort is later chosen.
                foreach (SortingOrder order in Enum.GetValues(typeof(SortingOrder)))
                {
                    // Puts a comma before every entry except the first, so no comma is left at
                    // either end.
                    if (sortingOrderSQLRow.Length > 0)
                    {
                        sortingOrderSQLRow.Append(",");
                    }
                    // Convert.ToInt32 turns the member into its position, for example auteur to 2,
                    // which picks the subquery and aliases it as 'auteur'.
                    sortingOrderSQLRow.Append(orderBySQLFields[Convert.ToInt32(order)] + " as '" + order.ToString() + "'");
                }
            }
            else
            {
                // Uses the alias names rather than the expressions. This works because the order
                // by is applied to the combined result, whose columns carry these aliases.
                sortingOrderSQLRow.Append(sortingOrder.ToString() + " " + sortingWay.ToString());
                // Adds titre as a tie-breaker. For example, support ASC becomes "support
                // ASC,titre", and titre DESC stays alone so titre is not listed twice.
                if (!sortingOrderSQLRow.ToString().Contains("titre"))
                {
                    sortingOrderSQLRow.Append(",titre");
                }
            }
            return sortingOrderSQLRow.ToString();
        }

        // in ultra-quick search (Aspasia only)
        public static string GetGlobalEquation(DatabaseAimed database, List<SearchCriterion> criteria, List< string> supports = null,
                                SortingOrder sortingOrder = SortingOrder.support, SortingWay sortingWay= SortingWay.ASC, bool onlyImages=false)
        {
            // first join all criterion equations

            StringBuilder EquationForSearch = new StringBuilder();
            // Loads the field definitions whose rchCrtClas2 is above zero, ordered by rchCrtClas2.
            // For initiale "W", this order is the order of the unioned branches.
            var tableForMasks = new SQL("AlphaII")
            {
                CommandText = @"SELECT rchCrtID,rchCrtNom,rchCrtClas,rchCrtChp,rchCrtTb,
                                            rchCrtTb2,rchCrtChp2,rchCrtPavt,rchCrtChpPrenom,
                                            rchCrtComplement,rchCrtInitiale,rchCrtClas2,
                                            rchCrtRejetDe,rchCrtgetNaked
                                            from rchCrt
                                            where rchCrtClas2>0
                                            order by rchCrtClas2"
            };

            // Loaded once, then reused for every criterion in the loop.
            DataTable dtForMasks = tableForMasks.GetDataTable();
            foreach (var searchedCriterion in criteria)
            {
                // Changes the caller's criterion object: stars are removed because
                // GetEquationByField adds its own % wildcards.
                searchedCriterion.texte = searchedCriterion.texte.Replace("*", "");

                // Puts intersect between consecutive criteria, so only documents that match every
                // criterion remain. The first criterion in the list gets no leading operator.
                if (criteria.IndexOf(searchedCriterion) > 0)
                {
                    EquationForSearch.Append(" intersect ");
                }
                // "W" searches all fields. One branch is built per mask row, the branches are
                // unioned inside one parenthesis, and j stops a trailing union after the last row.
                if (searchedCriterion.initiale == "W")
                {
                    int j = 0;
                    EquationForSearch.Append(" (");
                    foreach (DataRow mask in dtForMasks.Rows)
                    {
                        EquationForSearch.Append(GetEquationByField(database, mask, searchedCriterion, supports, onlyImages));
                        j++;
                        if (j < dtForMasks.Rows.Count)
                        {
                            EquationForSearch.Append(" union ");
                        }
                    }
                    EquationForSearch.Append(") ");
                }
                else
                {
                    // Picks the single field whose rchCrtInitiale equals the criterion's initiale.
                    // When no row matches, indexing [0] throws IndexOutOfRangeException.
                    DataRow selectedRow = dtForMasks.Select("rchCrtInitiale='" + searchedCriterion.initiale + "'")[0];
                    EquationForSearch.Append(GetEquationByField(database, selectedRow, searchedCriterion, supports, onlyImages));
                }
            }

            // equation for alpha search is finished; display
            EquationForSearch.Append(" order by ");
            // The order by applies to the whole intersect/union result. It can use the aliases
            // support, titre, auteur and cote because every branch selects them through
            // GetSqlFromSortingOrder().
            EquationForSearch.Append(GetSqlFromSortingOrder(true, sortingOrder, sortingWay));
            return EquationForSearch.ToString();
        }

        // in quick search
        public static string GetEquationByField(DatabaseAimed database, DataRow searchedField, SearchCriterion criterion, List<string> supports = null, bool onlyImages=false)
        {
            // Builds one select of matching documents for a single rchCrt field row, with the
            // criterion's text matched against that field's column.
            StringBuilder dedicatedSQL = new StringBuilder();
            dedicatedSQL.Append("select distinct sdDptID,");
            // Every branch shares the same column list: sdDptID plus the four aliased sort
            // columns. This keeps the branches compatible when they are combined with union or
            // intersect.
            dedicatedSQL.Append(GetSqlFromSortingOrder());
            // onlyImages is passed the same way to every branch from GetGlobalEquation, so all
            // branches gain these two columns together. Because the extra columns differ per link
            // row, distinct can return several rows for one document.
            if (onlyImages)
            {
                dedicatedSQL.Append(",dcLinTexte,dcLinTitre");
            }
            dedicatedSQL.Append(" from sdDpt ");
            // These joins give access to pdSprIDpdSps for the support sort and to pdSpsID for the
            // supports filter at the end.
            dedicatedSQL.Append(@"inner join pdSpr on sdDpt.sdDptIdpdspr=pdSpr.pdSprID 
                                    inner join pdSps on pdSpr.pdSprIDpdSps=pdSps.pdSpsID ");
            
            if (onlyImages)
            {
                // Keeps only documents that have dcLin rows of base 2 and type 1 or 2; documents
                // without such rows drop out of the inner join.
                dedicatedSQL.Append(@"inner join dcLin on sdDpt.sdDptID=dcLin.dcLinIDFiche
                                    and dcLinIDBase=2 and dcLintype in (1,2) ");
            }

            // Two-table path, chosen when rchCrtChp2 is filled. It joins the cross table Tb2 on
            // Tb2.Tb2IDsdDpt, then Tb on Tb2.Tb2IDTb = Tb.TbID. For example, Tb2 "xdRsp" with Tb
            // "spNom" gives xdRsp.xdRspIDsdDpt and xdRsp.xdRspIDspNom=spNom.spNomID.
            if (searchedField["rchCrtChp2"].ToString().Length > 0)
            {
                dedicatedSQL.Append(" inner join " + searchedField["rchCrtTb2"].ToString() + " on sddpt.sddptID=" + searchedField["rchCrtTb2"].ToString() + "." + searchedField["rchCrtTb2"].ToString() + "IDsdDpt inner join " + searchedField["rchCrtTb"].ToString() + " on " + searchedField["rchCrtTb2"].ToString() + "." + searchedField["rchCrtTb2"].ToString() + "ID" + searchedField["rchCrtTb"].ToString() + "=" + searchedField["rchCrtTb"].ToString() + "." + searchedField["rchCrtTb"].ToString() + "ID ");
            }
            else if (searchedField["rchCrtTb"].ToString().Length > 0)
            {
                // One-table path: Tb is joined directly through its TbIDsdDpt column. When both
                // table fields are empty, the column is taken from sdDpt, pdSpr or pdSps.
                dedicatedSQL.Append("inner join " + searchedField["rchCrtTb"].ToString() + " on sddpt.sddptID=" + searchedField["rchCrtTb"].ToString() + "." + searchedField["rchCrtTb"].ToString() + "IDsdDpt ");
            }
            // This parenthesis, closed after the last alternative, groups every "or" so that the
            // supports filter applied afterwards constrains all of them.
            dedicatedSQL.Append(" where (");
            if (searchedField["rchCrtChpPrenom"].ToString().Length > 0)
            {
                // Name fields with a first-name column match the text as a prefix of "family
                // first" or of "first family". For example, "Hugo Victor" matches either order.
                dedicatedSQL.Append(searchedField["rchCrtChp"].ToString() + " + ' ' + " + searchedField["rchCrtChpPrenom"].ToString() + " like '" + criterion.texte.Replace("'", "''") + "%' or " + searchedField["rchCrtChpPrenom"].ToString() + " + ' ' + " + searchedField["rchCrtChp"].ToString() + " like '" + criterion.texte.Replace("'", "''") + "%'");
            }
            else
            {
                dedicatedSQL.Append(searchedField["rchCrtChp"].ToString() + " like '");


                // When rchCrtPavt is "1", the match is a contains-match with spaces turned into %.
                // For example, "le petit" gives '%le%petit%', which finds the words in order
                // anywhere in the column. Otherwise the match is a plain prefix match.
                if (searchedField["rchCrtPavt"].ToString() == "1")
                {
                    dedicatedSQL.Append("%" + criterion.texte.Replace("'", "''").Replace(' ', '%') + "%' ");
                }
                else
                {
                    dedicatedSQL.Append(criterion.texte.Replace("'", "''") + "%' ");
                }
              
            }
            // Prepares alternative spellings. nakedText is the text without % passed through
            // StripRichString. nakedText2 and nakedText3 start equal to it and are changed only
            // for two or three words.
            string nakedText = criterion.texte.Replace("%", "").StripRichString();
            string nakedText2 = nakedText;
            string nakedText3 = nakedText;
            // A space at position zero does not count, so the word rotations need a space after
            // the first character.
            if (nakedText.IndexOf(" ") > 0)
            {
                // swap first name and family name
                string[] explodedName = nakedText.Split(' ');
                if (explodedName.Length == 2)
                {
                    // Two words are swapped: "a b" becomes "b a".
                    nakedText2 = explodedName[1] + " " + explodedName[0];
                }

                // Three words get two rotations: "a b c" gives "b c a" and "c a b". Four or more
                // words leave both variants equal to nakedText.
                if (explodedName.Length == 3)
                {
                    nakedText2 = explodedName[1] + " " + explodedName[2] + " " + explodedName[0];
                    nakedText3 = explodedName[2] + " " + explodedName[0] + " " + explodedName[1];
                }
            }
            // For fields flagged rchCrtRejetDe, a text starting with "de " also matches without
            // that prefix. For example, "de Gaulle" adds like 'Gaulle%'. The length check of at
            // least 6 keeps Substring(0, 3) in range and leaves at least three characters after
            // the prefix.
            if (searchedField["rchCrtRejetDe"].ToString() == "1" && criterion.texte.Length >= 6 && criterion.texte.Substring(0, 3) == "de ")
            {
                dedicatedSQL.Append(" or ");
                if (searchedField["rchCrtChpPrenom"].ToString().Length > 0)
                {
                    dedicatedSQL.Append(searchedField["rchCrtChp"].ToString() + " + ' ' + " + searchedField["rchCrtChpPrenom"].ToString());
                }
                else
                {
                    dedicatedSQL.Append(searchedField["rchCrtChp"].ToString());
                }
                dedicatedSQL.Append(" like '" + criterion.texte.Substring(3, criterion.texte.Length - 3).Replace("'", "''") + "%'");
            }

            // Only fields flagged rchCrtgetNaked get the extra alternatives, and these are matched
            // as prefixes on rchCrtChp alone.
            if (searchedField["rchCrtgetNaked"].ToString() == "1")
            {
                // The stripped form is added only when it is not already contained in the original
                // text, which avoids a redundant condition.
                if (!criterion.texte.Contains(nakedText))
                {
                    dedicatedSQL.Append(" or " + searchedField["rchCrtChp"].ToString() + " like '" + nakedText.Replace("'", "''") + "%'");
                }

                // Rotated name orders are added only when a rotation actually took place.
                if (nakedText2 != nakedText)
                {
                    dedicatedSQL.Append(" or " + searchedField["rchCrtChp"].ToString() + " like '" + nakedText2.Replace("'", "''") + "%'");
                }

                if (nakedText3 != nakedText)
                {
                    dedicatedSQL.Append(" or " + searchedField["rchCrtChp"].ToString() + " like '" + nakedText3.Replace("'", "''") + "%'");
                }
            }
            dedicatedSQL.Append(") ");
            // A null list means no support filter. An empty list becomes "in (0)" so the SQL stays
            // valid. Entries are joined unquoted, so they must be numeric ids.
            if (supports!=null)
            {
                string supportIDs = string.Join(",", supports);
                if (supportIDs.Length == 0) { supportIDs = "0"; };
                dedicatedSQL.Append(" and pdSpsID in (" + supportIDs + ")");
            }
            return dedicatedSQL.ToString();
        }

        // in advanced search
        public class SearchCriterionAdvanced
        {
            public bool Done;
            public string SearchedZoneID { get; set; }
            public string SearchedZoneName{ get; set; }
            public string SearchedZoneName2 { get; set; }
            public string SearchedZoneReferenceTable { get; set; }
            public string SearchedZoneSubTable { get; set; }
            public string SearchedZoneCrossTable { get; set; }
            public string SearchedZoneCrossZone { get; set; }
            public string SearchedZoneCrossID { get; set; }
            /// <summary>
            /// The cross table is the table whose CrossID column is selected as id. CrossZone links
            /// it to ReferenceTable, and SubTable hangs off ReferenceTable.
            /// CrossTableForSubsetTable names a subset table whose rows are matched by rank
            /// columns.
            /// </summary>
            public string SearchedZoneCrossTableForSubsetTable { get; set; }
            public string SearchedText { get; set; }
            /// <summary>
            /// Expected to be one of the operatorsList keys. Inside a shared select, "∩" and "\"
            /// give AND and anything else gives OR.
            /// </summary>
            public string PrecedingOperator { get; set; }
            /// <summary>
            /// When true, a % is appended to the searched text, turning the match into a prefix
            /// match.
            /// </summary>
            public bool EndingGenericCharacter { get; set; }
            public SearchCriterionAdvanced LinkCriterion { get; set; }
            /// <summary>
            /// "nvarchar" produces a like comparison; any other value produces an equality on the
            /// quoted text.
            /// </summary>
            public string SearchedZoneDbType { get; set; }
            /// <summary>
            /// Filled during the first pass of GetDataTableFromAdvancedSearch. Only a criterion
            /// that starts its own select gets a select part, and later linked criteria append to
            /// that criterion's join and where parts. Nothing here clears them, so a second call
            /// with the same objects appends to what the first call left.
            /// </summary>
            public StringBuilder EquationSelectPart =new StringBuilder("");
            public StringBuilder EquationJoinPart = new StringBuilder("");
            public StringBuilder EquationWherePart = new StringBuilder("");
        }
        /// <summary>
        /// One row of the advanced form. PrecedingOperator joins this group to the previous one,
        /// and WithNum adds the digital-document restriction.
        /// </summary>
        public class SearchCriterionAdvancedGroup : List<SearchCriterionAdvanced>
        {
            public string PrecedingOperator { get; set; }
            public int Row { get; set; }
            public bool WithNum;
        }
        /// <summary>
        /// Builds a new map on each call from form operators to SQL set operators; "+" and "-" map
        /// to nothing. A key that is not present throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> operatorsList()
        {
            return new Dictionary<string, string>() { { "+", "" }, { "∩", " INTERSECT " }, { "U", " UNION " }, { "\\", " EXCEPT " }, { "-", "" } };
        }
        /// <summary>
        /// Works in two passes. The first pass turns each criterion into SQL pieces held on the
        /// criterion objects, merging criteria on related tables into one select. The second pass
        /// concatenates those pieces group by group. It then adds the supports and digital filters
        /// and runs the equation through the stored procedure; the built text is also returned
        /// through the out parameter.
        /// </summary>
        public static DataTable GetDataTableFromAdvancedSearch(List<SearchCriterionAdvancedGroup> CriteriaRowsGroup,
             out StringBuilder EquationForAdvancedSearch, int userID = 0, string dbID = "2", string supports = null)
        {
            // Overwritten for each group, so after the loop only the last group's WithNum decides
            // the digital filter.
            bool withNum = false;
            var criteriaPropertiesFromDatabase = new SQL("AlphaII");
            
            EquationForAdvancedSearch = new StringBuilder("");
            foreach (SearchCriterionAdvancedGroup criteriaRow in CriteriaRowsGroup)
            {
                withNum = criteriaRow.WithNum;
                bool withBracket = false;
                foreach (SearchCriterionAdvanced searchedCriterion in criteriaRow)
                {
                    // Converts form wildcards and escapes the text for a T-SQL literal and LIKE: *
                    // becomes %, quotes are doubled, and [ becomes [[] so a bracket is literal.
                    // For example, "a*[b" becomes "a%[[]b".
                    var searchedText = searchedCriterion.SearchedText.Replace("*", "%").Replace("'", "''").Replace("[", "[[]");
                    SearchCriterionAdvanced linkedCriterion;
                    // select linked criterion
                    if (criteriaRow.FindAll(c => c.SearchedZoneCrossTable == searchedCriterion.SearchedZoneCrossTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion)).Count > 0)
                    {
                        linkedCriterion = criteriaRow.Find(c => c.SearchedZoneCrossTable == searchedCriterion.SearchedZoneCrossTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion));
                    }
                    else if (criteriaRow.FindAll(c => c.SearchedZoneCrossTable == searchedCriterion.SearchedZoneCrossTableForSubsetTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion)).Count > 0)
                    {
                        linkedCriterion = criteriaRow.Find(c => c.SearchedZoneCrossTable == searchedCriterion.SearchedZoneCrossTableForSubsetTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion));

                    }
                    else if (criteriaRow.FindAll(c => c.SearchedZoneCrossTableForSubsetTable== searchedCriterion.SearchedZoneCrossTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion)).Count > 0)
                    {
                        linkedCriterion = criteriaRow.Find(c => c.SearchedZoneCrossTableForSubsetTable == searchedCriterion.SearchedZoneCrossTable &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion));
                    }
                    else if (criteriaRow.FindAll(c => c.SearchedZoneCrossTableForSubsetTable == searchedCriterion.SearchedZoneCrossTableForSubsetTable && c.SearchedZoneCrossTableForSubsetTable.Length>0 &&
                                                criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion)).Count > 0)
                    {
                        linkedCriterion = criteriaRow.Find(c => c.SearchedZoneCrossTableForSubsetTable == searchedCriterion.SearchedZoneCrossTableForSubsetTable && c.SearchedZoneCrossTableForSubsetTable.Length > 0 &&
                                                 criteriaRow.IndexOf(c) < criteriaRow.IndexOf(searchedCriterion));
                    }
                    else
                    {
                        // No earlier relation was found, so this criterion opens its own "select
                        // T.ID as id from T where" and becomes its own link target.
                        searchedCriterion.EquationSelectPart.Append(" select " + searchedCriterion.SearchedZoneCrossTable + "." + searchedCriterion.SearchedZoneCrossID + " as id " +
                                                    " from " + searchedCriterion.SearchedZoneCrossTable);
                        searchedCriterion.EquationWherePart.Append(" where ");
                        linkedCriterion = searchedCriterion;
                    }
                    // A merged criterion adds a join to the target's select so that both
                    // conditions apply to the same rows.
                    if (linkedCriterion != searchedCriterion)
                    {
                        if (searchedCriterion.SearchedZoneCrossTableForSubsetTable.Length > 0)
                        {
                            // When both share a subset table, the rows are joined on equal ids and
                            // on equal rank columns named TRgS, where T is each cross table and S
                            // the subset table.
                            if (searchedCriterion.SearchedZoneCrossTableForSubsetTable == linkedCriterion.SearchedZoneCrossTableForSubsetTable)
                            {
                                linkedCriterion.EquationJoinPart.Append(" inner join " + searchedCriterion.SearchedZoneCrossTable + 
                                        " on " + searchedCriterion.SearchedZoneCrossTable + "." + searchedCriterion.SearchedZoneCrossID + "=" + linkedCriterion.SearchedZoneCrossTable + "." + linkedCriterion.SearchedZoneCrossID + 
                                        " and " + searchedCriterion.SearchedZoneCrossTable + "."+searchedCriterion.SearchedZoneCrossTable+"Rg"+searchedCriterion.SearchedZoneCrossTableForSubsetTable+"="+linkedCriterion.SearchedZoneCrossTable+"."+linkedCriterion.SearchedZoneCrossTable+"Rg"+linkedCriterion.SearchedZoneCrossTableForSubsetTable);
                            }
                            else
                            {
                                // When the subset tables differ, the join goes to this criterion's
                                // subset table. The subset id name is derived by replacing the
                                // cross-table name inside CrossID, and the rank is compared
                                // against SRang.
                                linkedCriterion.EquationJoinPart.Append(" inner join " + searchedCriterion.SearchedZoneCrossTable +  
                                        " on " + searchedCriterion.SearchedZoneCrossTable + "." + searchedCriterion.SearchedZoneCrossID + "=" + searchedCriterion.SearchedZoneCrossTableForSubsetTable + "." + searchedCriterion.SearchedZoneCrossID.Replace(searchedCriterion.SearchedZoneCrossTable,searchedCriterion.SearchedZoneCrossTableForSubsetTable) + 
                                        " and " + searchedCriterion.SearchedZoneCrossTable + "." + searchedCriterion.SearchedZoneCrossTable + "Rg" + searchedCriterion.SearchedZoneCrossTableForSubsetTable + "=" + searchedCriterion.SearchedZoneCrossTableForSubsetTable + "." + searchedCriterion.SearchedZoneCrossTableForSubsetTable + "Rang");
                            }
                            
                        }
                        else if (linkedCriterion.SearchedZoneCrossTableForSubsetTable.Length>0 && searchedCriterion.SearchedZoneCrossTable == linkedCriterion.SearchedZoneCrossTableForSubsetTable)
                        {
                            // This criterion's table is the target's subset table, so the join is
                            // built from the target's fields instead.
                            linkedCriterion.EquationJoinPart.Append(" inner join " + searchedCriterion.SearchedZoneCrossTable +
                                        " on " + linkedCriterion.SearchedZoneCrossTable + "." + linkedCriterion.SearchedZoneCrossID + "=" + linkedCriterion.SearchedZoneCrossTableForSubsetTable + "." + linkedCriterion.SearchedZoneCrossID.Replace(linkedCriterion.SearchedZoneCrossTable,linkedCriterion.SearchedZoneCrossTableForSubsetTable) +
                                        " and " + linkedCriterion.SearchedZoneCrossTable + "." + linkedCriterion.SearchedZoneCrossTable + "Rg" + linkedCriterion.SearchedZoneCrossTableForSubsetTable + "=" + linkedCriterion.SearchedZoneCrossTableForSubsetTable + "." + linkedCriterion.SearchedZoneCrossTableForSubsetTable + "Rang");
                        }
                    }    

                    // Adds each reference-table join once. The test is a text search on the join
                    // part, so any earlier mention of the table name there skips the join.
                    if (searchedCriterion.SearchedZoneReferenceTable.Length > 0 && !linkedCriterion.EquationJoinPart.ToString().Contains(searchedCriterion.SearchedZoneReferenceTable))
                    {
                        linkedCriterion.EquationJoinPart.Append(" inner join " + searchedCriterion.SearchedZoneReferenceTable + " on " + searchedCriterion.SearchedZoneCrossTable + "." + searchedCriterion.SearchedZoneCrossZone + "=" + searchedCriterion.SearchedZoneReferenceTable + "." + searchedCriterion.SearchedZoneReferenceTable + "ID");
                    }

                    if (searchedCriterion.SearchedZoneSubTable.Length > 0 && !linkedCriterion.EquationJoinPart.ToString().Contains(searchedCriterion.SearchedZoneSubTable))
                    {
                        // The sub-table is joined from ReferenceTable.ReferenceTableIDSubTable to
                        // SubTable.SubTableID, again only when its name is not already present.
                        linkedCriterion.EquationJoinPart.Append(" inner join " + searchedCriterion.SearchedZoneSubTable + " on " + searchedCriterion.SearchedZoneReferenceTable + "." + searchedCriterion.SearchedZoneReferenceTable + "ID" + searchedCriterion.SearchedZoneSubTable + "=" + searchedCriterion.SearchedZoneSubTable + "." + searchedCriterion.SearchedZoneSubTable + "ID");
                    }
                    if (linkedCriterion != searchedCriterion)
                    {
                        // "∩" and "\" add AND, closing any bracket left open by a previous OR
                        // first.
                        if (searchedCriterion.PrecedingOperator == "∩" || searchedCriterion.PrecedingOperator == "\\")
                        {
                            if (withBracket)
                            {
                                linkedCriterion.EquationWherePart.Append(")");
                                withBracket = false;
                            }
                            linkedCriterion.EquationWherePart.Append(" and ");
                        }
                        else
                        {
                            // An OR after an AND opens "(" right after the last " and ", so the OR
                            // binds only to the last term. For example, "a and b or c" becomes "a
                            // and( b or c", closed later.
                            if (linkedCriterion.EquationWherePart.ToString().Contains(" and "))
                            {
                                linkedCriterion.EquationWherePart.Insert(linkedCriterion.EquationWherePart.ToString().LastIndexOf(" and ") + 4, "(");
                                withBracket = true;
                            }
                            linkedCriterion.EquationWherePart.Append(" or ");

                        }
                    }


                    linkedCriterion.EquationWherePart.Append(searchedCriterion.SearchedZoneName);
                    // With a second column, the two are concatenated with ', ' when the text
                    // contains a comma and with a space otherwise. This matches input typed as
                    // "Family, First" or as "Family First".
                    if (searchedCriterion.SearchedZoneName2.Length >0 )
                    {
                        if (searchedText.Contains(","))
                        {
                        linkedCriterion.EquationWherePart.Append(" + ', ' + ");
                        }
                        else
                        {
                            linkedCriterion.EquationWherePart.Append(" + ' ' + ");

                        }
                        linkedCriterion.EquationWherePart.Append(searchedCriterion.SearchedZoneName2);
                    }
                    if (searchedCriterion.SearchedZoneDbType == "nvarchar")
                    {
                        // On a merged criterion, "\" negates the match as "not like", which is the
                        // EXCEPT meaning inside one select.
                        if (linkedCriterion != searchedCriterion && searchedCriterion.PrecedingOperator=="\\")
                        {
                            linkedCriterion.EquationWherePart.Append(" not");
                        }
                        linkedCriterion.EquationWherePart.Append(" like '" + searchedText);
                        if (searchedCriterion.EndingGenericCharacter)
                        {
                            linkedCriterion.EquationWherePart.Append("%");
                        }
                        linkedCriterion.EquationWherePart.Append("'");
                        // Without a comma, the reversed order "Name2 Name" is also tried, so the
                        // first and family names can be typed either way.
                        if (searchedCriterion.SearchedZoneName2.Length > 0 && !searchedText.Contains(","))
                        {
                            linkedCriterion.EquationWherePart.Append(" or " + searchedCriterion.SearchedZoneName2 + " + ' ' + " + searchedCriterion.SearchedZoneName + " like '" + searchedText);
                            if (searchedCriterion.EndingGenericCharacter)
                            {
                                linkedCriterion.EquationWherePart.Append("%");
                            }
                            linkedCriterion.EquationWherePart.Append("'");
                        }
                    }
                    else // searchedCriterion.SearchedZoneDbType == "int"
                    {
                        // Numeric zones compare with '=' against the quoted text; "\" turns this
                        // into "!=". For example, "12" gives ='12' or !='12'.
                        if (linkedCriterion != searchedCriterion && searchedCriterion.PrecedingOperator == "\\")
                        {
                            linkedCriterion.EquationWherePart.Append("!");
                        }
                        linkedCriterion.EquationWherePart.Append("='" + searchedText + "'");
                    }

                    // An open bracket is closed at the last criterion of the group, or when the
                    // next criterion uses a different cross table.
                    if (withBracket)
                    {
                        if ((criteriaRow.IndexOf(searchedCriterion) == criteriaRow.Count - 1 || criteriaRow[criteriaRow.IndexOf(searchedCriterion) + 1].SearchedZoneCrossTable != searchedCriterion.SearchedZoneCrossTable))
                        {
                            linkedCriterion.EquationWherePart.Append(")");
                            withBracket = false;
                        }
                    }
                }
            }

            // use criteriaGroup to build final string
            foreach (SearchCriterionAdvancedGroup criteriaRow in CriteriaRowsGroup)
            {
                // Second pass: groups are joined with their operator and each is wrapped in
                // parentheses. The first group's operator is ignored because nothing precedes it.
                if (EquationForAdvancedSearch.Length > 0)
                {
                    EquationForAdvancedSearch.Append(operatorsList()[criteriaRow.PrecedingOperator]);
                }
                EquationForAdvancedSearch.Append("(");
                foreach (SearchCriterionAdvanced searchedCriterion in criteriaRow)
                {
                    var searchedText = searchedCriterion.SearchedText.Replace("*", "%").Replace("'", "''").Replace("[", "[[]");
  
                    // Only criteria that opened their own select are written; merged criteria
                    // already live inside their target's builders.
                    if (searchedCriterion.EquationSelectPart.Length>0)
                    {
                        if (searchedCriterion.PrecedingOperator.Length > 0)
                        {
                            EquationForAdvancedSearch.Append(operatorsList()[searchedCriterion.PrecedingOperator]);
                        }
                        // xdCle and xdPro get an extra parenthesis, closed after their added
                        // union. This keeps that union together under the criterion's preceding
                        // operator.
                        if (searchedCriterion.SearchedZoneCrossTable == "xdCle" || searchedCriterion.SearchedZoneCrossTable == "xdPro")
                        { EquationForAdvancedSearch.Append("("); }
                        EquationForAdvancedSearch.Append(searchedCriterion.EquationSelectPart.ToString() + searchedCriterion.EquationJoinPart.ToString() + searchedCriterion.EquationWherePart.ToString());
                        if (searchedCriterion.SearchedZoneCrossTable == "xdCle")
                        {
                            // Keyword criteria keep only non-deprecated sdCle rows, then also
                            // accept documents whose xdCle rows point to spNom persons. Those
                            // persons must match "Family, First", and both space-separated orders
                            // when the text has no comma.
                            EquationForAdvancedSearch.Append(" and sdCle.sdCleDeprecated=0 and xdCle.xdCleRefTable='sdCle'"
                            + @"
                            union select xdCle.xdCleIDsdDpt as id from xdCle
                            inner join spNom on xdCle.xdCleIDRefTable=spNom.spNomID and xdCle.xdCleRefTable='spNom'
                            where spNomNomFamille + ', ' + spNomPrenoms like '" + searchedText);
                            if (searchedCriterion.EndingGenericCharacter)
                            {
                                EquationForAdvancedSearch.Append("%");
                            }
                            EquationForAdvancedSearch.Append("'");

                            if (!searchedText.Contains(","))
                            {
                                EquationForAdvancedSearch.Append(" or spNomNomFamille + ' ' + spNomPrenoms like '" + searchedText);
                                if (searchedCriterion.EndingGenericCharacter)
                                {
                                    EquationForAdvancedSearch.Append("%");
                                }
                                EquationForAdvancedSearch.Append("'");

                                EquationForAdvancedSearch.Append(" or spNomPrenoms + ' ' + spNomNomFamille like '" + searchedText);
                                if (searchedCriterion.EndingGenericCharacter)
                                {
                                    EquationForAdvancedSearch.Append("%");
                                }
                                EquationForAdvancedSearch.Append("'");
                            }
                            EquationForAdvancedSearch.Append(")");
                        }

                        if (searchedCriterion.SearchedZoneCrossTable == "xdPro")
                        {
                            // Criteria on xdPro also accept xrPro rows whose linked pgPro text
                            // matches, returning xrProIDsrGen as id.
                            EquationForAdvancedSearch.Append(@" union 
                            select xrPro.xrProIDsrGen as id from xrPro
                            inner join pgPro on xrPro.xrProIDpgPro=pgPro.pgProID
                            where pgProTexte like '" + searchedText);
                            if (searchedCriterion.EndingGenericCharacter)
                            {
                                EquationForAdvancedSearch.Append("%");
                            }
                            EquationForAdvancedSearch.Append("')");
                        }
                    }
                }
          
                EquationForAdvancedSearch.Append(")");
                    
            }

            // supports is a ready comma-separated id string, inserted unquoted. The intersect
            // keeps only documents whose support is in that list.
            if (supports != null)
            {
                EquationForAdvancedSearch.Append(@" intersect 
                    (select sdDptID from sdDpt inner join pdSpr on sdDpt.sdDptIDpdSpr=pdSpr.pdSprID
                    inner join pdSps on pdSpr.pdSprIDpdSps=pdSps.pdSpsID and pdSps.pdSpsID in(" + supports + "))");
            }
            // Keeps documents with sdDptNumerique above zero or with at least one xdRep row.
            if (withNum)
            {
                EquationForAdvancedSearch.Append(@" intersect 
                (select sdDptID from sdDpt where sdDptNumerique>0
                union
                select xdrep.xdRepIDsdDpt from xdRep)");
            }
            return ExecuteGetIDFromSQLEquationStoredProcedure(EquationForAdvancedSearch.ToString(), userID, dbID);
        }
      
        /// <summary>
        /// Plain-text search. Each word matches a document through any configured zone, and all
        /// words must match because the per-word sets are intersected. IncludedZones picks zones by
        /// id; otherwise zones flagged dbZoneBoolIsPlainText are used.
        /// </summary>
        public static DataTable GetDataTableFromPlainText(List<string> ListCriteria, out StringBuilder EquationForPlainText, List<int> IncludedZones=null, int userID=0, string dbID = "2")
        {
            string zoneIDs="";
            if (IncludedZones!=null && IncludedZones.Count>0)
            {
                zoneIDs=string.Join(",", IncludedZones);
            }
            EquationForPlainText = new StringBuilder("");
           
            StringBuilder structureSelect = new StringBuilder("");
            int dbNumber;
            // A non-numeric dbID leaves dbNumber at 0, which then filters the dbTable queries on
            // database 0.
            int.TryParse(dbID, out dbNumber);
            var readerDB = new SQL("AlphaII");
            readerDB.CommandText = "select dbTableName from dbTable where dbTabledb="+dbNumber+" and dbTableFinalField=1";
            // The final table is the one flagged dbTableFinalField. Every branch returns ids of
            // this table, and Rows[0] throws when no such table exists.
            string finalZone = readerDB.GetDataTable().Rows[0]["dbTableName"].ToString();

            readerDB.CommandText = "select dbZone.dbZoneNameNaked,dbZone.dbZoneName2Naked,dbZone.dbZoneTableName,dbZone.dbZoneIDdbTable,"+
                @"dbTable.dbTableName, dbTableIDField
                from dbZone
                left join dbTable on dbZone.dbZoneIDdbTable=dbTable.dbTableID where dbTableDb=" + dbNumber+" and ";
            if (zoneIDs.Length > 0)
            {
                readerDB.CommandText += "dbZoneID in (" + zoneIDs + ") ";  
            } 
            else 
            {
                readerDB.CommandText += "dbZoneBoolIsPlainText > 0 ";
            }
            // Final-table zones come first. Within them, zones with a joined table sort before
            // plain ones, because empty names sort last in descending order.
            readerDB.CommandText += "order by dbTableFinalField desc,dbZone.dbZoneTableName desc";
            DataTable dtZones = readerDB.GetDataTable();

            foreach (DataRow zone in dtZones.Rows)
            {
                // Plain final-table zones are OR-ed into one where clause. Every other zone starts
                // a new branch after the first row, joined by union.
                if (dtZones.Rows.IndexOf(zone) > 0 && (zone["dbTableName"].ToString() != finalZone || zone["dbZoneTableName"].ToString() != ""))
                {
                    structureSelect.Append(" union ");
                }

                if (zone["dbTableName"].ToString() == finalZone)
                {
                    if (zone["dbZoneTableName"].ToString() == "")
                    {
                        // Only when such a zone is the very first row does it open the select;
                        // later plain final-table zones add " or " to the where clause already
                        // open.
                        if (dtZones.Rows.IndexOf(zone) == 0)
                        {
                            structureSelect.Append("select " + finalZone + "ID as id from " + finalZone + " where ");
                        }
                        else
                        {
                            structureSelect.Append(" or ");
                        }
                        // The call-number column gets a token that is later replaced by
                        // GetSQLSpecialCote, because its match depends on the following word.
                        if (zone["dbZoneNameNaked"].ToString() == "sdDptCote")
                        {
                            structureSelect.Append("special_critere_cote");
                        }
                        else
                        {
                            // Matches the word at the start of the naked column or right after a
                            // '-'. For example, "hugo" matches 'hugo%' or '%-hugo%'.
                            structureSelect.Append(zone["dbZoneNameNaked"].ToString() + " like 'pseudo_critere%' or " + zone["dbZoneNameNaked"].ToString() + " like '%-pseudo_critere%'");
                        }
                    }
                    else
                    {
                        // A final-table zone whose column lives in another table joins that table
                        // through finalZone.finalZoneIDTable and matches by prefix only.
                        structureSelect.Append(" select " + finalZone + "ID as id from " + finalZone + " inner join " + zone["dbZoneTableName"].ToString() + " on " + finalZone + "." + finalZone + "ID" + zone["dbZoneTableName"].ToString() + "=" + zone["dbZoneTableName"].ToString() + "." + zone["dbZoneTableName"].ToString() + "ID where " + zone["dbZoneNameNaked"].ToString() + " like 'pseudo_critere%'");
                    }
                }
                else
                {
                    structureSelect.Append(" select " + zone["dbTableName"].ToString() + ".");
                    // The id column is dbTableIDField when given, otherwise TableIDFinal. For
                    // example, table xdCle with final table sdDpt gives xdCle.xdCleIDsdDpt.
                    if (zone["dbTableIDField"].ToString().Length > 0)
                    {
                        structureSelect.Append(zone["dbTableIDField"].ToString());
                    }
                    else
                    {
                        structureSelect.Append(zone["dbTableName"].ToString() + "ID"+finalZone);
                    }
                    structureSelect.Append(" as id  from " + zone["dbTableName"].ToString() + " ");
                    if (zone["dbZoneTableName"].ToString().Length > 0)
                    {
                        structureSelect.Append("inner join " + zone["dbZoneTableName"].ToString() + " on " + zone["dbTableName"].ToString() + "." + zone["dbTableName"].ToString() + "ID" + zone["dbZoneTableName"].ToString() + "=" + zone["dbZoneTableName"].ToString() + "." + zone["dbZoneTableName"].ToString() + "ID ");
                        if (zone["dbZoneTableName"].ToString() == "sdCle")
                        {
                            // For the sdCle zone, only xdCle rows whose reference table is sdCle
                            // are kept.
                            structureSelect.Append(" and xdCleRefTable='sdCle' ");
                        }
                    }
                    structureSelect.Append("where ");
                    // Person, keyword and stNom zones get tokens that are later replaced by
                    // GetSQLSpecialNomPrenom conditions.
                    if (zone["dbZoneTableName"].ToString() == "spNom")
                    {
                        structureSelect.Append("special_critere_auteur");
                    }
                    else if (zone["dbZoneTableName"].ToString() == "sdCle")
                    {
                        structureSelect.Append("special_critere_mc");
                    }
                    else if (zone["dbZoneTableName"].ToString()=="stNom")
                    {
                        structureSelect.Append("special_critere_dst");
                    }
                    else
                    {
                        structureSelect.Append(zone["dbZoneNameNaked"].ToString() + " like 'pseudo_critere%' or " + zone["dbZoneNameNaked"].ToString() + " like '%-pseudo_critere%'");
                    }

                    if (zone["dbZoneTableName"].ToString() == "sdCle")
                    {
                    // The keyword zone also unions documents whose xdCle rows point to persons,
                    // reusing the person token.
                    structureSelect.Append(@" union select xdCle.xdCleIDsdDpt as id from xdCle
                        inner join spNom on xdCle.xdCleIDRefTable=spNom.spNomID and xdCle.xdCleRefTable='spNom'
                        where special_critere_auteur");
                    }
                }
            }
            // Template for all zones; it is copied and filled once per word.
            string currentRow = structureSelect.ToString();
            // The position of each criterion is counted, as a word may be given twice.
            int criterionIndex = -1;
            foreach (string criterion in ListCriteria)
            {
                criterionIndex++;
                // Each word is normalized in the database by dbo.GetNakedString. The result is
                // quote-escaped again before substitution.
                readerDB.CommandText = "select dbo.GetNakedString('"+criterion.Replace("'","''")+"') as criterion";
                string nakedcriterion = readerDB.GetDataTable().Rows[0]["criterion"].ToString();
                // String.Replace substitutes every occurrence, so all zones in the template use
                // the same word.
                string newRow = currentRow.Replace("pseudo_critere", nakedcriterion.Replace("'", "''"));
               

              // The call-number condition also receives the next word, so a number typed as two
              // words can match as one. The last word gets "".
              if (criterionIndex < ListCriteria.Count - 1)
                    {
                    newRow = newRow.Replace("special_critere_cote", GetSQLSpecialCote(criterion, ListCriteria[criterionIndex + 1]));
                }
                else
                        {
                    newRow= newRow.Replace("special_critere_cote", GetSQLSpecialCote(criterion, ""));
                        }

                    newRow = newRow.Replace("special_critere_auteur", GetSQLSpecialNomPrenom(criterion,nakedcriterion, "spNom"));
                    newRow= newRow.Replace("special_critere_mc", GetSQLSpecialNomPrenom(criterion, nakedcriterion, "sdCle"));
                newRow = newRow.Replace("special_critere_dst", GetSQLSpecialNomPrenom(criterion, nakedcriterion, "stNom"));

        
                // Every word contributes a parenthesized set, and intersect keeps only ids found
                // for all words. An empty word list gives an empty equation.
                EquationForPlainText.Append("(" + newRow + ")");
                if (criterionIndex < ListCriteria.Count - 1)
                {
                    EquationForPlainText.Append(" intersect ");
                }
            }
            return ExecuteGetIDFromSQLEquationStoredProcedure(EquationForPlainText.ToString(), userID, dbID);

        }
        // Common for advanced and plain text searches
        public static DataTable ExecuteGetIDFromSQLEquationStoredProcedure(string equation, int userID, string dbID="2")
        {
            // Runs the GetIDFromSqlEquation procedure with the equation text, the user id and the
            // database id as a string, and returns its table.
            var readerDB = new SQL("AlphaII");
            readerDB.StoredProcedureName = "GetIDFromSqlEquation";

            SqlParameter equationParam = new SqlParameter();
            equationParam.ParameterName = "@equation";
            equationParam.Value = equation.ToString();
            equationParam.SqlDbType = System.Data.SqlDbType.NVarChar;

            SqlParameter userIDParam = new SqlParameter();
            userIDParam.ParameterName = "@userID";
            userIDParam.Value = userID;
            userIDParam.SqlDbType = System.Data.SqlDbType.Int;

            SqlParameter dbidParam = new SqlParameter();
            dbidParam.ParameterName = "@dbid";
            dbidParam.Value = dbID;
            dbidParam.SqlDbType = System.Data.SqlDbType.NVarChar;

            readerDB.StoredProcedureParameters = new SqlParameter[] {equationParam,userIDParam, dbidParam };

            DataTable tblFromProcedure = new DataTable();
            // Any exception leaves the empty table created above as the result. A failed call and
            // a call that found nothing therefore both return a table with no rows.
            try { tblFromProcedure = readerDB.GetDataTable(); }
            catch { }

            return tblFromProcedure;
        }

        // common to plain text search and tooltips search 
        public static string GetSQLSpecialNomPrenom(string criterion, string nakedcriterion, string tableName)
        {
            // Builds an equality or prefix condition matching a word against person, stNom person
            // or keyword naked columns. Used to replace the special tokens.
            var readerDB = new SQL("AlphaII");
            StringBuilder resultPN1 = new StringBuilder("");
            StringBuilder resultPN2 = new StringBuilder("");
            StringBuilder resultPN3 = new StringBuilder("");
            string nakedFirstname = "";
            string nakedLastname = "";
            string firstAndLastname = "";
            // The single-word branches use the naked form passed in, with quotes doubled.
            string escapedCriterion = nakedcriterion.Replace("'", "''");
            // Splits at the first space: the part before is taken as first name and the rest as
            // last name. Each part is normalized by dbo.GetNakedString. firstAndLastname becomes
            // last-first, matching hyphen-joined naked text.
            if (criterion.Contains(" "))
            {
                nakedFirstname = criterion.Substring(0, criterion.IndexOf(" "));
                readerDB.CommandText = "select dbo.GetNakedString('" + nakedFirstname.Replace("'", "''") + "') as criterion";
                nakedFirstname = readerDB.GetDataTable().Rows[0]["criterion"].ToString().Replace("'", "''");
                nakedLastname = criterion.Substring(criterion.IndexOf(" ") + 1);
                readerDB.CommandText = "select dbo.GetNakedString('" + nakedLastname.Replace("'", "''") + "') as criterion";
                nakedLastname = readerDB.GetDataTable().Rows[0]["criterion"].ToString().Replace("'", "''");
                firstAndLastname = nakedLastname + "-" + nakedFirstname;
            } 

            switch (tableName)
            {
                case "spNom":
                    // With two parts, both assignments are tried, so "Victor Hugo" and "Hugo
                    // Victor" both match. Without a space, the word may match either the
                    // first-name or the family-name column.
                    if (nakedFirstname.Length > 0)
                    {
                        resultPN1.Append("(spNom.spNomPrenomNaked = '" + nakedFirstname + "' and spNom.spNomNomNaked = '" + nakedLastname + "') or (spNom.spNomPrenomNaked = '" + nakedLastname + "' and spNom.spNomNomNaked = '" + nakedFirstname + "') or ");
                    }
                    else
                    {
                        resultPN1.Append("spNom.spNomPrenomNaked = '" + escapedCriterion + "' or ");
                    }
                    resultPN1.Append("spNom.spNomNomNaked = '" + escapedCriterion + "'");
                    return resultPN1.ToString();

                case "stNom":
                    if (nakedFirstname.Length > 0)
                    {
                        resultPN2.Append("(stNom.stNomPrenomNaked = '" + nakedFirstname + "' and stNom.stNomNomFamilleNaked = '" + nakedLastname + "') or (stNom.stNomPrenomNaked = '" + nakedLastname + "' and stNom.stNomNomFamilleNaked = '" + nakedFirstname + "') or ");
                    }
                    else
                    {
                        resultPN2.Append("stNom.stNomPrenomNaked = '" + escapedCriterion + "' or ");
                    }
                    resultPN2.Append("stNom.stNomNomFamilleNaked = '" + escapedCriterion + "'");
                    return resultPN2.ToString();

                case "sdCle":
                    // Keywords match the hyphen-joined name or the naked word, each as a prefix at
                    // the start or after a '-'.
                    if (firstAndLastname.Length > 0)
                    {
                        resultPN3.Append("sdCle.sdCleTexteCleNaked like '" + firstAndLastname + "%' or sdCle.sdCleTexteCleNaked like '%-" + firstAndLastname + "%' or ");
                    }
                    resultPN3.Append("sdCle.sdCleTexteCleNaked like '" + escapedCriterion + "%' or sdCle.sdCleTexteCleNaked like '%-" + escapedCriterion + "%'");
                    return resultPN3.ToString();
                // Any other table name yields null.
                default:
                    return null;
            }
        }


        /// <summary>
        /// Builds the call-number condition from a word and the word after it. Examples:
        /// ("MS","12") gives like 'MS 12%'; ("MS","") gives like 'MS %'; ("12", anything) gives
        /// like '%12%'. Text containing a space is a plain prefix match.
        /// </summary>
        public static string GetSQLSpecialCote(string criterion1, string criterion2)
        {
            StringBuilder resultCote = new StringBuilder("");
            int i = 0;
            int j = 0;
            if (criterion1.Contains(" "))
            {
                resultCote.Append("sdDptCote like '" + criterion1.Replace("'", "''") + "%' ");
            }
            else if (!Int32.TryParse(criterion1, out i))
            {
                // A non-numeric word is joined to the next word only when that word is an integer
                // or contains "/"; otherwise it is matched as a prefix followed by a space.
                if (criterion2.Length > 0 && (Int32.TryParse(criterion2, out j) || criterion2.Contains("/")))
                {
                    resultCote.Append("sdDptCote like '" + criterion1.Replace("'", "''") + " " + criterion2.Replace("'", "''") + "%' ");
                }
                else
                {
                    resultCote.Append("sdDptCote like '" + criterion1.Replace("'", "''") + " %' ");
                }
            }
            else
            {
                // A whole number can appear anywhere in the call number, so it is matched with %
                // on both sides.
                resultCote.Append("sdDptCote like '%" + criterion1.Replace("'", "''") + "%' ");
            }

            return resultCote.ToString();
        }
    }
}
