/*
 * Exercises the SQL wrapper and the ExtensionsMethods database helpers against a live database,
 * and the expected values depend on its rows. It covers typed reads through GetDataTable, writes
 * through DoDIU with RowsAffected, stored procedures, FOR XML reads and error reporting, plus
 * lookup tables and newsletter text. Most tests build a fresh SQL object, set CommandText or
 * StoredProcedureName and optional parameters, then call one read or write method; Query wraps
 * that for a single statement. DoDIUInsertsUpdatesAndDeletes reuses one SQL object, so its steps
 * must run in order, and it removes rows 901 and 902 itself at the end.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace Melvinix.Tests
{
    public class DataAccessTests
    {
        /// <summary>
        /// Runs any statement through GetDataTable, including the delete used below to clean up.
        /// </summary>
        static DataTable Query(string sql) => new SQL { CommandText = sql }.GetDataTable();

        [Fact]
        public void GetDataTableReadsTypedRows()
        {
            DataTable dt = Query("select dbTableID, dbTableName from [AlphaII].[dbo].[dbTable] where dbTableName=N'SDDPT'");
            Assert.Equal(typeof(int), dt.Columns["dbTableID"].DataType);
            // The filter says 'SDDPT' yet the stored name 'sdDpt' comes back, so the match is
            // case-insensitive; Single also requires exactly one row.
            Assert.Equal("sdDpt", dt.Rows.Cast<DataRow>().Single()["dbTableName"]);
            DataTable empty = Query("select dbTableID, dbTableName from dbTable where dbTableName='none'");
            // Even with no rows the columns keep their database types, here string for
            // dbTableName.
            Assert.Equal(typeof(string), empty.Columns["dbTableName"].DataType);
            Assert.Equal(0, empty.Rows.Count);
        }

        [Fact]
        public void DoDIUInsertsUpdatesAndDeletes()
        {
            SQL sql = new SQL();
            // Two inserts share one command text, and RowsAffected is expected to add them up to
            // 2.
            sql.CommandText = "insert into pgPro (pgProID, pgProTexte) values (901, 'a'); insert into pgPro (pgProID, pgProTexte) values (902, 'a')";
            sql.DoDIU(false);
            Assert.Equal(2, sql.RowsAffected);
            sql.CommandText = "update pgPro set pgProTexte=@t where pgProID in (901, 902)";
            // The 5000-character accented value goes in as a parameter; the read-back below checks
            // that it is stored without truncation.
            sql.StoredProcedureParameters = new[] { new SqlParameter("@t", new string('é', 5000)) };
            sql.DoDIU(false);
            Assert.Equal(2, sql.RowsAffected);
            Assert.Equal(5000, Query("select pgProTexte from pgPro where pgProID=901").Rows[0][0].ToString().Length);
            sql.CommandText = "delete from pgPro where pgProID=901";
            sql.DoDIU(false);
            Assert.Equal(1, sql.RowsAffected);
            sql.CommandText = "delete from pgPro where pgProID=901";
            // The same delete now finds nothing, so RowsAffected must drop to 0 rather than keep
            // the previous 1.
            sql.DoDIU(false);
            Assert.Equal(0, sql.RowsAffected);
            Query("delete from pgPro where pgProID=902");
        }

        [Fact]
        public void StoredProcedureWithParameters()
        {
            SQL sql = new SQL();
            sql.StoredProcedureName = "GetIDFromSqlEquation";
            // Parameters reach the procedure by name; the equation is itself a select whose id
            // column becomes the result, expected as the ints 1 and 2 in that order.
            sql.StoredProcedureParameters = new[] { new SqlParameter("@equation", "select sdDptID as id from sdDpt where sdDptID<3 order by sdDptID"),
                new SqlParameter("@userID", 0), new SqlParameter("@dbid", "2") };
            Assert.Equal(new object[] { 1, 2 }, sql.GetDataTable().Rows.Cast<DataRow>().Select(r => r["id"]));
        }

        [Fact]
        public void GetXmlDocumentReadsForXml()
        {
            SQL sql = new SQL();
            sql.CommandText = "select dbTableName as 'nom', dbTableRang as 'rang' from dbTable where dbTableID in (1,2) order by dbTableID for xml path('t'),type,root('tables')";
            // FOR XML PATH leaves out an element whose value is NULL, so the first row has no rang
            // element while the second has one.
            Assert.Equal("<tables><t><nom>sdDpt</nom></t><t><nom>xdRsp</nom><rang>xdRspRang</rang></t></tables>", sql.GetXmlDocument().OuterXml);
            sql.CommandText = "select dbTableName from dbTable where dbTableID=0 for xml path('t'),type,root('tables')";
            // A query with no rows yields a document with no child nodes rather than an exception.
            Assert.False(sql.GetXmlDocument().HasChildNodes);
        }

        [Fact]
        public void WrongStatementThrowsSqlException()
        {
            var e = Assert.Throws<SqlException>(() => Query("select nom from nowhere"));
            // The message for the unknown-table error must carry the table name.
            Assert.Contains("no such table: nowhere", e.Message);
            // An unknown stored procedure raises the same exception type.
            Assert.Throws<SqlException>(() => new SQL { StoredProcedureName = "NoSuchProcedure" }.GetDataTable());
        }

        [Fact]
        public void RecordsNumberFromConverterCountsAcrossLinkedTables()
        {
            // pgPro 1 is used once in xrPro (cross name xrProIDpgPro), pgPro 2 once in xdPro (xdProIDpgPro)
            Assert.Equal(1, ExtensionsMethods.GetRecordsNumberFromConverter(new object[] { 1, "pgPro" }));
            Assert.Equal(1, ExtensionsMethods.GetRecordsNumberFromConverter(new object[] { 2, "pgPro" }));
            // Id 3 is referenced by no linked table, so its count is 0.
            Assert.Equal(0, ExtensionsMethods.GetRecordsNumberFromConverter(new object[] { 3, "pgPro" }));
        }

        [Fact]
        public void NonEditableLookupTables()
        {
            // Select() turns the result into the DataRow array the helper takes: the non-editable
            // zones of table 20.
            DataRow[] zones = Query("select * from dbZone where dbZoneIDdbTable=20 and dbZoneBoolIsEditable=0 order by dbZoneID").Select();
            DataSet ds = ExtensionsMethods.GetDataSetOfNonEditableDataTables(zones);
            // The data set holds one table per lookup table, named after it, with a composed
            // Visuel column for display.
            Assert.Equal(new[] { "Bruxelles (BE)", "Paris (FR)" }, ds.Tables["pgVil"].Rows.Cast<DataRow>().Select(r => r["Visuel"]));
            Assert.Equal("Rétrospective, 1990 (Galerie)", ds.Tables["exPos"].Rows[0]["Visuel"]);
            Assert.Equal(new[] { "français" }, ds.Tables["pgLng"].Rows.Cast<DataRow>().Select(r => r["pgLngNom"]));
            Assert.Equal(new[] { "BE", "FR" }, ds.Tables["pgPay"].Rows.Cast<DataRow>().Select(r => r["pgPayPfx"]));

            DataRow spNom = Query("select * from dbZone where dbZoneID=25").Rows[0];
            // The helper returns a select command rather than rows; its text is run separately,
            // and the Visuel values are read from that result.
            string select = ExtensionsMethods.GetSelectCommandForReferenceDataTables(spNom, "xdRspIDsdDpt", "xdRspIDspNom", "xdRsp", "2").ToString();
            Assert.Equal(new[] { "Ghelderode, Michel de (BE:1898-1962)", "Verhaeren, Émile (BE:1855-1916)" }, Query(select).Rows.Cast<DataRow>().Select(r => r["Visuel"]));
        }

        [Fact]
        public void PlainTextNewsletter()
        {
            string text = ExtensionsMethods.GetPlainTextNewsletter("7");
            // Output begins with the online-version line, followed by a blank line.
            Assert.StartsWith("Version HTML en ligne : http://www.archives.example/newsletters/7/enligne\n\n", text);
            // The colloquium entry, with its link in parentheses after the text, must come before
            // the exhibition heading; the Autre entry is not printed.
            Assert.True(text.IndexOf("Colloque : \nUn colloque. (http://www.archives.example/actualites/2)") < text.IndexOf("Exposition : "));
            Assert.DoesNotContain("Autre", text);
            // A newsletter with no items still yields the online-version header, blank lines and
            // the unsubscribe line, which keeps the literal _pseudoIDtoReplace token.
            Assert.Equal("Version HTML en ligne : http://www.archives.example/newsletters/9/enligne\n\n\nNe plus recevoir cette newsletter : http://www.archives.example/newsletter.aspx?unfollow=_pseudoIDtoReplace\n",
                ExtensionsMethods.GetPlainTextNewsletter("9"));
        }
    }
}
