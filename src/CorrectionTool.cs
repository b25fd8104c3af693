/*
 * Applies one data correction to a zone table and records it in dcLog. Execute validates inputs
 * into the Exceptions dictionary instead of throwing, then picks a path by CorrectionModeSymbol:
 * "C" updates columns of one row from Corrections, "R" repoints references in related tables from
 * FalseDataID to ReplacementDataID, and "S" deletes the referencing rows. "R" and "S" then mark
 * the old row deprecated. Each step checks Exceptions.Count before writing, and Log writes only
 * when no error was recorded. All queries share one sql object, so each step sets CommandText
 * right before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

namespace Melvinix
{
    public class CorrectionTool
    {
        /// <summary>
        /// Every step overwrites CommandText on this single object, so statements must be built and
        /// run one at a time.
        /// </summary>
        SQL sql = new SQL("AlphaII");

        /// <summary>
        /// When true, TrySql only records statements in ExecutedSql and does not run them, while
        /// reads through GetDataTable still query the database.
        /// </summary>
        public bool Testing = false;

        /// <summary>
        /// Switches to text-based replacement: FalseDataID is not validated, and rows are matched
        /// by FalseDataString in the ZoneName column.
        /// </summary>
        public bool IsForListOnTheFly = false;

        public string CorrectionModeSymbol { get; set; }
        public string CorrectionModeID { get; set; }
        public CorrectionStatus CorrectionStatus { get; set; }

        public string ZoneTableName { get; set; }
        /// <summary>
        /// Loaded in Execute with (tablename, searchfordoublons) rows; Replace and Delete iterate
        /// it, so it must be filled before either runs.
        /// </summary>
        private DataTable CrossTableNames { get; set; }
        public string CentralTableName { get; set; }

        public string FalseDataID { get; set; }
        public string FalseDataString { get; set; }

        public string ReplacementDataID { get; set; }
        public string ReplacementDataString { get; set; }

        public string UpdaterUserID { get; set; }
        public string AdministratorID { get; set; }

        public string CorrectionLogID { get; set; }

        /// <summary>
        /// Maps a column name to its new value, for mode "C" only; each key becomes a column in the
        /// UPDATE and is looked up in INFORMATION_SCHEMA to decide the quoting.
        /// </summary>
        public Dictionary<string, object> Corrections = new Dictionary<string, object>();

        public string ZoneName { get; set; }

        public bool SyncActivated { get; set; }

        /// <summary>
        /// Holds statements in the order they ran, or would have run when Testing is set.
        /// </summary>
        public List<string> ExecutedSql = new List<string>();
        /// <summary>
        /// Keyed either by a validation name or by the failing SQL text; Dictionary.Add throws if
        /// the same key is added twice.
        /// </summary>
        public Dictionary<string, Exception> Exceptions = new Dictionary<string, Exception>();

        /// <summary>
        /// Replacement updates for all related tables are collected here first and run only if
        /// every table passed its checks.
        /// </summary>
        private List<string> SqlEquationsForReplace = new List<string>();
        /// <summary>
        /// Keeps each duplicate-detecting SELECT that returned rows, so a caller can see which
        /// table would collide.
        /// </summary>
        public List<string> SqlEquationsForDoublons = new List<string>();

        /// <summary>
        /// Callers must read Exceptions after this returns, because failures are recorded there.
        /// Example: ZoneTableName "12" parses as an int, so it is flagged as numeric.
        /// </summary>
        public void Execute()
        {
            if (!IsForListOnTheFly)
            {
                CheckingPropertiesValues(FalseDataID, true, "FalseDataID", new Exception("L'id à corriger est vide ou non numérique."));
            }

            CheckingPropertiesValues(ZoneTableName, false, "ZoneTableName", new Exception("Le nom de la table à corriger est vide ou numérique."));

            CheckingPropertiesValues(CorrectionModeSymbol, false, "CorrectionModeSymbol", new Exception("Le type de correction est incorrect."));

            // Nothing is read or written once any basic check has failed.
            if (Exceptions.Count == 0)
            {
                if (CorrectionModeSymbol == "C")
                {
                    // An empty Corrections is recorded as an error, so no UPDATE with an empty SET
                    // list is ever built.
                    if (Corrections.Count > 0)
                    {
                        Update();
                    }
                    else
                    {
                        Exceptions.Add("Corrections", new Exception("Il doit y avoir au moins une correction à effectuer."));
                    }
                }

                if (CorrectionModeSymbol == "R" || CorrectionModeSymbol == "S")
                {
                    if (!IsForListOnTheFly)
                    {
                        if (CorrectionModeSymbol == "R")
                        {
                            CheckingPropertiesValues(ReplacementDataID, true, "ReplacementDataID", new Exception("L'id de remplacement est vide ou non numérique."));
                            CheckingPropertiesValues(CentralTableName, false, "CentralTableName", new Exception("Le nom de la table centrale est vide ou numérique."));
                        }

                        // The replacement checks apply only to "R"; failing them stops both
                        // proposing and applying.
                        if (Exceptions.Count == 0)
                        {
                            // A proposal writes a log entry only and changes no data.
                            if (CorrectionStatus == CorrectionStatus.Propose)
                            {
                                Log();
                            }
                            else
                            {
                                // Gathers the tables that reference the zone table (flag 1,
                                // checked for duplicates), plus its parent table (flag 0). The
                                // last branch adds xdCle only when ZoneTableName is 'spNom'.
                                sql.CommandText = @"select distinct dbTableName as tablename, 1 as searchfordoublons from dbTable 
                    inner join dbZone on dbTable.dbTableID=dbZone.dbZoneIDdbTable
                    where dbZoneTableName='" + ZoneTableName + @"' and LEN(dbtablename)>0
                    union
                    select distinct dbZoneIsSubZoneOfRefTable as tablename, 0 as searchfordoublons from dbZone
                    where dbZoneTableName='" + ZoneTableName + @"' and LEN(dbZoneIsSubZoneOfRefTable)>0
                    union
                    select 'xdCle' as tablename,1 as searchfordoublons where 'spNom'='" + ZoneTableName + @"'";

                                try
                                {
                                    CrossTableNames = sql.GetDataTable();
                                }
                                catch (Exception ex)
                                {
                                    Exceptions.Add(sql.CommandText, ex);
                                }

                                // An empty result means no table references this zone. If the
                                // query threw, its error is already in Exceptions.
                                if (CrossTableNames != null && CrossTableNames.Rows.Count == 0)
                                {
                                    Exceptions.Add("CrossTableNames", new Exception("Le nom de la table à corriger doit être incorrect."));
                                }

                                if (Exceptions.Count == 0)
                                {
                                    if (CorrectionModeSymbol == "R")
                                    {
                                        Replace();
                                    }
                                    else
                                    {
                                        Delete();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        ReplaceForListOnTheFly();
                    }
                }
            }

        }

        /// <summary>
        /// Sets the status to Reject and logs it; with a non-"0" AdministratorID this updates the
        /// dcLog row CorrectionLogID.
        /// </summary>
        public void Reject()
        {
            CorrectionStatus = CorrectionStatus.Reject;
            Log();
        }

        private void Update()
        {
            StringBuilder values = new StringBuilder("");
            List<SqlParameter> parameters = new List<SqlParameter>();
            string dataType;
            foreach (KeyValuePair<string, object> correction in Corrections)
            {
                sql.CommandText = @"select distinct DATA_TYPE as datatype from INFORMATION_SCHEMA.COLUMNS
                where COLUMN_NAME='" + correction.Key + @"'";
                dataType = "";
                try
                {
                    // When no column has this name, Rows[0] throws, the error is recorded, and
                    // dataType stays empty, so the key is skipped. The lookup is not limited to
                    // ZoneTableName.
                    dataType = sql.GetDataTable().Rows[0]["datatype"].ToString();
                }
                catch (Exception ex)
                {
                    Exceptions.Add(sql.CommandText, ex);
                }
                if (dataType.Length > 0)
                {
                    if (values.Length > 0)
                    {
                        values.Append(",");
                    }
                    values.Append(correction.Key + "=");
                    if (dataType == "nvarchar")
                    {
                        values.Append("'");
                        values.Append(correction.Value.ToString().Replace("'", "''"));
                        values.Append("'");
                    }
                    else
                    {
                        values.Append("@" + correction.Key);
                        parameters.Add(new SqlParameter("@" + correction.Key, correction.Value));
                    }
                }
            }

            // Runs only if every lookup succeeded. Log is still called afterwards but writes
            // nothing when errors exist.
            if (values.Length > 0 && Exceptions.Count == 0)
            {
                sql.CommandText = @"update " + ZoneTableName + " set " + values.ToString() + @" where " + ZoneTableName + @"ID=" + FalseDataID;
                sql.StoredProcedureParameters = parameters.ToArray();
                TrySql();
            }

            Log();
        }

        /// <summary>
        /// For each related table, optionally checks whether repointing would create duplicate
        /// rows, then queues an UPDATE moving its reference column from FalseDataID to
        /// ReplacementDataID. The queued updates run only if every table passed.
        /// </summary>
        private void Replace()
        {
            string tableName, crossFieldName;
            int countDoublons;
            List<string> fieldNamesUsefulForDoublonsSearch;
            string fieldNameUsefulForDoublonsSearch;
            DataTable zonesUsefulForDoublonsSearch;
            string zoneTableName;
            string tableFieldID;
            DataRow row;
            string sqlEquationForReplace;
            foreach (DataRow crossTableName in CrossTableNames.Rows)
            {
                tableName = crossTableName["tablename"].ToString();

                // A reference column is named table + "ID" + zone table; for example, table abc
                // referencing zone def uses abcIDdef.
                crossFieldName = tableName + "ID" + ZoneTableName;
                if (tableName == "xdCle")
                {
                    crossFieldName = "xdCleIDRefTable";
                }

                if (crossTableName["searchfordoublons"].ToString() == "1")
                {
                    countDoublons = 0;

                    // Fields that must also match for two rows to count as duplicates: the table's
                    // dbTableRang and the columns of other zones flagged dbZoneDelOrUpdUseful.
                    fieldNamesUsefulForDoublonsSearch = new List<string>();
                    sql.CommandText = "select dbTableRang from dbTable where dbTableName='" + tableName + "'";
                    try
                    {
                        fieldNameUsefulForDoublonsSearch = sql.GetDataTable().Rows[0]["dbTableRang"].ToString();
                        if (fieldNameUsefulForDoublonsSearch.Length > 0)
                        {
                            fieldNamesUsefulForDoublonsSearch.Add(fieldNameUsefulForDoublonsSearch);
                        }
                    }
                    catch (Exception ex)
                    {
                        Exceptions.Add(sql.CommandText, ex);
                    }

                    sql.CommandText = @"SELECT dbZoneTableName,dbZoneName,dbZoneCrossName
                FROM dbzone inner join dbTable on dbZone.dbZoneIDdbTable=dbTable.dbTableID
                where dbTable.dbTableName='" + tableName + @"' and dbZoneDelOrUpdUseful=1
                and dbZoneTableName!='" + ZoneTableName + @"'";

                    zonesUsefulForDoublonsSearch = new DataTable();
                    try
                    {
                        zonesUsefulForDoublonsSearch = sql.GetDataTable();
                    }
                    catch (Exception ex)
                    {
                        Exceptions.Add(sql.CommandText, ex);
                    }
                    foreach (DataRow zoneUsefulForDoublonsSearch in zonesUsefulForDoublonsSearch.Rows)
                    {
                        // A zone with its own table contributes its reference column
                        // (dbZoneCrossName, or else the naming convention); a plain zone
                        // contributes its column name.
                        if (zoneUsefulForDoublonsSearch["dbZoneTableName"].ToString().Length > 0)
                        {
                            if (zoneUsefulForDoublonsSearch["dbZoneCrossName"].ToString().Length > 0)
                            {
                                fieldNamesUsefulForDoublonsSearch.Add(zoneUsefulForDoublonsSearch["dbZoneCrossName"].ToString());
                            }
                            else
                            {
                                fieldNamesUsefulForDoublonsSearch.Add(tableName + "ID" + zoneUsefulForDoublonsSearch["dbZoneTableName"].ToString());
                            }
                        }
                        else
                        {
                            fieldNamesUsefulForDoublonsSearch.Add(zoneUsefulForDoublonsSearch["dbZoneName"].ToString());
                        }
                    }

                    // Finds the table's key column: dbTableIDField if set, otherwise a name built
                    // from the final-field table of the same database. This read is outside any
                    // try, so an empty result throws out of Execute.
                    sql.CommandText = @"select a.dbTableName,b.dbTableIDField from dbTable as a 
                    inner join dbTable as b
                    on a.dbTableDb=b.dbTableDb and a.dbTableFinalField=1
                    where b.dbTableName='" + tableName + @"'";

                    zoneTableName = "";
                    tableFieldID = "";
                    row = sql.GetDataTable().Rows[0];
                    if (row["dbTableIDField"].ToString().Length > 0)
                    {
                        tableFieldID = row["dbTableIDField"].ToString();
                    }
                    else
                    {
                        tableFieldID = tableName + "ID" + row["dbTableName"].ToString();
                    }

                    if (tableName == "xdCle")
                    {
                        fieldNamesUsefulForDoublonsSearch.Add("xdCleRefTable");
                    }

                    // Selects rows pointing at ReplacementDataID whose key also has a row pointing
                    // at FalseDataID with equal values in every useful field. Any hit means the
                    // update would produce a duplicate.
                    sql.CommandText = @"select " + tableFieldID + @" from " + tableName + @" as base
                where base." + crossFieldName + @"=" + ReplacementDataID + @" and base." + tableFieldID + @" in
                (select " + tableFieldID + @" from " + tableName + @" as second
                where second." + tableFieldID + @"=base." + tableFieldID + @"
                and second." + crossFieldName + @"=" + FalseDataID;

                    foreach (string usefulFieldName in fieldNamesUsefulForDoublonsSearch)
                    {
                        sql.CommandText += @" and second." + usefulFieldName + @"=base." + usefulFieldName;
                    }

                    sql.CommandText += ")";

                    try
                    {
                        countDoublons = sql.GetDataTable().Rows.Count;
                        if (countDoublons > 0)
                        {
                            Exceptions.Add("doublons " + tableName, new Exception("Risque de doublons dans " + tableName));
                            SqlEquationsForDoublons.Add(sql.CommandText);
                        }
                    }
                    catch (Exception ex)
                    {
                        Exceptions.Add(sql.CommandText, ex);
                    }
                }

                // Once any error exists, nothing more is queued, but later tables are still
                // inspected for duplicates.
                if (Exceptions.Count == 0)
                {

                    sqlEquationForReplace = @"update " + tableName + @" set " + crossFieldName + @"=" + ReplacementDataID + @" where " + crossFieldName + @"=" + FalseDataID;
                    if (tableName == "xdCle")
                    {
                        sqlEquationForReplace += @" and xdCleRefTable='" + ZoneTableName + @"'";
                    }

                    SqlEquationsForReplace.Add(sqlEquationForReplace);
                }
            }

            // All or nothing: a single duplicate found anywhere blocks every update.
            if (SqlEquationsForReplace.Count > 0 && Exceptions.Count == 0)
            {
                foreach (string equationForReplace in SqlEquationsForReplace)
                {
                    sql.CommandText = equationForReplace;
                    TrySql();
                }
            }

            // Called even when updates were skipped; Deprecate and Log then write nothing because
            // errors exist.
            Deprecate();
        }

        /// <summary>
        /// Every row whose ZoneName column equals FalseDataString gets ReplacementDataString. The
        /// ids are set to "0" so that Log inserts numbers into dcLog.
        /// </summary>
        private void ReplaceForListOnTheFly()
        {
            FalseDataID = "0";
            ReplacementDataID = "0";
            sql.CommandText = @"update " + ZoneTableName + @" set " + ZoneName + @"='" + ReplacementDataString.Replace("'", "''") + @"' where " + ZoneName + @"='" + FalseDataString.Replace("'", "''") + @"'";
            TrySql();
            Log();
        }

        /// <summary>
        /// Deletes every row in each related table that references FalseDataID, with no duplicate
        /// check; xdCle and xrPro use fixed reference columns. A failure is recorded and the loop
        /// continues.
        /// </summary>
        private void Delete()
        {
            string tableName, crossFieldName;
            foreach (DataRow crossTableName in CrossTableNames.Rows)
            {
                tableName = crossTableName["tablename"].ToString();

                crossFieldName = tableName + "ID" + ZoneTableName;
                if (tableName == "xdCle")
                {
                    crossFieldName = "xdCleIDRefTable";
                }
                if (tableName == "xrPro")
                {
                    crossFieldName = "xrProIDsrGen";
                }

                sql.CommandText = @"delete from " + tableName + @" where " + crossFieldName + @"=" + FalseDataID;
                if (tableName == "xdCle")
                {
                    sql.CommandText += @" and xdCleRefTable='" + ZoneTableName + @"'";
                }

                TrySql();
            }

            Deprecate();
        }

        /// <summary>
        /// Deprecated gets ReplacementDataID in mode "R", or -1 otherwise. Example: zone abc,
        /// replacing 42 with 7, gives update abc set abcDeprecated=7 where abcID=42.
        /// </summary>
        private void Deprecate()
        {

            if (Exceptions.Count == 0)
            {
                sql.CommandText = @"update " + ZoneTableName + @" set " + ZoneTableName + @"Deprecated=";
                if (CorrectionModeSymbol == "R")
                {
                    sql.CommandText += ReplacementDataID;
                }
                else
                {
                    sql.CommandText += @"-1";
                }

                if (ZoneTableName == "sdCle")
                {
                    sql.CommandText += @",sdCleDeprecationForTable='sdCle'";
                }

                sql.CommandText += @" where " + ZoneTableName + @"ID=" + FalseDataID;
                TrySql();
            }

            Log();
        }

        /// <summary>
        /// Every data or log write goes through here, so Testing can intercept it and each failure
        /// is stored under its SQL text.
        /// </summary>
        private void TrySql()
        {
            if (Testing)
            {
                ExecutedSql.Add(sql.CommandText);
                return;
            }

            try
            {
                // SyncActivated is passed through; a throw records the statement as failed and
                // leaves it out of ExecutedSql.
                sql.DoDIU(SyncActivated);
                ExecutedSql.Add(sql.CommandText);
            }
            catch (Exception ex)
            {
                Exceptions.Add(sql.CommandText, ex);
            }
        }

        private void Log()
        {
            if (Exceptions.Count == 0)
            {
                // "0" means a new submission, which inserts a dcLog row. Any other value updates
                // the status and administrator of row CorrectionLogID.
                if (AdministratorID == "0")
                {
                    // The status is stored as its enum integer. The replacement id and text are
                    // filled only for mode "R"; otherwise they are 0 and empty.
                    sql.CommandText = @"INSERT INTO [AlphaII].[dbo].[dcLog]
                       ([dcLogIDsuGenSubmitter]
                       ,[dcLogDate]
                       ,[dcLogZoneTableName]
                       ,[dcLogCentralTableName]
                       ,[dcLogIDFalseData]
                       ,[dcLogFalseDataTexte]
                       ,[dcLogIDdcVac]
                       ,[dcLogIDReplacementData]
                       ,[dcLogReplacementDataTexte]
                       ,[dcLogIDdcVst]
                       ,[dcLogIDsuGenAdmin])
                 VALUES
                       (" + UpdaterUserID + ",'" + System.DateTime.Now.ToShortDateString() + "','" + ZoneTableName + @"','" + CentralTableName + "'," + FalseDataID + @",'" + FalseDataString.Replace("'", "''") + "'," + CorrectionModeID + "," + (CorrectionModeSymbol == "R" ? ReplacementDataID : @"0") + @",'" + (CorrectionModeSymbol == "R" ? ReplacementDataString.Replace("'", "''") : "") + "'," + Convert.ToInt32(CorrectionStatus).ToString() + @",0)";
                }
                else
                {
                    sql.CommandText = @"update dcLog set dcLogIDdcVst=" + Convert.ToInt32(CorrectionStatus).ToString() + @", dcLogIDsuGenAdmin=" + AdministratorID + @" where dcLogID=" + CorrectionLogID;
                }
                TrySql();
            }
        }

        /// <summary>
        /// Flags a value that is empty, or whose int-parsability differs from IsStringValueInt.
        /// Example: "12" passes as an id but fails as a table name, and "abc" does the reverse.
        /// </summary>
        private void CheckingPropertiesValues(string value, bool IsStringValueInt, string ExceptionKey, Exception ExceptionRaised)
        {
            bool malformed = false;
            if (value == null || value.Length == 0)
            {
                malformed = true;
            }
            else
            {
                int integerValue;
                if (Int32.TryParse(value, out integerValue) != IsStringValueInt)
                {
                    malformed = true;
                }
            }
            if (malformed)
            {
                Exceptions.Add(ExceptionKey, ExceptionRaised);
            }
        }
    }
}
