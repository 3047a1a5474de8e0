/*
 * Runs SQL text or stored procedures over the connection and transaction inherited from the
 * DbContext base, and returns results as a DataSet or DataTable, as mapped entities, through
 * reader callbacks, or as affected-row counts. Every query method follows the same path: open the
 * shared Connection if it is not already open, create a command, let FillCommandProperties set its
 * text, type, transaction and parameters, execute it, then close the reader and call the Close
 * extension, which detaches and disposes the command. The connection itself stays open after each
 * call, so later calls reuse it. The reflection mapping in MapTo, MapToList and their async forms
 * copies columns into public writable properties whose names match without regard to case. Only
 * the DataSet and DataTable methods catch and log exceptions; all other methods let them propagate
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Collections;

namespace ALVOVIA.Data;

/// <summary>
/// Query helper built on the DbContext base; every command created here uses the base's Connection
/// and CurrentTransaction.
/// </summary>
public class DBService : DbContext, IDBService
{
    /// <summary>
    /// Optional. When it is null, failures inside the four DataSet and DataTable methods are
    /// swallowed with no record.
    /// </summary>
    private ILogger<DBService> _logger = null;

    /// <summary>
    /// The connection string and provider name go straight to the base constructor; the logger may
    /// be left out.
    /// </summary>
    public DBService(string connectionString, string providerName, ILogger<DBService> logger = null)
        : base(connectionString, providerName)
    {
        _logger = logger;
    }

    /// <summary>
    /// Get data set 
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">query parameters</param>
    /// <param name="commandTimeout">comand timeout by second</param>
    /// <returns>data set</returns>
    public DataSet GetDataSet(string query, List<DBParameter> parameters, int commandTimeout = 30)
    {
        // Returned even when the query fails. An exception is logged if a logger exists, and the
        // caller still gets this empty or partly filled DataSet, so an empty result can mean
        // either no rows or a caught error.
        DataSet ds = new DataSet();
        try
        {
            var conn = Connection;
            // Opens only when needed. A connection left open by an earlier call is reused, and one
            // that was closed, for example by a reader run with CommandBehavior.CloseConnection,
            // is reopened here.
            if (conn.State != ConnectionState.Open) conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // Must run before the adapter is built, because the adapter takes this command as
                // its SelectCommand.
                FillCommandProperties(cmd, query, parameters, commandTimeout);
                // The extension looks up the provider factory from the connection's runtime type,
                // so the adapter matches whichever ADO.NET provider the base connection uses.
                using (var dataAdapter = conn.CreateDataAdapter(cmd))
                {
                    // Fill adds one table for each result set returned, so a procedure that ends
                    // with two SELECTs yields ds.Tables[0] and ds.Tables[1].
                    dataAdapter.Fill(ds);
                }
                // The Close extension clears the command's Transaction and Connection and disposes
                // it; the shared connection is not closed.
                cmd.Close();
            }
        }
        catch (Exception ex)
        {
            if (_logger != null) _logger.LogError(ex, nameof(GetDataSet));
        }
        return ds;
    }

    /// <summary>
    /// Get data table  
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="commandTimeout">comand timeout by second</param>
    /// <returns>table</returns>
    public DataTable GetDataTable(string query, List<DBParameter> parameters, int commandTimeout = 30)
    {
        // Works like GetDataSet, but Fill loads only the first result set into this single table.
        // Errors are logged, and an empty or partial table is returned.
        DataTable dt = new DataTable();
        try
        {
            var conn = Connection;
            if (conn.State != ConnectionState.Open) conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                FillCommandProperties(cmd, query, parameters, commandTimeout);
                using (var dataAdapter = conn.CreateDataAdapter(cmd))
                {
                    dataAdapter.Fill(dt);
                }
                cmd.Close();
            }
        }
        catch (Exception ex)
        {
            if (_logger != null) _logger.LogError(ex, nameof(GetDataTable));
        }
        return dt;
    }

    /// <summary>
    /// Get data set async 
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">query  parameters </param>
    /// <param name="commandTimeout">comand timeout by second</param>
    /// <returns>The data set</returns>
    public async Task<DataSet> GetDataSetAsync(string query, List<DBParameter> parameters, int commandTimeout = 30)
    {
        // Only the connection open is awaited. The adapter Fill below runs synchronously on the
        // calling thread, and errors are caught and logged just as in GetDataSet.
        var dataSet = new DataSet();
        try
        {
            var conn = Connection;
            // ConfigureAwait(false) lets the rest of the method continue without returning to the
            // caller's synchronization context.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync().ConfigureAwait(false);
            using (var command = conn.CreateCommand())
            {
                FillCommandProperties(command, query, parameters, commandTimeout);
                using (var dataAdapter = conn.CreateDataAdapter(command))
                {
                    dataAdapter.Fill(dataSet);
                }
                command.Close();
            }
        }
        catch (Exception ex)
        {
            if (_logger != null) _logger.LogError(ex, nameof(GetDataSetAsync));
        }
        return dataSet;
    }

    /// <summary>
    /// Get data table async
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="commandTimeout">comand timeout by second</param>
    /// <returns></returns>
    public async Task<DataTable> GetDataTableAsync(string query, List<DBParameter> parameters, int commandTimeout = 30)
    {
        // Async counterpart of GetDataTable. As in GetDataSetAsync, only the open is awaited and
        // the Fill is synchronous.
        var dataTable = new DataTable();
        try
        {
            var conn = Connection;
            if (conn.State != ConnectionState.Open) await conn.OpenAsync().ConfigureAwait(false);
            using (var command = conn.CreateCommand())
            {
                FillCommandProperties(command, query, parameters, commandTimeout);
                using (var dataAdapter = conn.CreateDataAdapter(command))
                {
                    dataAdapter.Fill(dataTable);
                }
                command.Close();
            }
        }
        catch (Exception ex)
        {
            if (_logger != null) _logger.LogError(ex, nameof(GetDataTableAsync));
        }
        return dataTable;
    }

    /// <summary>
    /// Passes the raw reader, positioned before the first row, to selector, which must make its own
    /// Read and NextResult calls to walk one or more result sets. The reader is closed as soon as
    /// selector returns, so selector must finish its reading by then and must not keep the reader.
    /// Exceptions are not caught here.
    /// </summary>
    public async Task GetMultipleDataListAsync(string query, List<DBParameter> parameters, Action<IDataReader> selector,
       CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            // Passing CommandBehavior.CloseConnection closes the shared connection when the reader
            // closes; the next call reopens it because of the state check above.
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                selector(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
    }
    /// <summary>
    /// Synchronous form of GetMultipleDataListAsync, with the same contract for selector.
    /// </summary>
    public void GetMultipleDataList(string query, List<DBParameter> parameters, Action<IDataReader> selector,
       CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = cmd.ExecuteReader(commandBehavior))
            {
                selector(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
            cmd.Dispose();
        }
    }

    #region Extensions

    /// <summary>
    /// Fill entity data async
    /// </summary>
    /// <typeparam name="T">Type of entity </typeparam>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="selector">select data </param>
    /// <param name="commandBehavior">command behavior </param>
    /// <param name="commandTimeout">comand timeout by second</param>
    /// <returns>list entity</returns>
    public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        // selector is called once per row, after each successful ReadAsync, and builds one item
        // from the current row. Null results are dropped, so a selector can skip a row by
        // returning null; for a non-nullable value type nothing is ever dropped. An empty result
        // gives an empty list.
        var items = new List<T>();
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                // Reads only the first result set; NextResult is never called.
                while (await rdr.ReadAsync())
                {
                    var item = selector(rdr);
                    if (item != null) items.Add(item);
                }
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return items;
    }

    /// <summary>
    /// Works like the selector overload above, but each selectorAsync call is awaited before the
    /// next ReadAsync, so rows are handled one at a time and in order.
    /// </summary>
    public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        var items = new List<T>();
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                while (await rdr.ReadAsync())
                {
                    var item = await selectorAsync(rdr);
                    if (item != null) items.Add(item);
                }
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return items;
    }

    /// <summary>
    /// Maps every row of the first result set to a new T by column name through MapToListAsync.
    /// Parameters may be left out for queries that have no placeholders.
    /// </summary>
    public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
    {
        var items = new List<T>();
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                // Replaces the empty list created above with the mapped one.
                items = await MapToListAsync<T>(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return items;
    }

    /// <summary>
    /// Builds a map from upper-cased property name to PropertyInfo once per call. Then, for each
    /// row, it creates a T and copies every non-null column whose name matches a writable property.
    /// Example: columns USERID and Name fill properties UserId and NAME, while a column user_id
    /// matches nothing and is ignored. A property with no matching column, or whose column is
    /// DBNull, keeps the value the parameterless constructor gave it.
    /// </summary>
    public async Task<List<T>> MapToListAsync<T>(IDataReader dr) where T : new()
    {
        var items = new List<T>();
        var businessEntityType = typeof(T);
        // Keys are upper-cased names. If two properties give the same upper-cased name, the one
        // enumerated later replaces the earlier one.
        var hash = new Hashtable();

        var properties = businessEntityType.GetProperties();
        foreach (var info in properties)
        {
            hash[info.Name.ToUpper()] = info;
        }
        while (await dr.ReadAsync())
        {
            T item = new T();
            for (var index = 0; index < dr.FieldCount; index++)
            {
                // A Hashtable lookup for a missing key returns null, so the cast yields null and
                // the column is skipped.
                PropertyInfo info = (PropertyInfo)hash[dr.GetName(index).ToUpper()];
                // The DBNull check finds the column again by the property's name, not by index.
                if ((info != null) && info.CanWrite && (!dr.IsDBNull(dr.GetOrdinal(info.Name))))
                {
                    // SetValue does no conversion. The column's runtime type must be assignable to
                    // the property type, or it throws (for example when a 64-bit integer column
                    // meets an int property), and that exception reaches the caller.
                    info.SetValue(item, await dr.GetValueAsync<object>(index), null);
                }
            }
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Fill data 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="query">Sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="selector">select function</param>
    /// <param name="commandBehavior">command behavior</param>
    /// <param name="commandTimeout">commandTimeout</param>
    /// <returns>data object</returns>
    public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        // Reads only the first row. If there are no rows the method returns default(T), which is
        // null for reference types; any rows after the first are discarded.
        var item = default(T);
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                if (await rdr.ReadAsync()) item = selector(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return item;
    }

    /// <summary>
    /// Awaited-selector form of the method above. The same first-row-only rule applies, and
    /// default(T) is returned when there are no rows.
    /// </summary>
    public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        var item = default(T);
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                if (await rdr.ReadAsync()) item = await selectorAsync(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return item;
    }

    /// <summary>
    /// Fill data 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="query">Sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="commandBehavior">command behavior</param>
    /// <param name="commandTimeout">commandTimeout</param>
    /// <returns>data object</returns>
    public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
    {
        // Returns default(T), which is null for a class, when there are no rows; otherwise returns
        // the first row mapped by MapToAsync.
        var item = default(T);
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = await cmd.ExecuteReaderAsync(commandBehavior))
            {
                if (await rdr.ReadAsync()) item = await MapToAsync<T>(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return item;
    }

    /// <summary>
    /// Fill data model 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="dr">Datareader</param>
    /// <returns>data object</returns>
    public async Task<T> MapToAsync<T>(IDataReader dr) where T : new()
    {
        // Maps only the row the reader is on, so the caller must already have advanced it with
        // Read or ReadAsync. The name map is rebuilt on every call, using the same matching and
        // DBNull rules as MapToListAsync.
        var businessEntityType = typeof(T);
        var hash = new Hashtable();

        var properties = businessEntityType.GetProperties();
        foreach (var info in properties)
        {
            hash[info.Name.ToUpper()] = info;
        }
        var item = new T();
        for (var index = 0; index < dr.FieldCount; index++)
        {
            var info = (PropertyInfo)hash[dr.GetName(index).ToUpper()];
            if ((info != null) && info.CanWrite && (!dr.IsDBNull(dr.GetOrdinal(info.Name))))
            {
                info.SetValue(item, await dr.GetValueAsync<object>(index), null);
            }
        }
        return item;
    }
    #endregion

    #region Excute command

    /// <summary>
    /// Excute command async
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <returns></returns>
    public async Task<int> ExecuteSqlCommandAsync(string query, params object[] parameters)
    {
        // Values are bound by position as @p0, @p1 and so on. For example, the query "UPDATE T SET
        // A = @p0 WHERE Id = @p1" with values (5, 7) sets A to 5 for Id 7. No timeout is set, so
        // the command keeps the provider default.
        var affectedRows = 0;
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters);
            affectedRows = await cmd.ExecuteNonQueryAsync();
            cmd.Close();
        }
        return affectedRows;
    }

    /// <summary>
    /// Excute command async
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <returns></returns>
    public async Task<int> ExecuteSqlCommandAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
    {
        // Named-parameter form. Each DBParameter's Key becomes the parameter name exactly as
        // given, so it must match the placeholder syntax the provider expects.
        var affectedRows = 0;
        var conn = Connection;
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            affectedRows = await cmd.ExecuteNonQueryAsync();
            cmd.Close();
        }
        return affectedRows;
    }
    #endregion
    #region sync
    /// <summary>
    /// Fill entity data  
    /// </summary>
    /// <typeparam name="T">Type of entity </typeparam>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="selector">select data </param>
    /// <param name="commandBehavior">command behavior </param>
    /// <param name="commandTimeout">command timeout</param>
    /// <returns>list entity</returns>
    public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        // Synchronous form of the selector-based GetEntityDataListAsync. Null items are dropped
        // and only the first result set is read.
        var items = new List<T>();
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = cmd.ExecuteReader(commandBehavior))
            {
                while (rdr.Read())
                {
                    var item = selector(rdr);
                    if (item != null) items.Add(item);
                }
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return items;
    }

    public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
    {
        // Synchronous reflection-mapping form; MapToList consumes every row of the first result
        // set.
        var items = new List<T>();
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = cmd.ExecuteReader(commandBehavior))
            {
                items = MapToList<T>(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return items;
    }

    public List<T> MapToList<T>(IDataReader dr) where T : new()
    {
        // Uses the same case-insensitive matching and DBNull rules as MapToListAsync, with
        // synchronous Read and GetValue.
        var items = new List<T>();
        var businessEntityType = typeof(T);
        var hash = new Hashtable();

        var properties = businessEntityType.GetProperties();
        foreach (var info in properties)
        {
            hash[info.Name.ToUpper()] = info;
        }
        while (dr.Read())
        {
            var item = new T();
            for (var index = 0; index < dr.FieldCount; index++)
            {
                PropertyInfo info = (PropertyInfo)hash[dr.GetName(index).ToUpper()];
                if ((info != null) && info.CanWrite && (!dr.IsDBNull(dr.GetOrdinal(info.Name))))
                {
                    info.SetValue(item, dr.GetValue(index), null);
                }
            }
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Fill data 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="query">Sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="selector">select function</param>
    /// <param name="commandBehavior">command behavior</param>
    /// <param name="commandTimeout">command timeout</param>
    /// <returns>data object</returns>
    public T GetEntityData<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
    {
        // Only the first row goes through selector; with no rows the method returns default(T).
        var item = default(T);
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = cmd.ExecuteReader(commandBehavior))
            {
                if (rdr.Read()) item = selector(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return item;
    }

    /// <summary>
    /// Fill data 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="query">Sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <param name="commandBehavior">command behavior</param>
    /// <param name="commandTimeout">command timeout</param>
    /// <returns>data object</returns>
    public T GetEntityData<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
    {
        // The first row is mapped by MapTo; with no rows the method returns default(T).
        var item = default(T);
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            using (var rdr = cmd.ExecuteReader(commandBehavior))
            {
                if (rdr.Read()) item = MapTo<T>(rdr);
                rdr.Close();
                rdr.Dispose();
            }
            cmd.Close();
        }
        return item;
    }

    /// <summary>
    /// Fill data model 
    /// </summary>
    /// <typeparam name="T">Object of type</typeparam>
    /// <param name="dr">Datareader</param>
    /// <returns>data object</returns>
    public T MapTo<T>(IDataReader dr) where T : new()
    {
        // Maps only the current row, so the caller must have called Read first; the name map is
        // rebuilt on each call.
        var businessEntityType = typeof(T);
        var hash = new Hashtable();

        var properties = businessEntityType.GetProperties();
        foreach (var info in properties)
        {
            hash[info.Name.ToUpper()] = info;
        }
        var item = new T();
        for (var index = 0; index < dr.FieldCount; index++)
        {
            var info = (PropertyInfo)hash[dr.GetName(index).ToUpper()];
            if ((info != null) && info.CanWrite && (!dr.IsDBNull(dr.GetOrdinal(info.Name))))
            {
                info.SetValue(item, dr.GetValue(index), null);
            }
        }
        return item;
    }

    #endregion
    #region Excute command

    /// <summary>
    /// Excute command 
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <returns></returns>
    public int ExecuteSqlCommand(string query, params object[] parameters)
    {
        // Synchronous positional form: values bind as @p0, @p1 in argument order, and no timeout
        // is set.
        var affectedRows = 0;
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters);
            affectedRows = cmd.ExecuteNonQuery();
            cmd.Close();
        }
        return affectedRows;
    }

    /// <summary>
    /// Excute command 
    /// </summary>
    /// <param name="query">sql query</param>
    /// <param name="parameters">list query parameters</param>
    /// <returns></returns>
    public int ExecuteSqlCommand(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
    {
        // Synchronous named-parameter form; a null list runs the query with no parameters.
        var affectedRows = 0;
        var conn = Connection;
        if (conn.State != ConnectionState.Open) conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            FillCommandProperties(cmd, query, parameters, commandTimeout);
            affectedRows = cmd.ExecuteNonQuery();
            cmd.Close();
        }
        return affectedRows;
    }
    #endregion
    /// <summary>
    /// Prepares a command for every list-based method above. It always sets CurrentTransaction from
    /// the base, so the command joins any transaction the base has open. It chooses the command
    /// type from the shape of the query: more than one space-separated token means SQL text,
    /// otherwise a stored procedure name. Example: "SELECT * FROM Users" splits into four tokens
    /// and runs as text, while "GetUsers" is one token and runs as a procedure.
    /// </summary>
    private void FillCommandProperties(IDbCommand cmd, string query, List<DBParameter> parameters = null, int commandTimeout = 30)
    {
        cmd.CommandTimeout = commandTimeout;
        cmd.Transaction = CurrentTransaction;
        cmd.CommandText = query;
        // Only the space character separates tokens, so text broken only by tabs or line breaks
        // counts as one token. A null query gives null, the comparison is false, and the type
        // becomes StoredProcedure.
        if (query?.Trim().Split(" ").Length > 1)
            cmd.CommandType = CommandType.Text;
        else
            cmd.CommandType = CommandType.StoredProcedure;

        // A null list adds no parameters. Otherwise parameters are added in list order, each named
        // exactly by its Key.
        if (parameters != null)
        {
            for (var i = 0; i < parameters.Count; i++)
            {
                var p = parameters[i];
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = p.Key;
                parameter.Value = p.Value;
                cmd.Parameters.Add(parameter);
            }
        }
    }

    /// <summary>
    /// Positional variant used by the params overloads. It uses the same text-or-procedure rule but
    /// sets no CommandTimeout.
    /// </summary>
    private void FillCommandProperties(IDbCommand cmd, string query, params object[] parameters)
    {
        cmd.Transaction = CurrentTransaction;
        cmd.CommandText = query;
        if (query?.Trim().Split(" ").Length > 1)
            cmd.CommandType = CommandType.Text;
        else
            cmd.CommandType = CommandType.StoredProcedure;
        // A call with no extra arguments passes an empty array, so no parameters are added;
        // otherwise index i yields names @p0, @p1 in argument order.
        if (parameters != null)
        {
            for (var i = 0; i < parameters.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = $"@p{i}";
                p.Value = parameters[i];
                cmd.Parameters.Add(p);
            }
        }
    }

    /// <summary>
    /// Drops the logger reference before the base class disposes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _logger = null;
        base.Dispose(disposing);
    }
}
