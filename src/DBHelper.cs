/*
 * Runs SQL text and stored procedures through ADO.NET provider factories and returns row counts,
 * scalars, DataTables, DataSets or single DataRows. Each method that reaches the database creates
 * its own connection from DbProviderFactories, opens it, runs one command and closes it in a
 * finally block. The provider and connection string come either from the instance's ProviderName
 * and ConnectionString or from arguments. Exceptions from opening or executing are caught; the
 * method then sets IsErrorFound and ErrorMessage and returns its default result, so callers must
 * check IsErrorFound after each call. The stored-procedure overloads ask SQL Server for the
 * parameter list and fill values from a Hashtable keyed by parameter name.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.Common;
using System.Data.SqlClient;

namespace Zenritix.DBAccess
{
    #region DBHelper

    /// <summary>
    /// Holds one provider name and connection string plus the outcome of the latest call. Every
    /// executing method overwrites IsErrorFound and ErrorMessage, so an instance reports only its
    /// most recent call.
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Used by every overload that takes no connection argument, and as the fallback when an
        /// explicit connection argument is null or empty.
        /// </summary>
        private string _ConnectionString;
        /// <summary>
        /// Passed to DbProviderFactories.GetFactory, so it must be a registered provider invariant
        /// name such as System.Data.SqlClient.
        /// </summary>
        private string _ProviderName;
        /// <summary>
        /// Holds the raw exception text; the HTML wrapping is added only when ErrorMessage is read.
        /// </summary>
        private string _ErrorMessage;

        /// <summary>
        /// Leaves ProviderName and ConnectionString null, so both must be assigned before any
        /// overload that reads them is called.
        /// </summary>
        public DBHelper()
        {
        }

        /// <summary>
        /// Both values go through the properties, which store them without checking.
        /// </summary>
        public DBHelper(String strConnectionString, String strConnectionProvider)
        {
            ConnectionString = strConnectionString;
            ProviderName = strConnectionProvider;
        }

        public String ConnectionString
        {
            get { return _ConnectionString; }
            set { _ConnectionString = value; }
        }

        public String ProviderName
        {
            get { return _ProviderName; }
            set { _ProviderName = value; }
        }

        /// <summary>
        /// Set to false after a successful run and to true in each catch block. It is the only
        /// reliable failure signal, because the default results (0, null, -1, an empty table) can
        /// also come back from a successful call.
        /// </summary>
        public bool IsErrorFound { get; set; }
        /// <summary>
        /// The getter always wraps the stored text in a red span for HTML display and never returns
        /// null. For example, after a failure with message "Timeout", it returns &lt;span
        /// style='color: Red'&gt;Timeout&lt;/span&gt;. With nothing stored, it returns an empty
        /// span.
        /// </summary>
        public string ErrorMessage { get { return "<span style='color: Red'>" + _ErrorMessage + "</span>"; } set { _ErrorMessage = value; } }

        /// <summary>
        /// Runs SQL text using the instance settings and returns the provider's affected-row count.
        /// It returns 0 on failure, so check IsErrorFound to tell a failure from a statement that
        /// touched no rows.
        /// </summary>
        public int ExecuteNonQuery(string Query)
        {
            int iRecordAffected = 0;

            // The factory lookup and the connection string assignment sit outside the try block.
            // An unknown provider name or a malformed connection string therefore throws to the
            // caller instead of setting IsErrorFound.
            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = ConnectionString;
                // CreateCommand binds the command to myConnection, which is why opening
                // sqlComm.Connection opens this connection.
                DbCommand sqlComm = myConnection.CreateCommand();

                sqlComm.CommandText = Query;
                try
                {
                    sqlComm.Connection.Open();
                    iRecordAffected = sqlComm.ExecuteNonQuery();
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    // The command is closed and disposed here only if the connection actually
                    // opened. The using block disposes the connection in every case.
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }

            }
            return iRecordAffected;
        }

        /// <summary>
        /// Ignores the instance settings and uses the arguments. The argument order is Query,
        /// Connection, Provider, which differs from the Provider, Connection, Query order of the
        /// ExecuteScalar, FillTable and FillDataset overloads.
        /// </summary>
        public int ExecuteNonQuery(string Query, string Connection, string Provider)
        {
            int iRecordAffected = 0;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand sqlComm = myConnection.CreateCommand();

                sqlComm.CommandText = Query;
                try
                {
                    sqlComm.Connection.Open();
                    iRecordAffected = sqlComm.ExecuteNonQuery();
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }

            }
            return iRecordAffected;
        }

        /// <summary>
        /// Forwards the instance settings to the explicit overload, which takes Provider,
        /// Connection, Query in that order.
        /// </summary>
        public object ExecuteScalar(string Query)
        {
            return ExecuteScalar(ProviderName, ConnectionString, Query);
        }

        /// <summary>
        /// Returns the first column of the first row. It returns null both when the query fails and
        /// when it yields no rows, while a database NULL comes back as DBNull.Value.
        /// </summary>
        public object ExecuteScalar(String Provider, String Connection, string Query)
        {
            object result = null;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand sqlComm = myConnection.CreateCommand();
                sqlComm.CommandText = Query;
                try
                {
                    sqlComm.Connection.Open();
                    result = sqlComm.ExecuteScalar();
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a command the caller has built, for example one with parameters already added. Its
        /// Connection is replaced by a new one built from the instance settings.
        /// </summary>
        public object ExecuteScalar(DbCommand dbcommand)
        {
            object result = null;
            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = ConnectionString;

                // Any connection the command carried before is overwritten here. The command is
                // disposed in finally once the connection has opened, so callers should treat it
                // as spent after this call.
                dbcommand.Connection = myConnection;
                try
                {
                    dbcommand.Connection.Open();
                    result = dbcommand.ExecuteScalar();
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (dbcommand.Connection.State != ConnectionState.Closed)
                    {
                        dbcommand.Connection.Close();
                        dbcommand.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the instance settings; the result is the same as calling the explicit overload with
        /// ProviderName and ConnectionString.
        /// </summary>
        public DataTable FillTable(string Query)
        {
            return FillTable(ProviderName, ConnectionString, Query);
        }

        /// <summary>
        /// Fills a new DataTable from SQL text. The returned table is never null; after a failure
        /// it comes back without rows from this call, so check IsErrorFound.
        /// </summary>
        public DataTable FillTable(String Provider, String Connection, string Query)
        {
            DataTable dtblTable = new DataTable();

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand sqlComm = myConnection.CreateCommand();

                sqlComm.CommandText = Query;
                try
                {
                    // The connection is opened before Fill, so the adapter finds it open and
                    // leaves it open; the finally block then closes it.
                    sqlComm.Connection.Open();

                    // The adapter comes from the same provider factory, so its type matches the
                    // command it is given.
                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(Provider).CreateDataAdapter();
                    dbAdapter.SelectCommand = sqlComm;
                    dbAdapter.Fill(dtblTable);


                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }
            }
            return dtblTable;
        }
        /// <summary>
        /// Runs a stored procedure on the instance settings and returns its first result set.
        /// Parameter names and types are discovered from the server, so callers only supply values.
        /// </summary>
        public DataTable FillTable(String ProcName, Hashtable ParaValues, bool IncludeReturnPara)
        {
            DataTable dtblTable = new DataTable();

            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = ConnectionString;
                DbCommand myDbCommand = myConnection.CreateCommand();

                // DeriveParameters requires CommandType.StoredProcedure with the procedure name as
                // CommandText.
                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                try
                {
                    // The connection must be open before DeriveParameters, because that call
                    // queries the server for the procedure's parameter list.
                    myDbCommand.Connection.Open();
                    // With at least one value supplied, inputs are filled from the Hashtable. With
                    // a null or empty Hashtable, the fixed defaults in the else branch are used.
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        // The cast to SqlCommand fails for non-SqlClient providers; the resulting
                        // InvalidCastException is caught and reported through IsErrorFound.
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            // Output, input-output and return-value parameters are sent as DBNull
                            // and never take a value from the Hashtable.
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            // The Hashtable indexer gives null for a missing key, and the next
                            // line turns that null into DBNull. For a procedure with @Id and
                            // @Name, passing {"@Id": 5} sends @Id = 5 and @Name = DBNull. Keys
                            // must include the @ and match case, because the default Hashtable
                            // comparer is case-sensitive.
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        // With no values supplied, every derived parameter is set to DBNull except
                        // @OperationType, which receives the char 'S'.
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }

                    // The adapter executes the prepared command on the already-open connection and
                    // loads the first result set into the table.
                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(ProviderName).CreateDataAdapter();
                    dbAdapter.SelectCommand = myDbCommand;
                    dbAdapter.Fill(dtblTable);
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return dtblTable;
        }

        /// <summary>
        /// Same as the previous overload, except the connection string comes from sConnection while
        /// the provider is still the instance ProviderName.
        /// </summary>
        public DataTable FillTable(String ProcName, Hashtable ParaValues, bool IncludeReturnPara, String sConnection)
        {
            DataTable dtblTable = new DataTable();

            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = sConnection;
                DbCommand myDbCommand = myConnection.CreateCommand();

                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                try
                {
                    myDbCommand.Connection.Open();
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }

                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(ProviderName).CreateDataAdapter();
                    dbAdapter.SelectCommand = myDbCommand;
                    dbAdapter.Fill(dtblTable);
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return dtblTable;
        }

        /// <summary>
        /// Uses an explicit provider and connection. A null or empty Connection falls back to the
        /// instance ConnectionString.
        /// </summary>
        public DataTable FillTable(String Provider, String Connection, String ProcName, Hashtable ParaValues, bool IncludeReturnPara)
        {
            if (string.IsNullOrEmpty(Connection)) Connection = ConnectionString;
            DataTable dtblTable = new DataTable();

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {

                myConnection.ConnectionString = Connection;
                DbCommand myDbCommand = myConnection.CreateCommand();

                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                // A CommandTimeout of 0 makes ADO.NET wait indefinitely for the procedure to
                // finish.
                myDbCommand.CommandTimeout = 0;
                try
                {
                    myDbCommand.Connection.Open();
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }
                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(Provider).CreateDataAdapter();
                    dbAdapter.SelectCommand = myDbCommand;
                    dbAdapter.Fill(dtblTable);
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return dtblTable;
        }

        /// <summary>
        /// Uses the instance settings, which is useful for SQL text that returns several result
        /// sets.
        /// </summary>
        public DataSet FillDataset(string Query)
        {
            return FillDataset(ProviderName, ConnectionString, Query);
        }

        /// <summary>
        /// DataAdapter.Fill adds one table per result set to the DataSet, named Table, Table1 and
        /// so on. On failure, the DataSet is returned without tables from this call.
        /// </summary>
        public DataSet FillDataset(String Provider, String Connection, string Query)
        {
            DataSet dsDataset = new DataSet();
            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand sqlComm = myConnection.CreateCommand();

                sqlComm.CommandText = Query;

                try
                {
                    sqlComm.Connection.Open();
                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(Provider).CreateDataAdapter();
                    dbAdapter.SelectCommand = sqlComm;
                    dbAdapter.Fill(dsDataset);
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }
            }
            return dsDataset;
        }

        /// <summary>
        /// Uses the instance settings to fetch the column layout without data.
        /// </summary>
        public DataTable FillTableSchema(string Query)
        {
            return FillTableSchema(ProviderName, ConnectionString, Query);
        }

        /// <summary>
        /// FillSchema with SchemaType.Mapped loads columns, data types and key information but no
        /// rows. The result is a table with a structure and zero rows.
        /// </summary>
        public DataTable FillTableSchema(String Provider, String Connection, string Query)
        {
            DataTable dtblTable = new DataTable();

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand sqlComm = myConnection.CreateCommand();

                sqlComm.CommandText = Query;

                try
                {
                    sqlComm.Connection.Open();
                    DbDataAdapter dbAdapter = DbProviderFactories.GetFactory(Provider).CreateDataAdapter();
                    dbAdapter.SelectCommand = sqlComm;
                    dbAdapter.FillSchema(dtblTable, SchemaType.Mapped);
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (sqlComm.Connection.State != ConnectionState.Closed)
                    {
                        sqlComm.Connection.Close();
                        sqlComm.Dispose();
                    }
                }
            }
            return dtblTable;
        }

        /// <summary>
        /// Runs the server's sp_pkeys procedure for the named table, so the result lists
        /// primary-key columns rather than a full schema. Single quotes are doubled to fit inside
        /// the N'...' literal, so O'Brien becomes N'O''Brien'. A null name is sent as an empty
        /// string.
        /// </summary>
        public DataTable GetSchema(String TableName)
        {
            string Query = "execute sp_pkeys N'" + (TableName ?? string.Empty).Replace("'", "''") + "'";
            return FillTable(Query);
        }

        public DataRow GetDataRow(String Query)
        {
            // No rows, or a failed query, gives null as the RowIndex overloads do.
            return GetDataRow(Query, 0);
        }

        /// <summary>
        /// Takes a connection string with the instance provider. This (string, string) overload is
        /// distinct from GetDataRow(Query, RowIndex), whose second argument is an int.
        /// </summary>
        public DataRow GetDataRow(String Connection, string Query)
        {
            return GetDataRow(ProviderName, Connection, Query, 0);
        }

        /// <summary>
        /// A negative RowIndex returns null without querying. Otherwise the row is returned only if
        /// it exists. With 3 rows, RowIndex 2 returns Rows[2], while RowIndex 3 fails the check 3
        /// &gt; 2 and returns null.
        /// </summary>
        public DataRow GetDataRow(String Query, int RowIndex)
        {
            if (!(RowIndex < 0))
            {
                DataTable dt = FillTable(ProviderName, ConnectionString, Query);
                // A failed query yields an empty table, so Count - 1 is -1 and even index 0
                // returns null. The check on this line covers both the failure and the no-rows
                // case.
                if (!(RowIndex > dt.Rows.Count - 1)) return dt.Rows[RowIndex];
            }
            return null;
        }

        public DataRow GetDataRow(String Provider, String Connection, string Query)
        {
            return GetDataRow(Provider, Connection, Query, 0);
        }

        /// <summary>
        /// Same bounds rules as the instance-settings version, but the provider and connection come
        /// from the arguments.
        /// </summary>
        public DataRow GetDataRow(String Provider, String Connection, string Query, int RowIndex)
        {
            if (!(RowIndex < 0))
            {
                DataTable dt = FillTable(Provider, Connection, Query);
                if (!(RowIndex > dt.Rows.Count - 1)) return dt.Rows[RowIndex];
            }
            return null;
        }

        /// <summary>
        /// Runs a stored procedure and returns the affected-row count, or -1 on failure. A null or
        /// empty Connection falls back to the instance ConnectionString. It has no command timeout,
        /// and parameters are filled as in FillTable.
        /// </summary>
        public int ExecuteStoredProcedure(String ProcName, Hashtable ParaValues, bool IncludeReturnPara, string Provider, string Connection)
        {
            if (string.IsNullOrEmpty(Connection)) Connection = ConnectionString;
            int iReturnValue = -1;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(Provider).CreateConnection())
            {
                myConnection.ConnectionString = Connection;
                DbCommand myDbCommand = myConnection.CreateCommand();

                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                myDbCommand.CommandTimeout = 0;
                try
                {
                    myDbCommand.Connection.Open();
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }

                    // The result here is the affected-row count; the procedure's return value is
                    // read separately below.
                    iReturnValue = myDbCommand.ExecuteNonQuery();

                    // When requested, a positive @Return_Value replaces the row count. For
                    // example, 1 row affected with a return of 42 gives 42, but a return of 0
                    // keeps 1.
                    if (IncludeReturnPara)
                    {
                        try
                        {
                            if (myDbCommand.Parameters["@Return_Value"].Value != null)
                            {
                                if (Convert.ToInt32(myDbCommand.Parameters["@Return_Value"].Value) > 0)
                                    iReturnValue = Convert.ToInt32(myDbCommand.Parameters["@Return_Value"].Value);
                            }
                        }
                        catch { }
                    }
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return iReturnValue;
        }

        /// <summary>
        /// Runs a stored procedure on the instance settings, with the default command timeout. It
        /// returns the affected-row count, or -1 if execution fails.
        /// </summary>
        public int ExecuteStoredProcedure(String ProcName, Hashtable ParaValues, bool IncludeReturnPara)
        {
            int iReturnValue = -1;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = ConnectionString;
                DbCommand myDbCommand = myConnection.CreateCommand();

                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                try
                {
                    myDbCommand.Connection.Open();
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }

                    iReturnValue = myDbCommand.ExecuteNonQuery();

                    if (IncludeReturnPara)
                    {
                        // Unlike the five-argument overload, any return value replaces the row
                        // count, including 0 or negative values. A missing parameter or a DBNull
                        // value, which prints as an empty string, makes int.Parse throw. That
                        // exception reaches the outer catch, which sets IsErrorFound, and the
                        // method returns the row count already assigned.
                        iReturnValue = int.Parse(myDbCommand.Parameters["@Return_Value"].Value.ToString()); //get the Return_Value  

                    }
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return iReturnValue;
        }

        public int ExecuteStoredProcedureNew(String ProcName, Hashtable ParaValues, bool IncludeReturnPara)
        {
            int iReturnValue = -1;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                myConnection.ConnectionString = ConnectionString;
                DbCommand myDbCommand = myConnection.CreateCommand();

                myDbCommand.CommandType = CommandType.StoredProcedure;
                myDbCommand.CommandText = ProcName;
                try
                {
                    myDbCommand.Connection.Open();
                    if (ParaValues != null && ParaValues.Count > 0)
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.Direction == ParameterDirection.InputOutput || par.Direction == ParameterDirection.Output || par.Direction == ParameterDirection.ReturnValue)
                            {
                                par.Value = DBNull.Value;
                                continue;
                            }
                            par.Value = ParaValues[par.ParameterName];
                            if (ParaValues[par.ParameterName] == null) par.Value = DBNull.Value;
                        }
                    }
                    else
                    {
                        SqlCommandBuilder.DeriveParameters((SqlCommand)myDbCommand);
                        foreach (DbParameter par in myDbCommand.Parameters)
                        {
                            if (par.ParameterName == "@OperationType") { par.Value = 'S'; }
                            else par.Value = DBNull.Value;
                        }
                    }

                    iReturnValue = myDbCommand.ExecuteNonQuery();

                    if (IncludeReturnPara)
                    {
                        // Parsing follows the same rules as the @Return_Value read above: a
                        // missing or DBNull value throws to the outer catch, so the affected-row
                        // count is returned with IsErrorFound set.
                        iReturnValue = int.Parse(myDbCommand.Parameters["@OutPutId"].Value.ToString());

                    }
                    IsErrorFound = false;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    if (myDbCommand.Connection.State != ConnectionState.Closed)
                    {
                        myDbCommand.Connection.Close();
                        myDbCommand.Dispose();
                    }
                }
            }
            return iReturnValue;
        }

        /// <summary>
        /// Executes a caller-built command as a stored procedure, so CommandText must be a
        /// procedure name and the caller must add every parameter, since none are derived. It
        /// returns the affected-row count, or -1 on failure.
        /// </summary>
        public int ExecuteCommand(DbCommand cmd)
        {
            int iReturnValue = -1;

            using (DbConnection myConnection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                try
                {
                    // Unlike the other methods, the connection string is assigned inside the try
                    // block, so a malformed value is reported through IsErrorFound. The factory
                    // lookup still throws to the caller.
                    myConnection.ConnectionString = ConnectionString;
                    cmd.Connection = myConnection;
                    cmd.CommandType = CommandType.StoredProcedure;
                    myConnection.Open();
                    iReturnValue = cmd.ExecuteNonQuery();
                    IsErrorFound = false;
                    // Returning from inside try still runs the finally block, which closes the
                    // connection and disposes the command before the value reaches the caller.
                    return iReturnValue;
                }
                catch (Exception Ex)
                {
                    IsErrorFound = true;
                    ErrorMessage = Ex.Message;
                }
                finally
                {
                    // The command is disposed only if its connection reached an open state, so
                    // after a successful call the caller's command is spent.
                    if (cmd.Connection.State != ConnectionState.Closed)
                    {
                        cmd.Connection.Close();
                        cmd.Dispose();
                    }
                }
            }
            return iReturnValue;
        }
    }
    #endregion
}
