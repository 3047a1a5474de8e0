/*
 * Hands out IDBService instances by forwarding a connection key and an optional read-only flag to
 * the delegate given at construction; Dispose only drops that delegate.
 */
using System;

namespace ALVOVIA.Data
{
    public class DBFactory : IDisposable, IDBFactory
    {
        private Func<string, bool?, IDBService> _dbServiceFactory = null;

        public DBFactory(Func<string, bool?, IDBService> dbServiceFactory = null)
        {
            _dbServiceFactory = dbServiceFactory;
        }
        /// <summary>
        /// Needs a delegate: one must be passed to the constructor, and Dispose clears it, so call
        /// this only before disposing.
        /// </summary>
        public IDBService GetDbContext(string connectionKey, bool? isReadOnly = null)
        {
            return _dbServiceFactory(connectionKey, isReadOnly);
        }
        private bool _disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _dbServiceFactory = null;
                }
            }

            _disposed = true;
        }
        ~DBFactory()
        {
            Dispose(false);
        }
    }
}
