/*
 * Runs stored procedures inside one SQL Server transaction by handing its own connection and
 * transaction to a SqlDataLayer's internal methods. The constructor opens the connection and
 * starts a read-committed transaction at once, so the connection is held from construction until
 * Dispose. Callers finish with Commit or Rollback, which set Stat to Closed, and then dispose.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ZentaRia.Data.MsSql
{
    public class SqlDataTransaction : DataLayerBase, IDisposable
    {
        public enum TransactionStat
        {
            Open = 1,
            Closed = 0
        }

        /// <summary>
        /// Supplies the connection string plus the shared command and parameter-cache logic; its
        /// own per-call connections are not used here.
        /// </summary>
        private SqlDataLayer _dataSource;
        private TransactionStat _stat;
        private SqlTransaction _transaction;
        private SqlConnection _connection;

        public SqlDataTransaction()
            : this(new SqlDataLayer())
        {
        }

        public SqlDataTransaction(SqlDataLayer dataSource)
        {
            SqlConnection connection = new SqlConnection(dataSource.ConnectionString);
            connection.Open();
            _connection = connection;
            _transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            _stat = TransactionStat.Open;
            _dataSource = dataSource;
        }

        public TransactionStat Stat
        {
            get { return _stat;}
        }

        public void Commit()
        {
            _transaction.Commit();
            _stat = TransactionStat.Closed;
        }

        /// <summary>
        /// Closing a connection that still has an uncommitted transaction rolls that transaction
        /// back, so disposing without Commit discards the work.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                if (_connection.State != ConnectionState.Closed)
                    _connection.Close();
                _connection.Dispose();
            }
            _transaction.Dispose();
        }

        public override DataSet GetDataSet(string commandText, params object[] parameters)
        {
            // The command joins the transaction, so it sees the transaction's own uncommitted
            // changes.
            return _dataSource.GetDataSet(commandText, _transaction.Connection, _transaction, 
                CommandType.StoredProcedure, parameters);
        }

        public void Rollback()
        {
            _transaction.Rollback();
            _stat = TransactionStat.Closed;
        }

        /// <summary>
        /// Derives parameters on the transaction's connection, because a command on a connection
        /// with a pending transaction must be enlisted in it.
        /// </summary>
        protected override IDataParameter[] GetParameters(string commandText)
        {
            return _dataSource.GetParameters(commandText, _transaction.Connection, _transaction);
        }


        protected override object RunCommand(string commandText, bool retValue, params object[] parameters)
        {
            return _dataSource.RunCommand(_transaction.Connection, _transaction, commandText, 
                CommandType.StoredProcedure, retValue, parameters);
        }
    }
}
