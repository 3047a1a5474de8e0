/*
 * Wraps one open ADO.NET connection whose provider is resolved by invariant name through
 * DbProviderFactories. The constructor validates its arguments, builds the nested
 * ConnectionInformation and then opens the connection, so the context is open when construction
 * returns. Commands come from CreateCommand and join whichever tracked transaction is still
 * active. Dispose disposes that transaction, closes and disposes the connection, and leaves the
 * context unusable.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ALVOVIA.Data
{
    public class DbContext : IDisposable
    {
        #region Private fields
        private ConnectionInformation _connectionInformation = null;
        private IDbConnection _underlyingConnection = null;
        private readonly string _connectionString = string.Empty;
        private readonly string _providerName = string.Empty;
        private IDbTransaction? _dbTransaction = null;
        #endregion

        #region Constructor
        public DbContext(string connectionString, string providerName)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentNullException("Connection string may not be null");

            if (string.IsNullOrWhiteSpace(providerName))
                throw new ArgumentNullException("Provider name string may not be null");

            _connectionString = connectionString;
            _providerName = providerName;
            // Order matters: OpenUnderlyingConnection builds its connection from
            // _connectionInformation, so that must be set first.
            InitializeConnectionInformation();
            OpenUnderlyingConnection();
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Each read creates a new adapter from the provider factory; nothing here sets its
        /// commands or connection.
        /// </summary>
        public IDbDataAdapter GetDbAdapter
        {
            get
            {
                return _connectionInformation.CreateAdapter();
            }
        }

        /// <summary>
        /// The same instance for the context's lifetime, opened by the constructor; it becomes null
        /// after Dispose.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                return _underlyingConnection;
            }
        }

        public DbTransaction BeginTransaction()
        {
            // Tracked so CurrentTransaction can return it and Close can dispose it. A nested begin
            // throws here and keeps the open one; a finished one it replaces is disposed.
            var transaction = _underlyingConnection.BeginTransaction();
            _dbTransaction?.Dispose();
            _dbTransaction = transaction;
            // Callers get null if the provider's transaction is not a DbTransaction.
            return _dbTransaction as DbTransaction;
        }
        public DbTransaction? CurrentTransaction
        {
            get
            {
                // A committed or rolled-back transaction has no connection and is no longer current.
                return _dbTransaction?.Connection == null ? null : _dbTransaction as DbTransaction;
            }
        }
        #endregion

        #region Private methods

        private void OpenUnderlyingConnection()
        {
            _underlyingConnection = _connectionInformation.CreateConnection();
            try
            {
                _underlyingConnection.Open();
            }
            catch
            {
                // The constructor throws, so no caller can dispose the connection later.
                _underlyingConnection.Dispose();
                throw;
            }
        }
        private void InitializeConnectionInformation()
        {
            _connectionInformation = new ConnectionInformation(_connectionString, _providerName);
        }
        /// <summary>
        /// Disposes the tracked transaction before closing, since a transaction belongs to its
        /// connection; called only from Dispose.
        /// </summary>
        private void Close()
        {
            if (_dbTransaction != null)
            {
                _dbTransaction.Dispose();
                _dbTransaction = null;
            }
            _underlyingConnection.Close();
        }

        /// <summary>
        /// A trimmed query containing a space runs as SQL text, otherwise as a stored procedure
        /// name: "SELECT * FROM Users" becomes Text, while " GetUsers " trims to "GetUsers" and
        /// becomes StoredProcedure.
        /// </summary>
        public IDbCommand CreateCommand(string query)
        {
            query = query.Trim();
            IDbCommand dbCommand = _underlyingConnection.CreateCommand();
            // Binds the command to the tracked transaction while it is active; after commit or
            // rollback CurrentTransaction is null, so the command runs outside any transaction.
            dbCommand.Transaction = CurrentTransaction;

            if (query.IndexOf(' ') > -1)
                dbCommand.CommandType = CommandType.Text;
            else
                dbCommand.CommandType = CommandType.StoredProcedure;
            dbCommand.CommandText = query;

            return dbCommand;
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private bool _disposed = false;
        /// <summary>
        /// Cleanup runs once and only on the disposing path; the finalizer path releases nothing
        /// and just marks the context disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                    if (_underlyingConnection != null)
                    {
                        _underlyingConnection.Dispose();
                        _underlyingConnection = null;
                    }
                    _connectionInformation = null;
                }
            }

            _disposed = true;
        }
        ~DbContext()
        {
            Dispose(false);
        }
        #endregion

        #region Private class ConnectionInformation
        /// <summary>
        /// Holds the provider factory resolved once by name; GetFactory throws ArgumentException
        /// when the name is not registered.
        /// </summary>
        private class ConnectionInformation
        {
            private DbProviderFactory _providerFactory;
            private string _connectionString = string.Empty;
            internal ConnectionInformation(string connectionString, string providerName)
            {
                _providerFactory = DbProviderFactories.GetFactory(providerName);
                _connectionString = connectionString;
            }
            /// <summary>
            /// Each call returns a new, unopened connection carrying the stored connection string.
            /// </summary>
            internal IDbConnection CreateConnection()
            {
                IDbConnection conn = _providerFactory.CreateConnection();
                conn.ConnectionString = _connectionString;
                return conn;
            }
            internal IDbDataAdapter CreateAdapter()
            {
                return _providerFactory.CreateDataAdapter();
            }
        }
        #endregion
    }
}
