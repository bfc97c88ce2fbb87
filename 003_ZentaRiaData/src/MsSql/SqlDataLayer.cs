/*
 * Runs SQL Server stored procedures and text queries over connections built from application
 * settings, with values passed by position. Each public command method uses its own connection and
 * closes it before returning. The internal overloads take a caller's connection and transaction,
 * so a transaction wrapper can reuse the same logic. PrepareCommand is the shared step: it creates
 * the command, gets parameter names, then assigns the values in order. For queries the names come
 * from the text's @names; for procedures they come from a static cache of server-derived
 * definitions keyed by database and procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text.RegularExpressions;

namespace ZentaRia.Data.MsSql
{
    public class SqlDataLayer : DataLayerBase
    {
        /// <summary>
        /// This is the default app settings key whose value is the base connection string;
        /// Connection holds a key like this, not a connection string.
        /// </summary>
        public const string SQLSOURCE = "SqlSource";

        /// <summary>
        /// Maps "database.procedure" to its parameter cache. It is static, so every instance and
        /// every transaction shares it.
        /// </summary>
        private static Dictionary<string, SqlParametersCache> _cache = new Dictionary<string, SqlParametersCache>();
        private static object _cacheLock = new object();

        private string _catalog;
        private string _connection;

        /// <summary>
        /// Takes the catalog from the SqlDatabase app setting and the base connection string from
        /// the setting named by SQLSOURCE.
        /// </summary>
        public SqlDataLayer()
            : this(ConfigurationManager.AppSettings["SqlDatabase"])
        {
        }

        public SqlDataLayer(string catalog) 
            : this(SQLSOURCE, catalog)
        {
        }

        /// <summary>
        /// connection is an app settings key, looked up each time ConnectionString is read; an
        /// empty or null catalog keeps the setting's own database.
        /// </summary>
        public SqlDataLayer(string connection, string catalog)
        {
            _connection = connection;
            _catalog = catalog;
        }

        public string Catalog
        {
            get { return _catalog; }
        }

        public string Connection
        {
            get { return _connection; }
        }

        public string ConnectionString
        {
            get 
            {
                string conn = ConfigurationManager.AppSettings[this.Connection];
                // Example: the setting "Server=s;Integrated Security=true" with catalog "Shop"
                // gives "Server=s;Integrated Security=true;Initial Catalog=Shop;". The semicolon
                // check avoids a doubled separator when the setting already ends with one.
                if (!string.IsNullOrEmpty(Catalog))
                {
                    if (!conn.EndsWith(";")) conn += ";";
                    conn = conn + "Initial Catalog=" + Catalog + ";";                    
                }
                
                return conn;
            }
        }

        public override string Id
        {
            get { return this.Catalog; }
        }

        #region IDataLayer Members

        /// <summary>
        /// Runs commandText as a stored procedure, matching values by position to its derived
        /// parameters. Fill opens the closed connection and closes it again; the explicit Close
        /// covers any other state before disposal.
        /// </summary>
        public override DataSet GetDataSet(string commandText, params object[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                DataSet ds = GetDataSet(commandText, connection, null, CommandType.StoredProcedure, parameters);

                if (connection.State != ConnectionState.Closed) connection.Close();
                return ds;
            }
        }

        public DataSet GetDataSetFromQuery(string commandText, params object[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                DataSet ds = GetDataSet(commandText, connection, null, CommandType.Text, parameters);

                if (connection.State != ConnectionState.Closed) connection.Close();
                return ds;
            }
        }

        /// <summary>
        /// Splits the script on lines holding only GO, in any case, and runs each non-blank batch
        /// as text without parameters on one shared connection. No transaction wraps the batches,
        /// so an exception stops the run and leaves the earlier batches applied.
        /// </summary>
        public void RunDBScript(string script)
        {
            string[] queryLines = Regex.Split(script, "^\\s*GO\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                foreach (string query in queryLines)
                {
                    if (query.Trim() != "")
                        RunCommand(connection, null, query, CommandType.Text, false);
                }
                if (connection.State != ConnectionState.Closed) connection.Close();
            }
        }

        /// <summary>
        /// With retValue true, the result is ExecuteScalar's first column of the first row.
        /// Otherwise it is the boxed count of affected rows from ExecuteNonQuery.
        /// </summary>
        public object RunQuery(string text, bool retValue, params object[] parameters)
        {
            object resultValue;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                resultValue = RunCommand(connection, null, text, CommandType.Text, retValue, parameters);

                if (connection.State != ConnectionState.Closed) connection.Close();
                return resultValue;
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Fills a new DataSet with one table per result set; a non-null transaction must belong to
        /// connection.
        /// </summary>
        internal DataSet GetDataSet(string commandText, SqlConnection connection, SqlTransaction transaction, CommandType type, params object[] parameters)
        {
            SqlDataAdapter da = new SqlDataAdapter(PrepareCommand(connection, transaction, commandText, type, parameters));
            DataSet resultValue = new DataSet();

            da.Fill(resultValue);
            return resultValue;
        }

        internal SqlParameter[] GetParameters(string commandText, SqlConnection connection, SqlTransaction transaction)
        {
            // The database is part of the key, so same-named procedures in different catalogs get
            // separate caches.
            string cacheKey = String.Format("{0}.{1}", connection.Database, commandText);
            SqlParametersCache cache;

            // Only the dictionary lookup and insert are locked; fetching definitions in GetParams
            // happens outside this lock.
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(cacheKey))
                    cache = _cache[cacheKey];
                else
                {
                    cache = new SqlParametersCache(commandText);
                    _cache.Add(cacheKey, cache);
                }
            }
            // Returns fresh parameter objects on each call, so the caller can set values and add
            // them to its own command.
            return cache.GetParams(connection, transaction);
        }

        /// <summary>
        /// Opens the connection if needed and leaves it open; callers close it, or the transaction
        /// wrapper holds it until disposal.
        /// </summary>
        internal object RunCommand(SqlConnection connection, SqlTransaction transaction, string commandText, CommandType commandType, bool retValue, params object[] parameters)
        {
            SqlCommand sqlCommand = PrepareCommand(connection, transaction, commandText, commandType, parameters);
            // For stored procedures the connection may already be open here, because deriving
            // parameters opens it.
            if (connection.State != ConnectionState.Open) connection.Open();
            if (retValue) return sqlCommand.ExecuteScalar();
            else return sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Text containing @ is treated as a query and its names are parsed locally, each starting
        /// as DBNull. Any other text is a procedure name whose parameters come from the server
        /// through the cache.
        /// </summary>
        protected override IDataParameter[] GetParameters(string commandText)
        {
            if (commandText.Contains("@")) return GetEscape(commandText);

            SqlParameter[] resultValue;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                resultValue = GetParameters(commandText, connection, null);
                if(connection.State != ConnectionState.Closed) connection.Close();
            }
            return resultValue;
        }

        /// <summary>
        /// Runs a stored procedure on a connection opened for this call alone.
        /// </summary>
        protected override object RunCommand(string commandText, bool retValue, params object[] parameters)
        {
            object resultValue;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                resultValue = RunCommand(connection, commandText, retValue, parameters);
                if (connection.State != ConnectionState.Closed) connection.Close();
                return resultValue;
            }
        }

        #endregion

        #region Private Methods

        private SqlParameter[] GetEscape(string commandText)
        {
            String pattern = Regex.Escape("@");
            // A server variable such as @@IDENTITY is not a parameter.
            Regex regex = new Regex("(?<!@)" + pattern + "\\w+");

            List<string> paramlist = new List<string>();
            foreach (Match match in regex.Matches(commandText))
            {
                if (!paramlist.Contains(match.Value)) paramlist.Add(match.Value);
            }

            List<SqlParameter> list = new List<SqlParameter>();
            foreach (string parameterName in paramlist)
            {
                list.Add(new SqlParameter(parameterName, DBNull.Value));
            }
            return list.ToArray();
        }

        private SqlCommand PrepareCommand(SqlConnection connection, SqlTransaction transaction, 
            string commandText, CommandType commandType, params object[] parameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection, transaction);
            command.CommandType = commandType;
            // The connection's timeout in seconds is reused as the command timeout, so both follow
            // the connection string.
            command.CommandTimeout = connection.ConnectionTimeout;

            // With no values, the command is sent with no parameters at all.
            if (parameters != null && parameters.Length > 0)
            {
                SqlParameter[] sqlParams = commandType == CommandType.Text ? GetEscape(commandText) 
                    : GetParameters(commandText, connection, transaction);

                // The counts must match exactly: a procedure with three parameters called with two
                // values throws before anything is sent.
                if (sqlParams.Length != parameters.Length) 
                    throw new ArgumentOutOfRangeException("parameters");

                for (int i = 0; i < parameters.Length; ++i)
                {
                    object value = parameters[i];
                    // null becomes DBNull so that SQL NULL is sent, since a parameter whose Value
                    // is null counts as having no value.
                    if (value == null) value = DBNull.Value;
                    sqlParams[i].Value = value;

                    command.Parameters.Add(sqlParams[i]);
                }                
            }
            return command;
        }

        private object RunCommand(SqlConnection connection, SqlCommand command, bool retValue, object[] parameters)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();

            if (retValue) return command.ExecuteScalar();
            else return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs a stored procedure with no transaction; the protected RunCommand calls this.
        /// </summary>
        private object RunCommand(SqlConnection connection, string commandText, bool retValue, params object[] parameters)
        {
            return RunCommand(connection, null, commandText, CommandType.StoredProcedure, retValue, parameters);
        }

        #endregion
    }
}
