/*
 * Wraps one SqlConnection and one reusable SqlCommand per instance. Callers set CommandText or
 * StoredProcedureName, then StoredProcedureParameters, then call GetDataTable, GetXmlDocument or
 * DoDIU. Each of those calls opens the connection only for its own duration and closes it in
 * finally. Order matters, because setting CommandText clears the parameters. After a successful
 * write, DoDIU rebuilds the statement as SQL text and passes it to
 * ExtensionsMethods.SynchronizeDataBases on a new thread.
 */
#pragma warning disable 1591

namespace Melvinix
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Dynamic;
    using System.Linq;
    using System.Net.Mail;
    using System.Text;
    
    public class SQL
    {
        /// <summary>
        /// Public so that other code can build its own commands and adapters on the same
        /// connection, as GetDataSetOfNonEditableDataTables does.
        /// </summary>
        public SqlConnection Connection;
        private string _CommandText = "";
        private string _StoredProcedureName = "";
        private SqlCommand Command;
        private SqlParameter[] _StoredProcedureParameters;
        public int RowsAffected;
        public Dictionary<string, string> SynchronizationErrors = new Dictionary<string, string>();
        /// <summary>
        /// The server is chosen by machine name; both the connection timeout and the command
        /// timeout are 120 seconds.
        /// </summary>
        public SQL(string database = "AlphaII")
        {
            SqlConnectionStringBuilder ConnectionString = new SqlConnectionStringBuilder();
            
            if (Environment.MachineName == "DEVPC" && !System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                ConnectionString.DataSource = "(local)";
            }
            else if (Environment.MachineName == "LOCALSRV")
            {
                ConnectionString.DataSource = "LOCALSRV";
            }
            else
            {
                ConnectionString.DataSource = "dbserver.example";
            }
            ConnectionString.IntegratedSecurity = false;
            ConnectionString.UserID = "appuser";
            ConnectionString.Password = "<password>";
            ConnectionString.InitialCatalog = database;
            ConnectionString.ConnectTimeout = 120;
            Connection = new SqlConnection(ConnectionString.ConnectionString);
            Command = new SqlCommand();
            Command.CommandTimeout = 120; 
            Command.Connection = Connection;
        }
        public string CommandText { get { return _CommandText; }
            // Switching to plain text clears the procedure name and all parameters, so parameters
            // must be assigned after the text.
            set {
                _StoredProcedureName = "";
                _StoredProcedureParameters = null;
                _CommandText = value;
                Command.CommandType = CommandType.Text;
                Command.CommandText = _CommandText;
                if (Command.Parameters.Count > 0) { Command.Parameters.Clear(); }
            }
        }
        public string StoredProcedureName {
            get { return _StoredProcedureName; }
            // Unlike CommandText, this setter keeps any parameters already attached; DoDIU tells
            // the two modes apart by whichever of the two names was set last.
            set {
                _CommandText = "";
                _StoredProcedureName = value;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = _StoredProcedureName;

            } 
        }
        public SqlParameter[] StoredProcedureParameters
        {
            get { return _StoredProcedureParameters; }
            // Replaces the whole parameter set; null leaves the command with no parameters.
            set {
                _StoredProcedureParameters = value;
                if (Command.Parameters.Count > 0)
                {
                    Command.Parameters.Clear();
                }
                if (_StoredProcedureParameters != null)
                {
                    Command.Parameters.AddRange(_StoredProcedureParameters);
                } 
            }
        }

        /// <summary>
        /// Executes the statement and records RowsAffected. Synchronization runs only if execution
        /// did not throw, and only after the connection has been closed.
        /// </summary>
        public void DoDIU(bool SyncActivated = true)
        {
            Connection.Open();
            try { RowsAffected = Command.ExecuteNonQuery(); }
            finally { Connection.Close(); }
            if (SyncActivated)
            {
                StringBuilder SqlEquation = new StringBuilder("");
                if (StoredProcedureName.Length > 0)
                {
                    SqlEquation.Append("exec " + StoredProcedureName + Environment.NewLine);
                    for (int i = 0; StoredProcedureParameters != null && i < StoredProcedureParameters.Length; i++)
                    {
                        SqlParameter sp = StoredProcedureParameters[i];
                        SqlEquation.Append(sp.ParameterName + "=");
                        // String values are written as N'...' with single quotes doubled, so
                        // O'Neil becomes N'O''Neil'. DateTime values use the sortable "s" format,
                        // such as '2021-03-05T14:30:00', and other values use ToString.
                        if (sp.SqlDbType == System.Data.SqlDbType.NVarChar || sp.Value is string)
                        {
                            SqlEquation.Append("N'" + sp.Value.ToString().Replace("'", "''") + "'");
                        }
                        else if (sp.Value is DateTime)
                        {
                            SqlEquation.Append("'" + ((DateTime)sp.Value).ToString("s") + "'");
                        }
                        else
                        {
                            SqlEquation.Append(sp.Value.ToString());
                        }
                        // Commas go between arguments only, so the last parameter line ends
                        // without one.
                        if (i < StoredProcedureParameters.Length - 1) { SqlEquation.Append(","); }
                        SqlEquation.Append(Environment.NewLine);
                    }
                }
                else
                {
                    // Parameters of a text command are declared as variables, so the text replayed
                    // on the other database still carries their values (DBNull leaves one NULL).
                    foreach (SqlParameter sp in Command.Parameters)
                    {
                        SqlEquation.Append("declare " + sp.ParameterName + " nvarchar(max)");
                        if (sp.Value != DBNull.Value) { SqlEquation.Append("=N'" + sp.Value.ToString().Replace("'", "''") + "'"); }
                        SqlEquation.Append(";" + Environment.NewLine);
                    }
                    SqlEquation.Append(CommandText);
                }
                // The builder is complete before the thread starts. DoDIU returns at once without
                // waiting, and any synchronization failure is reported by that thread's message
                // box.
                System.Threading.Thread SyncThread = new System.Threading.Thread(() => ExtensionsMethods.SynchronizeDataBases(SqlEquation.ToString(), true));
                SyncThread.Start();
                
            }
        }

        public System.Xml.XmlDocument GetXmlDocument()
        {
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            Connection.Open();
            try
            {
                // Meant for FOR XML queries; the reader is disposed before the connection closes
                // in finally.
                using (System.Xml.XmlReader reader = Command.ExecuteXmlReader()) { xml.Load(reader); }
            }
            finally { Connection.Close(); }
            return xml;
        }
        public DataTable GetDataTable() 
        {
            SqlDataAdapter sda = new SqlDataAdapter(Command);
            DataSet ds = new DataSet();
            Connection.Open();
            try { sda.Fill(ds,"ds"); }
            finally { Connection.Close(); }
            // Only the first result set gets the table name "ds"; further result sets are loaded
            // under other names and are not returned.
            return ds.Tables["ds"]; 
        }
    }    
}

#pragma warning restore 1591
