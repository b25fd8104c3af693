/*
 * Gathers, for one record of one database, display values grouped under public field names. It
 * reads metadata tables describing fields, tables and "zones" (columns), builds a SELECT from them
 * for each field and table pair, and runs it against the record id. A single SQL object is reused
 * by resetting CommandText before each query. Rows are flattened to strings and stored in Values,
 * and only fields with at least one non-empty value are stored.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Melvinix
{
	public class PrivateNotice
	{
		/// <summary>
		/// Ids are kept as given; only the normalised copies below go into SQL text.
		/// </summary>
		public string dbrecordID;
		public string dbID;
		public string centralTable;
		/// <summary>
		/// Overwritten for every generated query, so after construction it holds the last one
		/// built, or null if none was.
		/// </summary>
		public string SelectCommand;
		/// <summary>
		/// Keyed by dbFieldNamePublic. Dictionary.Add throws if two kept fields share a public
		/// name.
		/// </summary>
		public Dictionary<string, List<string>> Values = new Dictionary<string, List<string>>(); 
		public PrivateNotice(string recordid, string dbIDParameter)
		{
			
			this.dbrecordID = recordid;
			this.dbID = dbIDParameter;
			long number;
			// A numeric id is rewritten from its parsed value ("0042" becomes "42"); anything else
			// becomes the literal NULL in the query text.
			string dbIDSql = long.TryParse(this.dbID, out number) ? number.ToString() : "NULL";
			string recordIDSql = long.TryParse(this.dbrecordID, out number) ? number.ToString() : "NULL";
			SQL mySQL = new SQL("AlphaII");
			mySQL.CommandText = "select dbTable.dbTableName from dbTable where dbTableDb="+dbIDSql+" and dbTableFinalField=1";
			// Assumes exactly one table is flagged as the final table for this database; with
			// none, Rows[0] throws. A bad database id has none to look for.
			this.centralTable = dbIDSql == "NULL" ? "" : mySQL.GetDataTable().Rows[0]["dbTableName"].ToString();
			// Fields of this database with dbFieldGroup=0 and dbFielddcGroup>0, taken in
			// dbFieldPosition order, which is the order kept fields are added to Values.
			mySQL.CommandText = @"select dbField.dbFieldNamePublic, dbField.dbFieldID from dbField
            where dbFielddb=" + dbIDSql + @" and dbFieldGroup=0 and dbFielddcGroup>0
            order by dbField.dbFieldPosition";
			DataTable dtFields = mySQL.GetDataTable();
			foreach (DataRow rowField in dtFields.Rows)
			{
				// Collects rows from every table linked to this field into one list.
				List<string> listValue = new List<string>();
				mySQL.CommandText = @"select distinct dbTable.dbTableID,dbTable.dbTableName,dbTableRang,dbTableSupOrderField,dbTableIDField
                from dbTable
                inner join dbZone on dbTable.dbTableID=dbZone.dbZoneIDdbTable
                inner join dbField on dbZone.dbZoneIDdbField=dbField.dbFieldID
                where dbField.dbFieldID=" + rowField["dbFieldID"].ToString();
				// Tables reached through the zones of this field; each one yields its own
				// generated query.
				DataTable dtTables = mySQL.GetDataTable();
				foreach (DataRow rowTable in dtTables.Rows)
				{
					StringBuilder sbSelect = new StringBuilder(@"select ");
					StringBuilder sbFrom = new StringBuilder("");
					mySQL.CommandText = @"select dbZone.dbZoneName,dbZone.dbZoneName2,dbZone.dbZoneCrossName,
                    dbZone.dbZoneTableName from dbzone  inner join dbField on dbZone.dbZoneIDdbField=dbField.dbFieldID
                    where dbZone.dbZoneIDdbTable=" + rowTable["dbTableID"] +" and dbZoneIDdbField=" +rowField["dbFieldID"].ToString()+ @" and dbFieldGroup=0 and dbFielddcGroup>0
                    order by dbZoneOrderIndbField";
					DataTable dtZones = mySQL.GetDataTable();
					foreach (DataRow rowZone in dtZones.Rows)
					{
						// A comma goes before every zone but the first. Each zone is aliased
						// zone0, zone1 and so on by its row index.
						if (dtZones.Rows.IndexOf(rowZone) > 0)
							sbSelect.Append(",");
						sbSelect.Append(rowZone["dbZoneName"].ToString());
						if (rowZone["dbZoneName2"].ToString().Length > 0)
							sbSelect.Append(" + ', ' + " + rowZone["dbZoneName2"].ToString());
						sbSelect.Append(" as zone" + dtZones.Rows.IndexOf(rowZone).ToString());
						if (rowZone["dbZoneTableName"].ToString().Length > 0)
						{
							// For table T and zone table Z with no cross name, this builds " inner
							// join Z on T.TIDZ=Z.ZID"; a cross name replaces TIDZ.
							sbFrom.Append(" inner join " + rowZone["dbZoneTableName"].ToString() + " on " + rowTable["dbTableName"].ToString() + ".");
							if (rowZone["dbZoneCrossName"].ToString().Length>0)
								sbFrom.Append(rowZone["dbZoneCrossName"].ToString());
							else
								sbFrom.Append(rowTable["dbTableName"].ToString() + "ID" + rowZone["dbZoneTableName"].ToString());
							sbFrom.Append("=" + rowZone["dbZoneTableName"].ToString() + "." + rowZone["dbZoneTableName"].ToString() + "ID");
						}
					}
					sbSelect.Append(" from " + rowTable["dbTableName"].ToString() + sbFrom.ToString());
					sbSelect.Append(" where ");
					// The filter column is dbTableIDField if set, otherwise table name + "ID" +
					// central table; with T and central table C the filter becomes "TIDC=42".
					if (rowTable["dbTableIDField"].ToString().Length > 0)
						sbSelect.Append(rowTable["dbTableIDField"].ToString());
					else
						sbSelect.Append(rowTable["dbTableName"].ToString() + "ID" + this.centralTable);
					sbSelect.Append("=" + recordIDSql);
					// For this one table a UNION adds pgPro texts linked to the record through
					// xrPro and not already in xdPro. The added SELECT has three columns, so the
					// zone list must have three as well for the UNION to run.
					if (rowTable["dbTableName"].ToString() == "xdPro")
						sbSelect.Append(@" union
                        select pgProTexte,'','' from pgPro
                        inner join xrPro on pgPro.pgProID=xrPro.xrProIDpgPro
                        where xrPro.xrProIDsrGen=" + recordIDSql + @" and xrPro.xrProIDpgPro not in (select xdPro.xdProIDpgPro from xdPro where xdProIDsdDpt=" + recordIDSql + ")");
					// Sort keys are dbTableRang, then dbTableSupOrderField, joined by a comma when
					// both are set.
					if (rowTable["dbTableRang"].ToString().Length > 0 || rowTable["dbTableSupOrderField"].ToString().Length > 0)
					{
						sbSelect.Append(" order by ");
						StringBuilder sbOrder = new StringBuilder("");
						if (rowTable["dbTableRang"].ToString().Length > 0)
						{
							sbOrder.Append(rowTable["dbTableRang"].ToString());
						}
						if (rowTable["dbTableSupOrderField"].ToString().Length > 0)
						{
							if (sbOrder.Length > 0)
								sbOrder.Append(",");
							sbOrder.Append(rowTable["dbTableSupOrderField"].ToString());        				
						}
						sbSelect.Append(sbOrder.ToString());        				
					}
					mySQL.CommandText = sbSelect.ToString();
					this.SelectCommand = sbSelect.ToString();
					DataTable dtZone = mySQL.GetDataTable();
					foreach (DataRow dr in dtZone.Rows)
					{
						StringBuilder sbFieldValue = new StringBuilder("");
						foreach (DataColumn dc in dtZone.Columns)
						{
							// Columns are joined by " - ", with no separator before the first
							// column or before an empty value. "A","","C" gives "A - C", while
							// "","B" gives " - B".
							if (dtZone.Columns.IndexOf(dc) > 0 && dr[dc.ColumnName].ToString().Length > 0)
								sbFieldValue.Append(" - ");
							sbFieldValue.Append(dr[dc.ColumnName].ToString());
						}
						listValue.Add(sbFieldValue.ToString());
					}
				}
				// A field whose values are all empty is dropped; empty strings stay in the list of
				// a field that is kept.
				if (listValue.FindAll(str => str.Length > 0).Count>0)
					this.Values.Add(rowField["dbFieldNamePublic"].ToString(), listValue);
			}
		}
	}
}
