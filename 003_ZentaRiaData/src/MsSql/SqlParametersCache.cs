/*
 * Holds one stored procedure's parameter definitions, derived from the server and kept for 60
 * minutes through CacheBase. GetValue derives the list using connection and transaction fields,
 * which GetParams sets before reading Value and clears afterwards. Callers always receive copies,
 * never the cached objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace ZentaRia.Data.MsSql
{
    class SqlParametersCache : CacheBase<SqlParameter[]>
    {
        private const int _ttl = 60;
        /// <summary>
        /// It is static, so every instance hands the same object to the base class as ObtainLock.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// It is static, so GetParams runs one call at a time across every instance. This keeps
        /// each instance's connection fields unchanged while Value is read.
        /// </summary>
        private static object _listLock = new object();
        private SqlConnection _connection;
        private string _storedProcedure;
        private SqlTransaction _transaction;

        public SqlParametersCache(string storedProcedure)
        {
            _storedProcedure = storedProcedure;
        }

        protected override object ObtainLock
        {
            get { return _lock; }
        }

        public SqlParameter[] GetParams(SqlConnection connection, SqlTransaction transaction)
        {
            lock (_listLock)
            {
                _connection = connection;
                _transaction = transaction;

                List<SqlParameter> paramlist = new List<SqlParameter>();
                // Copies name, type, size and source column into new objects, since a SqlParameter
                // can belong to only one command's collection at a time.
                foreach (SqlParameter param in this.Value)
                {
                    paramlist.Add(new SqlParameter(param.ParameterName, 
                        param.SqlDbType, param.Size, param.SourceColumn));
                }

                _connection = null;
                _transaction = null;

                return paramlist.ToArray();
            }
        }

        protected override SqlParameter[] GetValue(out DateTime expiration)
        {
            List<SqlParameter> paramlist = new List<SqlParameter>();
            SqlCommand command = new SqlCommand(_storedProcedure, _connection, _transaction);
            command.CommandType = CommandType.StoredProcedure;

            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            // DeriveParameters lists the procedure's return value first. Dropping it leaves
            // exactly the parameters that callers fill by position.
            SqlCommandBuilder.DeriveParameters(command);
            if (command.Parameters.Count > 0) 
                command.Parameters.RemoveAt(0);

            foreach (SqlParameter param in command.Parameters)
            {
                paramlist.Add(param);
            }

            // Uses local time; the list expires 60 minutes after it was derived.
            expiration = DateTime.Now.AddMinutes(_ttl);
            return paramlist.ToArray();
        }
    }
}
