/*
 * Builds a DataSet around one record ID from the metadata tables dbTable and dbZone, and keeps one
 * SqlDataAdapter per configured table plus adapters for the lookup tables they reference. All work
 * happens in the constructor. For each dbTable row it assembles select, insert, update and delete
 * SQL and their parameter lists side by side, and queues column default values in RelationToSet.
 * After the adapters exist it fills the tables, hooks a RowUpdated handler that replays each saved
 * command as a script on a new thread, merges any preloaded non-editable tables, then adds
 * relations, foreign keys and defaults. NewSqlParameter binds each parameter to a source column
 * and row version, and Encodage maps field labels to DublinCore groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;

namespace Melvinix
{
    /// <summary>
    /// Classe de construction de DataSets à partir d'un ID de record. 
    /// </summary>
    [System.SerializableAttribute()]
    public class DbRecord
    {
        public string RecordID { get; set; } // ID du record (pour suGen, l'ID suGen) qui définit les enregistrements racinaires du dataset

        //Contient les Adapters pour chaque TableName. 
        // Contient toutes les tables subset de chaque niveau de Dataset, pas seulement le niveau le plus bas (srInv par rapport à srGen) 
        // Et aussi toutes les tables enfant de TOUTES les tables présentes dans le Dataset, pas seulement le niveau le plus bas, sauf celles qui sont des subsettable
        [NonSerialized]
        public Dictionary<string, SqlDataAdapter> SqlDataAdapters = new Dictionary<string, SqlDataAdapter>();

        //Pour améliorer le debug, quand les erreurs sont enregistrées par le dataadapter
        [NonSerialized]
        public Dictionary<SqlDataAdapter, Exception> SqlDataAdaptersExceptions = new Dictionary<SqlDataAdapter, Exception>();

        [NonSerialized]
        public Dictionary<string, Exception> DataRelationExceptions = new Dictionary<string, Exception>(); //Pour enregistrer les relations non définies et leur erreur

        /// <summary>
        /// Filled by the constructor when no existing DataSet is passed; otherwise this initial
        /// instance is replaced by the caller's DataSet.
        /// </summary>
        public DataSet ds = new DataSet();

        /// <summary>
        /// Read inside every RowUpdated handler at the moment the event fires, so setting it to
        /// false after construction stops later saves from being replayed for synchronization.
        /// </summary>
        public bool SyncActivated = true;
        public Dictionary<string, string> SynchronizationErrors = new Dictionary<string, string>();

        /// <summary>
        /// Constructeur pour dataset qui ne contient que deux niveaux : parents + enfants directs
        /// </summary>
        /// <param name="recordid">ID du record parent, qui définit les enregistrements racinaires du dataset</param>
        /// <param name="existingDS">Si on a déjà créé un DataSet par le passé et qu'il existe encore, on peut l'utiliser à nouveau</param>
        /// <param name="dbID">Permet la gestion dynamique de chaque base de données. L'ID correspond au dbID de la table dbDb.</param>
        /// <param name="userID">A l'aide de l'ID du user, on peut construire l'identificateur des modifications effectuées au dataset</param>
        /// <returns>Un DataSet prêt à l'emploi qu'il suffit de lier au datasource d'une fenêtre</returns>
        public DbRecord(string recordid, DataSet existingDS = null, string dbID = "2", int userID = 0, DataSet DataSetOfNonEditableDataTables = null)
        {
            // Must be set before the loop, because the WHERE clause of every generated select is
            // built from this property.
            RecordID = recordid;

            // The metadata query runs on the same SQL helper object that is reused below for the
            // per-table zone queries and the relation query, so its CommandText is overwritten
            // each time.
            SQL sql = new SQL("AlphaII");
            sql.CommandText = @"select dbTableID,dbTableName,dbTableIDField,dbTableRang,dbTableSupOrderField,dbTableFinalField
                from dbTable where dbTableDb=" + Convert.ToInt32(dbID);

            //Permet de gérer les relations. Doit être appelé après "Fill" si les deux colonnes sont remplies en même temps
            Dictionary<string[], object> RelationToSet = new Dictionary<string[], object>();

            // One row per table configured for this dbID; each row yields one adapter keyed by its
            // dbTableName.
            DataTable dt = sql.GetDataTable();

            // Takes the first table flagged dbTableFinalField=1; its name becomes the suffix of
            // foreign-key ID columns in other tables. If no row carries the flag, Select returns
            // an empty array and the indexing throws.
            string finaltable = dt.Select("dbTableFinalField=1")[0]["dbTableName"].ToString();

            // Each pass builds the pieces of four commands in parallel: the select list, the FROM
            // with joins, the WHERE and ORDER BY, the insert columns and values, the delete
            // condition, and the update SET part (UpdateCommand1) and WHERE part (UpdateCommand2).
            foreach (DataRow dtRow in dt.Rows)
            {
                // This adapter receives all four commands and is stored under the table name at
                // the end of the pass.
                SqlDataAdapter da = new SqlDataAdapter();

                //Parameters
                List<SqlParameter> ParametersForInsert = new List<SqlParameter>();
                // Parameters for the delete WHERE clause, matched to row values by SourceColumn
                // and SourceVersion.
                List<SqlParameter> ParametersForDelete = new List<SqlParameter>();
                // Parameters for both the SET and WHERE parts of the update, in the order their
                // placeholders are appended.
                List<SqlParameter> ParametersForUpdate = new List<SqlParameter>();

                //Utiliser un stringbuilder au lieu d'une string recalcule tout à chaque ajout. Avec le stringbuilder, on modifie directement le "until" caractère sans recalculer
                StringBuilder SelectCommand = new StringBuilder("");

                StringBuilder From = new StringBuilder("");
                StringBuilder WhereRecordID = new StringBuilder("");
                StringBuilder OrderBy = new StringBuilder("");

                StringBuilder InsertCommandColumns = new StringBuilder("");
                StringBuilder InsertCommandValues = new StringBuilder("");

                StringBuilder DeleteCommand = new StringBuilder("");

                // UpdateCommand is never appended to; the final update text is joined from
                // UpdateCommand1 and UpdateCommand2.
                StringBuilder UpdateCommand = new StringBuilder("");
                StringBuilder UpdateCommand1 = new StringBuilder("");
                StringBuilder UpdateCommand2 = new StringBuilder("");

                // Joins to referenced tables are appended to this same builder as zones are read.
                From.Append(" from " + dtRow["dbTableName"].ToString());

                SelectCommand.Append("select ");

                string tablenameID = "";
                // Picks the key column: the explicit dbTableIDField if set, else finaltable+"ID"
                // for the final table, else table+"ID"+finaltable. For example a non-final table
                // "T" with final table "F" gets "TIDF".
                if (dtRow["dbTableIDField"].ToString().Length > 0) { tablenameID = dtRow["dbTableIDField"].ToString(); }
                else { if (dtRow["dbTableFinalField"].ToString() == "1") { tablenameID = finaltable + "ID"; } else { tablenameID = dtRow["dbTableName"].ToString() + "ID" + finaltable; } }
                // The key column's default becomes the record ID, so rows added in memory are
                // attached to the root record. Convert.ToInt32 throws here if recordid is not an
                // integer. A new array is used as the key each time, and arrays compare by
                // reference, so keys never collide in RelationToSet.
                RelationToSet.Add(new[] { dtRow["dbTableName"].ToString(), tablenameID }, Convert.ToInt32(recordid));

                SelectCommand.Append(tablenameID);

                InsertCommandColumns.Append(tablenameID);
                InsertCommandValues.Append("@" + tablenameID);
                // The key is inserted from the row's current value.
                ParametersForInsert.Add(NewSqlParameter(tablenameID, SqlDbType.Int));

                // Update and delete locate the row by the current key value, which the record ID
                // default keeps constant.
                UpdateCommand2.Append(tablenameID + "=@" + tablenameID);
                ParametersForUpdate.Add(NewSqlParameter(tablenameID, SqlDbType.Int));

                DeleteCommand.Append(tablenameID + "=@" + tablenameID);
                ParametersForDelete.Add(NewSqlParameter(tablenameID, SqlDbType.Int));

                // Every table is restricted to rows whose key column equals the record ID, so the
                // dataset holds only the rows tied to that record.
                WhereRecordID.Append(" where " + tablenameID + "=" + RecordID);

                OrderBy.Append(" order by " + tablenameID);

                // When a rank column is set, it becomes part of the row identity alongside the key
                // and also the first sort column.
                if (dtRow["dbTableRang"].ToString().Length > 0)
                {
                    SelectCommand.Append("," + dtRow["dbTableRang"].ToString());
                    OrderBy.Append("," + dtRow["dbTableRang"].ToString());

                    InsertCommandColumns.Append("," + dtRow["dbTableRang"].ToString());
                    InsertCommandValues.Append(",@" + dtRow["dbTableRang"].ToString());
                    ParametersForInsert.Add(NewSqlParameter(dtRow["dbTableRang"].ToString(), SqlDbType.Int));

                    // Delete matches the rank on its Original version, so a row still resolves to
                    // its database row even after its rank was changed in memory.
                    DeleteCommand.Append(" and " + dtRow["dbTableRang"].ToString() + "=@old" + dtRow["dbTableRang"].ToString());
                    ParametersForDelete.Add(NewSqlParameter(dtRow["dbTableRang"].ToString(), "@old" + dtRow["dbTableRang"].ToString(), DataRowVersion.Original, SqlDbType.Int));

                    // The rank is the first assignment in SET, which is why later assignments add
                    // a comma only if UpdateCommand1 is already non-empty.
                    UpdateCommand1.Append(dtRow["dbTableRang"].ToString() + "=@" + dtRow["dbTableRang"].ToString());
                    ParametersForUpdate.Add(NewSqlParameter(dtRow["dbTableRang"].ToString(), SqlDbType.Int));

                    // The WHERE clause uses the old rank while SET writes the new one; this lets
                    // an update reorder a row.
                    UpdateCommand2.Append(" and " + dtRow["dbTableRang"].ToString() + "=@old" + dtRow["dbTableRang"].ToString());
                    ParametersForUpdate.Add(NewSqlParameter(dtRow["dbTableRang"].ToString(), "@old" + dtRow["dbTableRang"].ToString(), DataRowVersion.Original, SqlDbType.Int));

                    // New rows default to rank 0.
                    RelationToSet.Add(new[] { dtRow["dbTableName"].ToString(), dtRow["dbTableRang"].ToString() }, 0);
                }

                //cas spécial de xrPro
                if (dtRow["dbTableName"].ToString() == "xrPro")
                {
                    // Visuel is a computed column that is only selected, never inserted or
                    // updated. xrProTexte is inserted and matched on its old value, but it is not
                    // in SET, so an update never changes it.
                    SelectCommand.Append(",pgProTexte + ' (' + xrProTexte + ')' as Visuel,xrProTexte");
                    InsertCommandColumns.Append(",xrProTexte");
                    InsertCommandValues.Append(",@xrProTexte");
                    ParametersForInsert.Add(NewSqlParameter("xrProTexte", SqlDbType.NVarChar));

                    DeleteCommand.Append(" and xrProTexte=@oldxrProTexte");
                    ParametersForDelete.Add(NewSqlParameter("xrProTexte", "@oldxrProTexte", DataRowVersion.Original, SqlDbType.NVarChar));

                    UpdateCommand2.Append(" and xrProTexte=@oldxrProTexte");
                    ParametersForUpdate.Add(NewSqlParameter("xrProTexte", "@oldxrProTexte", DataRowVersion.Original, SqlDbType.NVarChar));
                }
                //Cas spécial du visuel de xtDif, qui affiche stOrgNom
                if (dtRow["dbTableName"].ToString() == "xtDif")
                {
                    // Select-only display column for xtDif.
                    SelectCommand.Append(",stOrgNom as Visuel");
                }
                if (dtRow["dbTableName"].ToString() == "xtVil")
                {
                    // Select-only display column for xtVil, built from two columns of the joined
                    // tables.
                    SelectCommand.Append(",pgVilNomFr + ' (' + pgPayPfx + ')' as Visuel");
                }

                // Extra ordering columns are appended after the key and rank; they may carry "
                // desc".
                if (dtRow["dbTableSupOrderField"].ToString().Length > 0)
                {
                    OrderBy.Append("," + dtRow["dbTableSupOrderField"].ToString());
                }

                // Zones are the columns of this table. The join to INFORMATION_SCHEMA.COLUMNS is
                // on column name alone, and DATA_TYPE is taken from whichever table has a column
                // of that name (tables starting with 'opc' excluded); DISTINCT collapses
                // duplicates of the same type. The order by dbZoneOrderIndbField fixes the order
                // of columns and parameters.
                sql.CommandText = @"select distinct dbZoneName,dbZoneTableName,dbZoneIDdbTable,dbZoneName2, 
                    dbZoneCrossName,dbZoneBoolIsEditable,dbZoneOrderInComboBox,dbZoneDelOrUpdUseful,
                    dbZoneSupZonesInSelect, dbZoneDefaultValue,DATA_TYPE as dbtype,dbZoneOrderIndbField
                    from dbZone inner join INFORMATION_SCHEMA.COLUMNS
                    on dbZone.dbZoneName=COLUMN_NAME
                    where TABLE_NAME not like 'opc%' and dbZoneIDdbTable=" + dtRow["dbTableId"].ToString() + " order by dbZoneOrderIndbField";
                DataTable ZonesForTable = sql.GetDataTable();

                // Each zone is either a reference to another table (a cross name or a zone table
                // is set) or a plain column of this table.
                foreach (DataRow drZone in ZonesForTable.Rows)
                {
                    if (drZone["dbZoneCrossName"].ToString().Length > 0 || drZone["dbZoneTableName"].ToString().Length > 0)
                    {
                        //Le nom avec lequel on fera le JOIN entre tables, en tenant comptes des doublons dans le cas des userID
                        string crosszonename = "";
                        // The foreign-key column in this table is the explicit cross name, or
                        // table+"ID"+zoneTable; for example table "T" referencing "R" gives
                        // "TIDR".
                        if (drZone["dbZoneCrossName"].ToString().Length > 0) { crosszonename = drZone["dbZoneCrossName"].ToString(); }
                        else { crosszonename = dtRow["dbTableName"].ToString() + "ID" + drZone["dbZoneTableName"].ToString(); }

                        object defaultvalueforzone = drZone["dbZoneDefaultValue"].ToString();
                        int defaultvalueforzoneint = 0;
                        // A numeric default becomes a boxed int; otherwise, including an empty
                        // string, the string itself is kept as the default.
                        if (Int32.TryParse(defaultvalueforzone.ToString(), out defaultvalueforzoneint))//Ca marche si string vide
                        {
                            defaultvalueforzone = defaultvalueforzoneint;
                        }
                        RelationToSet.Add(new[] { dtRow["dbTableName"].ToString(), crosszonename }, defaultvalueforzone);

                        // Only the first zone that references a given table creates its adapter;
                        // later zones that reference the same table reuse it.
                        if (!SqlDataAdapters.ContainsKey(drZone["dbZoneTableName"].ToString()))
                        {
                            // A non-editable reference table gets its own adapter only when no
                            // preloaded dataset is supplied; otherwise it is expected to come in
                            // through the later Merge.
                            if (drZone["dbZoneBoolIsEditable"].ToString() == "1" || (drZone["dbZoneBoolIsEditable"].ToString() == "0" && DataSetOfNonEditableDataTables==null))
                            {
                                //On ne définit les propriétés du dataadapter que si ses tables ne sont pas déjà chargées en mémoire
                                SqlDataAdapter da2 = new SqlDataAdapter();
                                // The select text for the referenced table comes from the helper,
                                // given the zone row, this table's key, the cross column, the
                                // table name and the record ID.
                                StringBuilder SelectCommandForReference = ExtensionsMethods.GetSelectCommandForReferenceDataTables(drZone, tablenameID, crosszonename, dtRow["dbTableName"].ToString(), RecordID);
                                da2.SelectCommand = new SqlCommand(SelectCommandForReference.ToString(), sql.Connection);

                                // Only editable reference tables get an InsertCommand; these
                                // adapters have no update or delete command.
                                if (drZone["dbZoneBoolIsEditable"].ToString() == "1")
                                {
                                    List<SqlParameter> ParametersForInsert2 = new List<SqlParameter>();

                                    StringBuilder Columns = new StringBuilder("");
                                    StringBuilder Values = new StringBuilder("");

                                    // For example zone table "R" with zone "RNom" and userID 7
                                    // builds insert into R(RID,RIDsuGenCreator,RNom) values
                                    // (@RID,7, @RNom); the creator is written into the SQL text as
                                    // a literal, not as a parameter.
                                    ParametersForInsert2.Add(NewSqlParameter(drZone["dbZoneTableName"].ToString() + "ID", SqlDbType.Int));
                                    Columns.Append(drZone["dbZoneTableName"].ToString() + "ID");
                                    Values.Append("@" + drZone["dbZoneTableName"].ToString() + "ID");

                                    Columns.Append("," + drZone["dbZoneTableName"].ToString() + "IDsuGenCreator");
                                    Values.Append("," + userID.ToString());

                                    Columns.Append("," + drZone["dbZoneName"].ToString());
                                    Values.Append(", @" + drZone["dbZoneName"].ToString());
                                    ParametersForInsert2.Add(NewSqlParameter(drZone["dbZoneName"].ToString(), SqlDbType.NVarChar));

                                    // pgVil rows also carry pgVilIDpgPay, which is also set on the
                                    // placeholder rows added further down for spNom.
                                    if (drZone["dbZoneTableName"].ToString() == "pgVil")
                                    {
                                        Columns.Append(",pgVilIDpgPay");
                                        Values.Append(", @pgVilIDpgPay");
                                        ParametersForInsert2.Add(NewSqlParameter("pgVilIDpgPay", SqlDbType.Int));
                                    }

                                    //Pour les combined choice lists
                                    if (drZone["dbZoneName2"].ToString().Length > 0)
                                    {
                                        Columns.Append("," + drZone["dbZoneName2"].ToString());
                                        Values.Append(", @" + drZone["dbZoneName2"].ToString());
                                        ParametersForInsert2.Add(NewSqlParameter(drZone["dbZoneName2"].ToString(), SqlDbType.NVarChar));

                                        //Cas particuliers paramétrés dans le code
                                        if (drZone["dbZoneTableName"].ToString() == "spNom")
                                        {
                                            Columns.Append(", spNomIDpgPay,spNomDateNaissance,spNomDateDeces");
                                            Values.Append(",@spNomIDpgPay,@spNomDateNaissance,@spNomDateDeces");
                                            ParametersForInsert2.Add(NewSqlParameter("spNomIDpgPay", SqlDbType.Int));
                                            ParametersForInsert2.Add(NewSqlParameter("spNomDateNaissance", SqlDbType.NVarChar));
                                            ParametersForInsert2.Add(NewSqlParameter("spNomDateDeces", SqlDbType.NVarChar));
                                        }
                                        if (drZone["dbZoneTableName"].ToString() == "exPos")
                                        {
                                            Columns.Append(",exPosLieu");
                                            Values.Append(",@exPosLieu");
                                            ParametersForInsert2.Add(NewSqlParameter("exPosLieu", SqlDbType.Int));
                                        }
                                    }
                                    da2.InsertCommand = new SqlCommand("insert into " + drZone["dbZoneTableName"].ToString() + "(" + Columns.ToString() + ") values (" + Values.ToString() + ")", sql.Connection);
                                    foreach (SqlParameter sqlp in ParametersForInsert2)
                                    {
                                        da2.InsertCommand.Parameters.Add(sqlp);
                                    }
                                }
                                // Registered under the referenced table's name, so Fill later
                                // loads it as its own DataTable.
                                SqlDataAdapters.Add(drZone["dbZoneTableName"].ToString(), da2);
                            }
                        }

                        // An inner join on zoneTable.zoneTableID, so rows of this table whose
                        // reference has no match are left out of the select.
                        From.Append(" inner join " + drZone["dbZoneTableName"].ToString() + " on " + dtRow["dbTableName"].ToString() + "." + crosszonename + "=" + drZone["dbZoneTableName"].ToString() + "." + drZone["dbZoneTableName"].ToString() + "ID");
                        OrderBy.Append("," + drZone["dbZoneName"].ToString());
                        // For xtVil, pgPay is joined for each reference zone so that the Visuel
                        // expression can use pgPayPfx.
                        if (dtRow["dbTableName"].ToString() == "xtVil")
                        {
                            From.Append(" inner join pgPay on pgVil.pgVilIDpgPay=pgPay.pgPayID");
                        }


                        if (drZone["dbZoneName2"].ToString().Length > 0) { OrderBy.Append("," + drZone["dbZoneName2"].ToString()); }

                        // The foreign-key column is selected, inserted and updated from the row's
                        // current value. Its type is looked up by NewSqlParameter because no type
                        // is given.
                        SelectCommand.Append("," + crosszonename);

                        InsertCommandColumns.Append("," + crosszonename);
                        InsertCommandValues.Append(",@" + crosszonename);
                        ParametersForInsert.Add(NewSqlParameter(crosszonename));

                        if (UpdateCommand1.Length > 0) { UpdateCommand1.Append(","); }
                        UpdateCommand1.Append(crosszonename + "=@" + crosszonename);
                        ParametersForUpdate.Add(NewSqlParameter(crosszonename));

                        // When flagged, the column also becomes part of the delete and update
                        // match; update compares it by its Original value.
                        if (drZone["dbZoneDelOrUpdUseful"].ToString() == "1")
                        {
                            DeleteCommand.Append(" and " + crosszonename + "=@" + crosszonename);
                            // Explicit Variant still triggers the INFORMATION_SCHEMA lookup, so
                            // the parameter ends up with the column's real type.
                            ParametersForDelete.Add(NewSqlParameter(crosszonename, SqlDbType.Variant));

                            UpdateCommand2.Append(" and " + crosszonename + "=@old" + crosszonename);
                            ParametersForUpdate.Add(NewSqlParameter(crosszonename, "@old" + crosszonename, DataRowVersion.Original, SqlDbType.Variant));
                        }
                    }
                    else
                    {
                        //cas non lié à une table
                        string newcolumn = drZone["dbZoneName"].ToString();
                        // A plain column is selected and written back the same way as a cross
                        // column, but it adds no join.
                        SelectCommand.Append("," + newcolumn);

                        InsertCommandColumns.Append("," + newcolumn);
                        InsertCommandValues.Append(",@" + newcolumn);
                        ParametersForInsert.Add(NewSqlParameter(newcolumn));

                        if (UpdateCommand1.Length > 0) { UpdateCommand1.Append(","); }
                        UpdateCommand1.Append(newcolumn + "=@" + newcolumn);
                        ParametersForUpdate.Add(NewSqlParameter(newcolumn));

                        if (drZone["dbZoneDelOrUpdUseful"].ToString() == "1")
                        {
                            DeleteCommand.Append(" and " + newcolumn + "=@" + newcolumn);
                            ParametersForDelete.Add(NewSqlParameter(drZone["dbZoneName"].ToString(), SqlDbType.Variant));

                            UpdateCommand2.Append(" and " + newcolumn + "=@old" + newcolumn);
                            ParametersForUpdate.Add(NewSqlParameter(newcolumn, "@old" + newcolumn, DataRowVersion.Original, SqlDbType.Variant));
                        }

                        // Defaults for plain columns: text is kept as a string, even when empty;
                        // for any type whose name contains "int" (int, bigint, smallint, tinyint)
                        // it becomes an int, and an empty value becomes null, meaning no default.
                        object defaultvalueforzone = drZone["dbZoneDefaultValue"].ToString();
                        //Gestion des ints
                        if (drZone["dbtype"].ToString().Contains("int"))
                        {
                            int defaultvalueforzoneint = 0;
                            if (defaultvalueforzone.ToString().Length > 0)
                            {
                                // A non-numeric text default on an int column is left as a string
                                // and may later fail to apply; that failure is recorded rather
                                // than thrown.
                                if (Int32.TryParse(defaultvalueforzone.ToString(), out defaultvalueforzoneint))
                                {
                                    defaultvalueforzone = defaultvalueforzoneint;
                                }
                            }
                            else { defaultvalueforzone = null; }

                            // These three columns always default to today's date parts, taken when
                            // the constructor runs and overriding the configured value.
                            if (newcolumn == "xdAssAnnee") { defaultvalueforzone = System.DateTime.Now.Year; }
                            if (newcolumn == "xdAssMois") { defaultvalueforzone = System.DateTime.Now.Month; }
                            if (newcolumn == "xdAssJour") { defaultvalueforzone = System.DateTime.Now.Day; }
                        }
                        // A null default is skipped, so such a column keeps the DataTable's own
                        // default.
                        if (defaultvalueforzone != null)
                        {       //Default value doit être spécifié en cas de bool ou de int
                            RelationToSet.Add(new[] { dtRow["dbTableName"].ToString(), newcolumn }, defaultvalueforzone);
                        }
                    }
                }

                //Dans les autres cas (par ex. stOrg) c'est déjà défini
                if (dtRow["dbTableSupOrderField"].ToString().Length > 0)
                {
                    // Sort fields that are missing from the select list are added to it. For
                    // example "aNom desc,aPrenom" becomes aNom and aPrenom. The check is a
                    // substring test on the whole select text, so a field whose name appears
                    // inside another column name is not added. Spaces after commas are not
                    // trimmed.
                    string OrderFieldsWithNoDesc = dtRow["dbTableSupOrderField"].ToString().Replace(" desc", "");
                    string[] arrOrderFieldsWithNoDesc = OrderFieldsWithNoDesc.Split(',');
                    foreach (string str in arrOrderFieldsWithNoDesc)
                    {
                        if (!SelectCommand.ToString().Contains(str))
                        {
                            SelectCommand.Append("," + str);
                        }
                    }
                }

                // Final tables are selected without the ORDER BY; every other table gets it.
                string commandfinal = "";
                //Pour les tables qui ne sont PAS des subset
                if (dtRow["dbTableFinalField"].ToString() == "1")
                {
                    // For stOrg a constant column tri is added, 0 for the record's own row and 1
                    // for rows linked through xoInc. The union is then sorted by tri, so the
                    // record's own row comes first.
                    commandfinal = SelectCommand.ToString();
                    //Dans le cas de stOrg, on rajoute les enregistrements de xoInc (cas des corporate images)
                    if (dtRow["dbTableName"].ToString() == "stOrg") { commandfinal += ",0 as tri "; }
                    commandfinal += From.ToString() + WhereRecordID.ToString();
                    if (dtRow["dbTableName"].ToString() == "stOrg")
                    {
                        commandfinal = commandfinal + @" union " + SelectCommand.ToString() + @",1 as tri from stOrg 
                            inner join xoInc on stOrg.stOrgID=xoInc.xoIncIDstOrg2
                            and xoIncIDstOrg=" + RecordID + " order by tri";
                    }
                }
                else
                {
                    // Non-final tables use the full ORDER BY: key, rank, each referenced display
                    // column, then the extra sort fields.
                    commandfinal = SelectCommand.ToString() + From.ToString() + WhereRecordID.ToString() + OrderBy.ToString();
                }

                //Cas particulier de xdCle
                if (dtRow["dbTableName"].ToString() == "xdCle")
                {
                    // xdCle rows point either to sdCle or to spNom according to xdCleRefTable. The
                    // two are unioned into one shape, and the constant columns tablenameID and
                    // display name the key and label fields of the row's source, so one table can
                    // feed both kinds of combo.
                    da.SelectCommand = new SqlCommand(@"select xdCle.xdCleIDsdDpt,xdCle.xdCleRang,xdCle.xdCleNiveau,xdCle.xdCleIDrefTable,
                    xdCleRefTable, 'sdCleID' as tablenameID, 'sdCleTexteCle' as display, sdCle.sdCleTexteCle as texte
                    from xdCle inner join sdCle on xdCle.xdCleIDrefTable=sdCle.sdCleID and xdCleRefTable='sdCle'
                    where xdCleIDsdDpt=" + RecordID + @" union
                    select xdCle.xdCleIDsdDpt,xdCle.xdCleRang,xdCle.xdCleNiveau,xdCle.xdCleIDrefTable,
                    xdCleRefTable, 'spNomID' as tablenameID, 'Visuel' as display, spNom.spNomNomFamille + ' ' + spNomPrenoms as texte
                    from xdCle inner join spNom on xdCle.xdCleIDrefTable=spNom.spNomID and xdCleRefTable='spNom'
                    where xdCleIDsdDpt=" + RecordID + @" order by xdCleRang,xdCleNiveau, texte", sql.Connection);

                    //Pour avoir une valeur par défaut dans les combos, puisqu'autrement on ne peut pas savoir s'il s'agit d'un spNom ou d'un sdCle
                    //ex quelqu'un qui aurait 3 départements (sdCle) qui lui seraient associés puis aurait des enfants (spNom), ce qui écraserait le sdCle. Donc spécifier par défaut "sdCle"
                    RelationToSet.Add(new[] { "xdCle", "xdCleRefTable" }, "sdCle");

                    // New xdCle rows default to the sdCle key and label column names, matching the
                    // xdCleRefTable default.
                    RelationToSet.Add(new[] { "xdCle", "tablenameID" }, "sdCleID");
                    RelationToSet.Add(new[] { "xdCle", "display" }, "sdCleTexteCle");

                    // xdCleRefTable is not in the generated select list, so it is added here to
                    // insert, delete and update so that the row's source is written and matched.
                    InsertCommandColumns.Append(",xdCleRefTable");
                    InsertCommandValues.Append(",@xdCleRefTable");
                    ParametersForInsert.Add(NewSqlParameter("xdCleRefTable", SqlDbType.NVarChar));

                    DeleteCommand.Append(" and xdCleRefTable=@oldxdCleRefTable");
                    ParametersForDelete.Add(NewSqlParameter("xdCleRefTable", "@oldxdCleRefTable", DataRowVersion.Original, SqlDbType.NVarChar));

                    UpdateCommand1.Append(",xdCleRefTable=@xdCleRefTable");
                    ParametersForUpdate.Add(NewSqlParameter("xdCleRefTable", SqlDbType.NVarChar));

                    UpdateCommand2.Append(" and xdCleRefTable=@oldxdCleRefTable");
                    ParametersForUpdate.Add(NewSqlParameter("xdCleRefTable", "@oldxdCleRefTable", DataRowVersion.Original, SqlDbType.NVarChar));
                }
                else { da.SelectCommand = new SqlCommand(commandfinal, sql.Connection); }

                // For example "insert into T(TIDF,TRang,...) values (@TIDF,@TRang,...)"; the
                // parameters are added in the same order as the placeholders.
                da.InsertCommand = new SqlCommand("insert into " + dtRow["dbTableName"].ToString() + "(" + InsertCommandColumns + ") values (" + InsertCommandValues + ")", sql.Connection);
                foreach (SqlParameter sqlp in ParametersForInsert)
                {
                    da.InsertCommand.Parameters.Add(sqlp);
                }

                // For example "delete from T where TIDF=@TIDF and TRang=@oldTRang", plus any
                // flagged zone columns.
                da.DeleteCommand = new SqlCommand("delete from " + dtRow["dbTableName"].ToString() + " where " + DeleteCommand, sql.Connection);
                foreach (SqlParameter sqlp in ParametersForDelete)
                {
                    da.DeleteCommand.Parameters.Add(sqlp);
                }
                // For example "update T set TRang=@TRang,X=@X where TIDF=@TIDF and
                // TRang=@oldTRang"; SET uses Current values and the "@old" names use Original
                // values.
                da.UpdateCommand = new SqlCommand("update " + dtRow["dbTableName"].ToString() + " set " + UpdateCommand1 + " where " + UpdateCommand2, sql.Connection);
                foreach (SqlParameter sqlp in ParametersForUpdate)
                {
                    da.UpdateCommand.Parameters.Add(sqlp);
                }
                // Dictionary.Add throws on an existing key, so a configured table's name must not
                // already be registered as a reference table by an earlier zone.
                SqlDataAdapters.Add(dtRow["dbTableName"].ToString(), da);
            }

            // Si pas de dataset existant à utiliser, le créer
            if (existingDS == null)
            {
                //Il faut d'abord calculer pi remplir les tables parentes(+ haut niveau) puis enchainer jusqu'au plus bas niveau
                foreach (KeyValuePair<string, SqlDataAdapter> kv in SqlDataAdapters)
                {
                    // A failing Fill is recorded against its adapter and the loop goes on. The
                    // RowUpdated handler is attached only after a successful Fill, so an adapter
                    // that failed never triggers synchronization.
                    try
                    {
                        //Tant pis si on a un problème par ici, essayer de continuer dans le catch 
                        kv.Value.Fill(ds, kv.Key);

                        // Runs after each row an adapter saves. It turns the executed command into
                        // a standalone script: each parameter is declared and assigned, then the
                        // command text follows, and the script is handed to SynchronizeDataBases.
                        kv.Value.RowUpdated += (object sender, SqlRowUpdatedEventArgs e) =>
                        {
                            if (SyncActivated)
                            {
                                StringBuilder CommandString = new StringBuilder("");
                                if (e.Command != null)
                                {
                                    // Parameters whose DbType name starts with "String" are
                                    // declared nvarchar(max); every other type is declared int.
                                    foreach (SqlParameter par in e.Command.Parameters)
                                    {
                                        CommandString.Append("declare " + par.ParameterName);
                                        //anticiper future variable sqldbtype.variant, pour l'instant nvarchr ou int seulement 
                                        if (par.DbType.ToString().StartsWith("String")) { CommandString.Append(" nvarchar(max)"); }
                                        else { CommandString.Append(" int"); }

                                        // A DBNull value leaves the variable declared but
                                        // unassigned, so in the script it stays NULL.
                                        if (par.Value != DBNull.Value)
                                        {
                                            // Quotes are doubled so that the value stays one
                                            // literal. For example the text l'a becomes declare @p
                                            // nvarchar(max)='l''a';--String.
                                            if (par.DbType.ToString().StartsWith("String")) { CommandString.Append("='" + par.Value.ToString().Replace("'", "''") + "'"); }
                                            else { CommandString.Append("=" + par.Value.ToString()); }
                                        }
                                        CommandString.Append(";--" + par.DbType.ToString() + Environment.NewLine); //Des fois le paramètre value contient un point virgule
                                    }
                                    CommandString.Append(e.Command.CommandText + Environment.NewLine);
                                }
                                // One new thread per saved row runs the synchronization, so the
                                // adapter's Update does not wait for it. The script is built fully
                                // before the thread starts. When e.Command is null, an empty
                                // script is still sent.
                                Thread t = new Thread(() =>
                                {
                                    ExtensionsMethods.SynchronizeDataBases(CommandString.ToString(), true);//Pour éviter un deadlock
                                });
                                t.Start();
                            }
                        };
                    }
                    catch (Exception exception) { SqlDataAdaptersExceptions.Add(kv.Value, exception); }


                }

                //On ajoute les DataSets non-éditabes avant la définition des relations
                if (DataSetOfNonEditableDataTables != null) { ds.Merge(DataSetOfNonEditableDataTables); }

                #region Définition des relations dans dataset

                //Dans le dataset, la relation est stockée au sein du dataset ("fake" virtual tables/dataviews). 

                // Définir les relations dans le dataset, pour les récursivités sur champs différents du cas "table.tableid=parenttable.parenttableid"
                sql.CommandText = @"select dbZoneTableName, dbZoneCrossName, a.dbTableName,dbZoneName,dbZoneName2,dbZoneBoolIsEditable, b.dbTableName as SubsetParent
                from dbZone 
                inner join dbTable as a on dbZone.dbZoneIDdbTable=a.dbTableID 
				left join dbTable as b on a.dbTableIsSubTableOF=b.dbTableID
                where LEN(dbzonetablename)>0  and a.dbTableDb=" + Convert.ToInt32(dbID) + "";
                // One row per reference zone across all tables of this dbID, with the subset
                // parent table when the zone's table is a subset of another.
                DataTable CrossLinkTables = sql.GetDataTable();
                foreach (DataRow CrossTable in CrossLinkTables.Rows)
                {
                    string CrossTableName = "";

                    // Same cross-column naming rule as in the zone loop, so relations use the
                    // columns that were selected.
                    if (CrossTable["dbZoneCrossName"].ToString().Length > 0) { CrossTableName = CrossTable["dbZoneCrossName"].ToString(); }
                    else { CrossTableName = CrossTable["dbTableName"].ToString() + "ID" + CrossTable["dbZoneTableName"].ToString(); }

                    // insertion d'un enregistrement vide basé sur le scheme, pour les tables éditables
                    try
                    {
                        // An editable reference table gets one placeholder row with ID -1, added
                        // once even when several zones reference it. A missing table makes
                        // ds.Tables return null, and the exception is recorded.
                        if (CrossTable["dbZoneBoolIsEditable"].ToString() == "1" && ds.Tables[CrossTable["dbZoneTableName"].ToString()].Select(CrossTable["dbZoneTableName"].ToString() + "ID=-1").Count() == 0)
                        {
                            DataRow dr = ds.Tables[CrossTable["dbZoneTableName"].ToString()].NewRow();
                            dr[CrossTable["dbZoneTableName"].ToString() + "ID"] = -1;
                            // The creator is the current userID; the display fields are empty
                            // strings so that bound controls show a blank entry.
                            dr[CrossTable["dbZoneTableName"].ToString() + "IDsuGenCreator"] = userID;	//création d'un enregistrement vide -1 (attention aux FKs padée, la 0 existe pas en général)
                            dr[CrossTable["dbZoneName"].ToString()] = "";
                            if (CrossTable["dbZoneName2"].ToString().Length > 0) { dr[CrossTable["dbZoneName2"].ToString()] = ""; }
                            if (CrossTable["dbZoneTableName"].ToString() == "spNom")
                            {
                                // spNom placeholders also need their extra columns filled; the
                                // country reference is set to 1.
                                dr["spNomIDpgPay"] = 1;
                                dr["spNomDateNaissance"] = "";
                                dr["spNomDateDeces"] = "";
                            }
                            ds.Tables[CrossTable["dbZoneTableName"].ToString()].Rows.Add(dr);
                        }
                    }
                    catch (Exception exception) { DataRelationExceptions.Add(CrossTable["dbZoneTableName"].ToString() + CrossTable["dbTableName"].ToString(), exception); }


                    // No relation is added when the zone's table is xdCle or when the referenced
                    // table is stOrg, suGen or pgPro.
                    if (CrossTable["dbTableName"].ToString() != "xdCle" && CrossTable["dbZoneTableName"].ToString() != "stOrg" && CrossTable["dbZoneTableName"].ToString() != "suGen" && CrossTable["dbZoneTableName"].ToString() != "pgPro")//suGen pas nécessaire car seulement FK2
                    {
                        //Pour l'instant les métadonnées sont multiples on utilise donc pas de relations en DB-FK mais de simples relations en mémoire dans le dataset, non-bloquantes si valeur non existante dans FK
                        try
                        {
                            // Parent is referenceTable.referenceTableID and child is
                            // table.crossColumn, named "dr"+referenceTable. A second zone that
                            // references the same table reuses that name, so
                            // DataRelationCollection throws; this and missing columns are
                            // recorded, not rethrown.
                            ds.Relations.Add("dr" + CrossTable["dbZoneTableName"].ToString(), ds.Tables[CrossTable["dbZoneTableName"].ToString()].Columns[CrossTable["dbZoneTableName"].ToString() + "ID"], ds.Tables[CrossTable["dbTableName"].ToString()].Columns[CrossTableName]);
                        }
                        catch (Exception exception) { DataRelationExceptions.Add(CrossTable["dbZoneTableName"].ToString() + "ID => " + CrossTable["dbTableName"].ToString() + "." + CrossTableName, exception); }
                    }

                    // For a subset table, a two-column foreign key ties its rows to the parent's
                    // key and rank.
                    if (CrossTable["SubsetParent"].ToString().Length > 0)
                    {
                        // This reassignment is not reset, so every later row in the loop also uses
                        // "srGen" as the suffix.
                        if (CrossTable["SubsetParent"].ToString() == "srInv") { finaltable = "srGen"; }

                        try
                        {
                            // For example parent "P", final "F" and child "C" link P.PIDF and
                            // P.PRang to C.CIDF and C.CRgP.
                            ForeignKeyConstraint foreignKeyConstraint = new ForeignKeyConstraint(
                                "fk" + CrossTable["dbTableName"].ToString(),
                                new DataColumn[]{
                            ds.Tables[CrossTable["SubsetParent"].ToString()].Columns[CrossTable["SubsetParent"].ToString() + "ID" + finaltable],
                            ds.Tables[CrossTable["SubsetParent"].ToString()].Columns[CrossTable["SubsetParent"].ToString() + "Rang"]},
                                new DataColumn[]{
                            ds.Tables[CrossTable["dbTableName"].ToString()].Columns[CrossTable["dbTableName"].ToString() + "ID" + finaltable],
                            ds.Tables[CrossTable["dbTableName"].ToString()].Columns[CrossTable["dbTableName"].ToString() + "Rg" + CrossTable["SubsetParent"].ToString()]});
                            // With cascade rules, deleting a parent row or changing its key or
                            // rank in memory removes or updates the matching subset rows.
                            foreignKeyConstraint.DeleteRule = Rule.Cascade;
                            foreignKeyConstraint.UpdateRule = Rule.Cascade;
                            ds.Tables[CrossTable["dbTableName"].ToString()].Constraints.Add(foreignKeyConstraint);
                        }
                        catch (Exception exception) { DataRelationExceptions.Add(CrossTable["dbTableName"].ToString(), exception); }
                    }
                }

                #endregion

                //Défini les defaultvalue post-fill, sinon sans effet mais exceptions
                foreach (KeyValuePair<string[], object> kvPair in RelationToSet)
                {
                    // Applied last, once the tables and columns exist. A missing table or column,
                    // or a value the column cannot take, is recorded under "DefaultValue
                    // :table-column".
                    try { ds.Tables[kvPair.Key[0]].Columns[kvPair.Key[1]].DefaultValue = kvPair.Value; }
                    catch (Exception e) { DataRelationExceptions.Add("DefaultValue :" + kvPair.Key[0] + "-" + kvPair.Key[1], e); }
                }
            }
            else
            {
                // The adapters built above are kept, but nothing is filled or hooked: no
                // RowUpdated handler, relations or defaults are added to the existing DataSet.
                ds = existingDS;
            }
        }

        /// <summary>
        /// Permet de récupérer l'objet SqlParameter défini au sein de la configuration du dataset
        /// </summary>
        /// <param name="sourcecolumn">Champ de la BD ciblé</param>
        /// <returns></returns>
        public SqlParameter NewSqlParameter(string sourcecolumn)
        {
            // Untyped form: the type is resolved from the database.
            return NewSqlParameter(sourcecolumn, null, DataRowVersion.Current, SqlDbType.Variant);
        }

        /// <summary>
        /// Typed form: no lookup; the parameter is named "@"+column and bound to the Current value.
        /// </summary>
        public SqlParameter NewSqlParameter(string sourcecolumn, SqlDbType dbtype)
        {
            return NewSqlParameter(sourcecolumn, null, DataRowVersion.Current, dbtype);
        }

        public SqlParameter NewSqlParameter(string sourcecolumn, string parametername = null, DataRowVersion sourceversion = DataRowVersion.Current, SqlDbType dbtype = SqlDbType.Variant)
        {
            //Yes for some reason AddWithValue() doesn't accept variant type parameter so we have to create one variant parameter
            if (parametername == null) { parametername = "@" + sourcecolumn; }
            // Variant is replaced by the column's type from INFORMATION_SCHEMA, looked up by
            // column name alone. Each such call runs one query. If no column has this name,
            // Rows[0] throws.
            if (dbtype == SqlDbType.Variant)
            {
                SQL sql = new SQL("AlphaII");
                sql.CommandText = "select DATA_TYPE as dbtype from INFORMATION_SCHEMA.COLUMNS where COLUMN_NAME='" + (sourcecolumn ?? "").Replace("'", "''") + "'";
                string sqlstring = sql.GetDataTable().Rows[0]["dbtype"].ToString();
                // The enum converter for SqlDbType parses the DATA_TYPE text case-insensitively,
                // for example "nvarchar" to NVarChar and "int" to Int.
                TypeConverter tc = TypeDescriptor.GetConverter(SqlDbType.BigInt);
                dbtype = (SqlDbType)tc.ConvertFromString(sqlstring);
            }
            // The type is set on the parameter itself; its Value is filled later by the adapter
            // from the bound column.
            return new SqlParameter(parametername, dbtype) { SourceColumn = sourcecolumn, SourceVersion = sourceversion };
        }
    }

    /// <summary>
    /// Fonctions d'assistance à l'encodage des champs Dublin Core
    /// </summary>
    public static class Encodage
    {
        public static Dictionary<string, DublinCore> DCFields()
        {
            // Builds a new dictionary on each call, mapping 16 field labels to four DublinCore
            // groups; the keys are the exact label strings, accents and parentheses included.
            return new Dictionary<string, DublinCore>()
            {
                { "Cote",  DublinCore.Instanciation },
                { "Support",  DublinCore.Instanciation },
                { "Date",  DublinCore.Instanciation },
                { "Format (collation)",  DublinCore.Instanciation },
                { "Langues", DublinCore.Instanciation },

                { "Titre", DublinCore.Contenu },
                { "Mots-Clés", DublinCore.Contenu },
                { "Formes d'expression", DublinCore.Contenu },
                { "Notes", DublinCore.Contenu },
                { "Source", DublinCore.Contenu },
                { "Résumé",  DublinCore.Contenu },

                { "Auteurs (mentions de responsabilité)", DublinCore.Propriétés_Intellectuelles},
                { "Editeurs Lieux",  DublinCore.Propriétés_Intellectuelles},
                { "Collections",  DublinCore.Propriétés_Intellectuelles},
                { "Droits", DublinCore.Propriétés_Intellectuelles},

                { "Provenance", DublinCore.AML }
            };
        }

    }
}
