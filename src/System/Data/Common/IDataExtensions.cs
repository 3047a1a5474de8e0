using System.Data.Common;
using System.Threading.Tasks;

namespace System.Data.Common;

/// <summary>
/// The data adapter 
/// </summary>
public static class DbDataAdapterExtension
{
    /// <summary>
    /// Create data adapter instance
    /// </summary>
    /// <param name="connection">db connection</param>
    /// <param name="command">db command</param>
    /// <returns>db data adapter</returns>
    public static DbDataAdapter CreateDataAdapter(this IDbConnection connection, IDbCommand command)
    {
        // The provider factory is found from the connection itself, so the adapter matches
        // whatever provider created it. The connection must derive from DbConnection.
        var dataAdapter = DbProviderFactories.GetFactory(connection as DbConnection).CreateDataAdapter();
        // The command must derive from DbCommand; otherwise the adapter gets no select command.
        dataAdapter.SelectCommand = command as DbCommand;
        return dataAdapter;
    }
}

/// <summary>
/// These wrappers give IDbCommand the async calls of DbCommand. Each call requires the instance to
/// derive from DbCommand, since the "as" cast yields null otherwise.
/// </summary>
public static class IDbCommandExtensions
{
    /// <summary>
    /// Create data reader
    /// </summary>
    /// <param name="dbCommand">db command</param>
    public static Task<DbDataReader> ExecuteReaderAsync(this IDbCommand dbCommand)
    {
        var command = dbCommand as DbCommand;
        return command.ExecuteReaderAsync();
    }

    /// <summary>
    /// Create data reader with command behavior
    /// </summary>
    /// <param name="dbCommand">db command</param>
    /// <param name="behavior">command behavior</param>
    /// <returns>The data reader</returns>
    public static Task<DbDataReader> ExecuteReaderAsync(this IDbCommand dbCommand, CommandBehavior behavior)
    {
        var command = dbCommand as DbCommand;
        return command.ExecuteReaderAsync(behavior);
    }

    public static Task<int> ExecuteNonQueryAsync(this IDbCommand dbCommand)
    {
        var command = dbCommand as DbCommand;
        return command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Clear  all resources 
    /// </summary>
    /// <param name="dbCommand">db command</param>
    internal static void Close(this IDbCommand dbCommand)
    {
        // Detaching the transaction and connection before disposing leaves the shared connection
        // and transaction open for the next command.
        dbCommand.Transaction = null;
        dbCommand.Connection = null;
        dbCommand.Dispose();
    }
}

/// <summary>
/// Async open and close for IDbConnection; the instance must derive from DbConnection.
/// </summary>
public static class IDbConnectionExtensions
{
    /// <summary>
    /// Open connection async
    /// </summary>
    /// <param name="dbConnection">connection</param>
    public static Task OpenAsync(this IDbConnection dbConnection)
    {
        var connection = dbConnection as DbConnection;
        return connection.OpenAsync();
    }

    /// <summary>
    /// close connection async
    /// </summary>
    /// <param name="dbConnection">connection</param>
    public static Task CloseAsync(this IDbConnection dbConnection)
    {
        var connection = dbConnection as DbConnection;
        return connection.CloseAsync();
    }
}
