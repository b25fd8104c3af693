/*
 * Checks record loading, correction and notice building against the database that the SQL class
 * connects to. DbRecord loads a record into a DataSet and writes edits back through its per-table
 * adapters. CorrectionTool proposes, rejects and applies replacements, suppressions and field
 * updates, and writes dcLog rows. PrivateNotice groups a record's public fields under display
 * labels. Each test reads tables back through Query, so it checks what was written and not the
 * objects' own state. Steps inside one test build on the rows the earlier steps left, so
 * reordering them changes the expected values.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Melvinix.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// Runs raw SQL text and returns the whole result table, giving the tests a view of the
        /// database that does not go through the objects under test.
        /// </summary>
        static DataTable Query(string sql) => new SQL { CommandText = sql }.GetDataTable();

        [Fact]
        public void DbRecordBuildsTheDataSetAndSavesEdits()
        {
            // Both exception collections must stay empty, showing that every relation and every
            // data adapter for record 4 was built without error.
            var record = new DbRecord("4", null, "2", 5) { SyncActivated = false };
            Assert.Empty(record.DataRelationExceptions);
            Assert.Empty(record.SqlDataAdaptersExceptions);
            var ds = record.ds;
            Assert.Equal("Chansons", ds.Tables["sdDpt"].Rows[0]["sdDptTitre"]);
            // spNom holds one extra row with ID -1 besides the real rows, so the next assertion
            // filters on positive IDs to see only the loaded person.
            Assert.Single(ds.Tables["spNom"].Select("spNomID=-1"));
            Assert.Equal(new[] { "Elskamp" }, ds.Tables["spNom"].Select("spNomID>0").Select(r => r["spNomNomFamille"]));
            Assert.Equal(2, ds.Tables["ppFct"].Rows.Count);
            Assert.NotNull(ds.Relations["drspNom"]);
            Assert.NotNull(ds.Tables["xdRsn"].Constraints["fkxdRsn"]);

            DataRow added = ds.Tables["xdRsp"].NewRow();
            // A new xdRsp row arrives already filled with column defaults; its first value is 4,
            // the record ID given to the constructor.
            Assert.Equal(new object[] { 4, 0, -1, 1 }, added.ItemArray);
            DataRow keyword = ds.Tables["xdCle"].NewRow();
            // New xdCle rows default their reference table to sdCle and carry a tablenameID column
            // that names that table's ID column.
            Assert.Equal("sdCle", keyword["xdCleRefTable"]);
            Assert.Equal("sdCleID", keyword["tablenameID"]);

            // Adds a rank 2 row for person 4 that keeps the default last value 1, and moves the
            // existing rank 1 row to function 2. One Update call then sends both the insert and
            // the update, which gives the rows "1:4:2" and "2:4:1".
            added["xdRspRang"] = 2;
            added["xdRspIDspNom"] = 4;
            ds.Tables["xdRsp"].Rows.Add(added);
            ds.Tables["xdRsp"].Rows[0]["xdRspIDppFct"] = 2;
            record.SqlDataAdapters["xdRsp"].Update(ds, "xdRsp");
            Assert.Equal(new[] { "1:4:2", "2:4:1" }, Query("select xdRspRang, xdRspIDspNom, xdRspIDppFct from xdRsp where xdRspIDsdDpt=4 order by xdRspRang")
                .Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1] + ":" + r[2]));

            // A second, independent DbRecord sees both stored rows. It deletes rank 2, and a third
            // fresh load then finds one row.
            var again = new DbRecord("4", null, "2", 5) { SyncActivated = false };
            Assert.Equal(2, again.ds.Tables["xdRsp"].Rows.Count);
            again.ds.Tables["xdRsp"].Select("xdRspRang=2")[0].Delete();
            again.SqlDataAdapters["xdRsp"].Update(again.ds, "xdRsp");
            Assert.Single(new DbRecord("4", null, "2", 5).ds.Tables["xdRsp"].Rows);
            // the first copy still holds the row that is gone: its delete reports no row
            ds.Tables["xdRsp"].Select("xdRspRang=2")[0].Delete();
            // The stale delete affects zero rows, which makes DbDataAdapter.Update raise
            // DBConcurrencyException and not succeed silently.
            Assert.Throws<DBConcurrencyException>(() => record.SqlDataAdapters["xdRsp"].Update(ds, "xdRsp"));

            // Update with a row array sends only that row. The query then finds ID 40 and creator
            // 5 exactly as set in ItemArray.
            DataRow person = again.ds.Tables["spNom"].NewRow();
            person.ItemArray = new object[] { 40, 5, "Nouveau", "Nom", null, 1, "1900", "1990" };
            again.ds.Tables["spNom"].Rows.Add(person);
            again.SqlDataAdapters["spNom"].Update(new[] { person });
            Assert.Equal("Nouveau", Query("select spNomNomFamille from spNom where spNomID=40 and spNomIDsuGenCreator=5").Rows[0][0]);
        }

        [Fact]
        public void DbRecordWithPreloadedLookupTables()
        {
            // Selects the non-editable zones of table database 2 that have a table name, excluding
            // zone 3, as input for the prebuilt lookup DataSet.
            DataRow[] zones = Query("select * from dbZone inner join dbTable on dbZoneIDdbTable=dbTableID where dbTableDb=2 and dbZoneBoolIsEditable=0 and LEN(dbZoneTableName)>0 and dbZoneID<>3").Select();
            DataSet lookups = ExtensionsMethods.GetDataSetOfNonEditableDataTables(zones);
            var record = new DbRecord("1", null, "2", 0, lookups) { SyncActivated = false };
            // A table supplied through the preloaded DataSet gets no adapter of its own, yet its
            // two rows still appear in the record's DataSet.
            Assert.False(record.SqlDataAdapters.ContainsKey("pgVil"));
            Assert.Equal(2, record.ds.Tables["pgVil"].Rows.Count);
            // Lookup tables expose a computed Visuel column that holds the display string of each
            // row.
            Assert.Equal("Bruxelles (BE)", record.ds.Tables["xtVil"].Rows[0]["Visuel"]);
            Assert.Equal("Fonds Verhaeren (lot 1)", record.ds.Tables["xrPro"].Rows[0]["Visuel"]);
            Assert.Equal("Théâtre National", record.ds.Tables["xtDif"].Rows[0]["Visuel"]);
            Assert.Empty(record.SqlDataAdaptersExceptions);
        }

        /// <summary>
        /// Every tool shares mode ID "1", central table sdDpt, the false and replacement strings,
        /// updater 3 and administrator 0. The status is Execute unless a test passes another.
        /// </summary>
        static CorrectionTool Tool(string mode, string table, string falseId, string replacementId = null, CorrectionStatus status = CorrectionStatus.Execute) =>
            new CorrectionTool { CorrectionModeSymbol = mode, CorrectionModeID = "1", CorrectionStatus = status, ZoneTableName = table, CentralTableName = "sdDpt",
                FalseDataID = falseId, FalseDataString = "faux", ReplacementDataID = replacementId, ReplacementDataString = "vrai", UpdaterUserID = "3", AdministratorID = "0" };

        /// <summary>
        /// Counts dcLog rows for one zone table. The name is concatenated into the SQL, and the
        /// tests pass only literals.
        /// </summary>
        static int LogCount(string table) => Query("select * from dcLog where dcLogZoneTableName='" + table + "'").Rows.Count;

        [Fact]
        public void CorrectionToolReplacesUpdatesSuppressesAndLogs()
        {
            // Propose only writes a dcLog row, with dcLogIDdcVst 1 and replacement 10. The xdCle
            // link of record 50 still points to 11.
            var propose = Tool("R", "sdCle", "11", "10", CorrectionStatus.Propose);
            propose.Execute();
            Assert.Empty(propose.Exceptions);
            DataRow log = Query("select * from dcLog where dcLogIDFalseData=11 and dcLogIDdcVst=1").Rows[0];
            Assert.Equal(10, log["dcLogIDReplacementData"]);
            Assert.Equal(11, Query("select xdCleIDrefTable from xdCle where xdCleIDsdDpt=50").Rows[0][0]);

            // Rejecting needs the log ID of the proposal, and afterwards that log row's
            // dcLogIDdcVst is 3.
            var reject = Tool("R", "sdCle", "11", "10");
            reject.AdministratorID = "4";
            reject.CorrectionLogID = log["dcLogID"].ToString();
            reject.Reject();
            Assert.Equal(3, Query("select dcLogIDdcVst from dcLog where dcLogID=" + log["dcLogID"]).Rows[0][0]);

            // Execute moves record 50's link from 11 to 10 and marks sdCle 11 as deprecated, with
            // "10" as the replacement and "sdCle" as the table.
            var replace = Tool("R", "sdCle", "11", "10");
            replace.Execute();
            Assert.Empty(replace.Exceptions);
            Assert.Equal(10, Query("select xdCleIDrefTable from xdCle where xdCleIDsdDpt=50").Rows[0][0]);
            Assert.Equal("10:sdCle", Query("select sdCleDeprecated, sdCleDeprecationForTable from sdCle where sdCleID=11").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]).Single());

            // This replacement is reported under the key "doublons xdCle" with one SQL equation
            // collected. Keyword 12 keeps sdCleDeprecated 0, so it is not marked.
            var doublon = Tool("R", "sdCle", "12", "10");
            doublon.Execute();
            Assert.Contains("doublons xdCle", doublon.Exceptions.Keys);
            Assert.Single(doublon.SqlEquationsForDoublons);
            Assert.Equal(0, Query("select sdCleDeprecated from sdCle where sdCleID=12").Rows[0][0]);

            // Suppress mode deletes every xdCle link to keyword 13 and sets its deprecated value
            // to -1, not to a replacement ID.
            var suppress = Tool("S", "sdCle", "13");
            suppress.Execute();
            Assert.Empty(Query("select * from xdCle where xdCleIDrefTable=13").Rows);
            Assert.Equal(-1, Query("select sdCleDeprecated from sdCle where sdCleID=13").Rows[0][0]);

            // Field corrections inline string values with each quote doubled, so "L'autre nom"
            // becomes 'L''autre nom'. A non-string value becomes a parameter named after its
            // column, as ExecutedSql[0] shows.
            var update = Tool("C", "stOrg", "10");
            update.Corrections = new Dictionary<string, object> { { "stOrgNom", "L'autre nom" }, { "stOrgIDsuGenCreator", 3 } };
            update.Execute();
            Assert.Equal("update stOrg set stOrgNom='L''autre nom',stOrgIDsuGenCreator=@stOrgIDsuGenCreator where stOrgID=10", update.ExecutedSql[0]);
            Assert.Equal(3, Query("select stOrgIDsuGenCreator from stOrg where stOrgNom='L''autre nom'").Rows[0][0]);

            // In on-the-fly list mode no FalseDataID is given: rows are matched by the ZoneName
            // column's text, here "Liste A" renamed to "Liste B".
            var onTheFly = Tool("R", "stOrg", null);
            onTheFly.IsForListOnTheFly = true;
            onTheFly.ZoneName = "stOrgNom";
            onTheFly.FalseDataString = "Liste A";
            onTheFly.ReplacementDataString = "Liste B";
            onTheFly.Execute();
            Assert.Single(Query("select * from stOrg where stOrgNom='Liste B'").Rows);
            // By this point the test expects two dcLog rows for stOrg.
            Assert.Equal(2, LogCount("stOrg"));
        }

        [Fact]
        public void CorrectionToolTestingAndErrors()
        {
            // With Testing set, Execute records three statements, the first being the xdCle
            // delete. The link row for 12 still exists afterwards.
            var testing = Tool("S", "sdCle", "12");
            testing.Testing = true;
            testing.Execute();
            Assert.Equal(3, testing.ExecutedSql.Count);
            Assert.StartsWith("delete from xdCle where xdCleIDRefTable=12 and xdCleRefTable='sdCle'", testing.ExecutedSql[0]);
            Assert.Single(Query("select * from xdCle where xdCleIDrefTable=12").Rows);

            // Runs a tool and joins its exception keys, each key naming the property that failed.
            string Error(CorrectionTool tool) { tool.Execute(); return string.Join(",", tool.Exceptions.Keys); }
            // Rejected inputs: empty or non-numeric FalseDataID, a numeric table name, unknown
            // mode symbol "5", mode C without Corrections, non-numeric ReplacementDataID, and an
            // unknown table reported as CrossTableNames.
            Assert.Equal("FalseDataID", Error(Tool("S", "sdCle", "")));
            Assert.Equal("FalseDataID", Error(Tool("S", "sdCle", "x1")));
            Assert.Equal("ZoneTableName", Error(Tool("S", "12", "1")));
            Assert.Equal("CorrectionModeSymbol", Error(Tool("5", "sdCle", "1")));
            Assert.Equal("Corrections", Error(Tool("C", "stOrg", "10")));
            Assert.Equal("ReplacementDataID", Error(Tool("R", "sdCle", "1", "a")));
            Assert.Equal("CrossTableNames", Error(Tool("S", "zzNone", "1")));
            // A quote inside the table name passes these checks but fails at the database. The
            // SqlException is stored as the only exception value.
            var typo = Tool("S", "sd'Cle", "1");
            typo.Execute();
            Assert.IsType<System.Data.SqlClient.SqlException>(typo.Exceptions.Values.Single());
        }

        [Fact]
        public void PrivateNoticeListsPublicFields()
        {
            // Values keys follow display order, and each entry joins its parts with " - ", for
            // example author name and role.
            var notice = new PrivateNotice("1", "2");
            Assert.Equal("sdDpt", notice.centralTable);
            Assert.Equal(new[] { "Cote", "Titre", "Support", "Auteurs", "Mots-Clés", "Lieux", "Notes", "Provenance", "Diffusion" }, notice.Values.Keys);
            Assert.Equal("Verhaeren, Émile - auteur", notice.Values["Auteurs"].Single());
            Assert.Equal("Mer du Nord - 1", notice.Values["Mots-Clés"].Single());
            Assert.Equal("français - première édition", notice.Values["Notes"].Single());
            Assert.Equal(new[] { "Fonds Verhaeren", "Fonds Verhaeren" }, notice.Values["Provenance"]);
            // Record 2 has a different provenance and no Lieux key, so labels without values are
            // left out. An ID of "x" gives an empty dictionary.
            Assert.Equal(new[] { "Don Rolin - 1999 - don" }, new PrivateNotice("2", "2").Values["Provenance"]);
            Assert.DoesNotContain("Lieux", new PrivateNotice("2", "2").Values.Keys);
            Assert.Empty(new PrivateNotice("x", "2").Values);
        }
    }
}
