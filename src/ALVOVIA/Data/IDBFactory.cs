/*
 * Declares a factory that returns an IDBService for a connection key and optional read-only
 * choice.
 */
namespace ALVOVIA.Data
{
    public interface IDBFactory
    {
        IDBService GetDbContext(string connectionKey, bool? isReadOnly = null);
    }
}
