/*
 * Routes database access through a configurable set of connections and supplies helpers for query
 * parameters and typed column reads. AddDBFactory or AddDBContext register, in the service
 * container, the means to build a DBService from DBSettings, choosing a read or write connection
 * string. Callers pass query parameters as DBParameter lists, usually built through DBParameters,
 * to the IDBService query and command methods. Rows are read through IDataReader or DataRow
 * extensions that map database nulls to a default and convert each value to the requested type,
 * unwrapping Nullable<T> first.
 */
namespace ALVOVIA.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using System.Linq;
    using System.ComponentModel;
    using System.Data.Common;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Adds direct access to the connection and its transaction, plus methods that map reader rows
    /// to types with a parameterless constructor, on top of the query methods of IDBServiceBase.
    /// </summary>
    public interface IDBService : IDBServiceBase, IDisposable
    {
        public IDbConnection Connection { get; }

        public DbTransaction BeginTransaction();

        public DbTransaction CurrentTransaction { get; }

        public Task<List<T>> MapToListAsync<T>(IDataReader dr) where T : new();

        public Task<T> MapToAsync<T>(IDataReader dr) where T : new();

        public List<T> MapToList<T>(IDataReader dr) where T : new();

        public T MapTo<T>(IDataReader dr) where T : new();
    }

    /// <summary>
    /// Query methods come in sync and async pairs; each takes SQL text plus a DBParameter list, and
    /// commandTimeout defaults to 30, which ADO.NET treats as seconds. The overloads differ in how
    /// rows become results: a caller-supplied selector that receives the IDataReader, an async
    /// selector, or, for the overloads constrained to new(), a mapping left to the implementation.
    /// </summary>
    public interface IDBServiceBase : IDisposable
    {
        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters,
                Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector,
            CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, 
            Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters = null, 
            CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();

        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, 
            Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters = null, 
            CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();

        Task<int> ExecuteSqlCommandAsync(string query, params object[] parameters);

        Task<int> ExecuteSqlCommandAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30);

        List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters, 
            Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters = null, 
            CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();

        T GetEntityData<T>(string query, List<DBParameter> parameters, 
            Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        T GetEntityData<T>(string query, List<DBParameter> parameters = null, 
            CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();

        int ExecuteSqlCommand(string query, params object[] parameters);
        int ExecuteSqlCommand(string query, List<DBParameter> parameters = null, int commandTimeout = 30);

        Task<DataSet> GetDataSetAsync(string query, List<DBParameter> parameters, int commandTimeout = 30);

        Task<DataTable> GetDataTableAsync(string query, List<DBParameter> parameters, int commandTimeout = 30);

        DataSet GetDataSet(string query, List<DBParameter> parameters, int commandTimeout = 30);

        DataTable GetDataTable(string query, List<DBParameter> parameters, int commandTimeout = 30);

        /// <summary>
        /// Takes an Action rather than a Func, so the selector builds its own results from the
        /// reader and nothing is returned.
        /// </summary>
        Task GetMultipleDataListAsync(string query, List<DBParameter> parameters,
            Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);

        void GetMultipleDataList(string query, List<DBParameter> parameters,
            Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
    }

    public static class ServiceExtensions
    {
        /// <summary>
        /// Registers a singleton IDBFactory and a transient delegate that builds a DBService from a
        /// connection key and an optional read-only choice. The delegate captures the settings list
        /// itself, so each call sees whatever entries the list holds at that moment.
        /// </summary>
        public static void AddDBFactory(this IServiceCollection services, List<DBSettings> settings)
        {
            services.AddSingleton<IDBFactory, DBFactory>();

            // A null or empty list fails here, at registration, rather than on first use.
            if (settings == null || settings.Count == 0)
                throw new Exception("DB Conecctions not configured!");

            // The body runs on every call of the Func, and each call creates a new DBService.
            services.AddTransient(provider => new Func<string, bool?, IDBService>((connectionKey, isReadOnly) =>
            {
                string connectionString = "";

                DBSettings currentConn = null;

                // A blank key takes the first entry. Otherwise the match ignores case against Key
                // or any entry of Keys, a null Keys counts as no match, and the first matching
                // entry in list order wins; e.g. key "reports" matches an entry with Key "Main"
                // and Keys ["REPORTS"].
                if (string.IsNullOrWhiteSpace(connectionKey))
                    currentConn = settings.FirstOrDefault();
                else
                    currentConn = settings.FirstOrDefault(d => string.Compare(d.Key, connectionKey, true) == 0
                        || (d.Keys?.Any(k => string.Compare(k, connectionKey, true) == 0) ?? false));

                if (currentConn != null)
                {
                    // An explicit choice selects exactly one string with no fallback: true takes
                    // ReadConnectionString, false takes WriteConnectionString.
                    if (isReadOnly.HasValue)
                    {
                        if (isReadOnly.Value)
                            connectionString = currentConn.ReadConnectionString;
                        else
                            connectionString = currentConn.WriteConnectionString;
                    }
                    else
                    {
                        // With no choice the write string is preferred and the read string is used
                        // only when it is blank; e.g. an entry with only ReadConnectionString set
                        // serves an unspecified request but throws for isReadOnly false.
                        connectionString = currentConn.WriteConnectionString;

                        if (string.IsNullOrWhiteSpace(connectionString))
                            connectionString = currentConn.ReadConnectionString;
                    }
                }

                // Also covers an unmatched key: connectionString stays empty, so this throws
                // before the null currentConn is dereferenced below.
                if (string.IsNullOrWhiteSpace(connectionString))
                    throw new Exception("DB Conecctions not configured!");

                return new DBService(connectionString, currentConn.ProviderName, provider.GetService<ILogger<DBService>>());
            }));
        }

        public static void AddDBContext(this IServiceCollection services, DBSettings connectionInfo)
        {
            // A single connection with no key or read-only choice; the write string is preferred
            // and the read string used when it is blank. connectionInfo is read each time the
            // service is resolved, not at registration.
            services.AddTransient<IDBService, DBService>(provider =>
            {
                string connectionString = connectionInfo.WriteConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                    connectionString = connectionInfo.ReadConnectionString;

                return new DBService(connectionString, connectionInfo.ProviderName, provider.GetService<ILogger<DBService>>());
            });
        }
    }

    /// <summary>
    /// Parameter list whose Add overloads wrap a key and value in a DBParameter, so callers can
    /// write Add("id", 5) instead of constructing each parameter.
    /// </summary>
    public class DBParameters : List<DBParameter>
    {
        /// <summary>
        /// Adds a parameter whose value is DBNull.Value.
        /// </summary>
        public void Add(string key)
        {
            Add(new DBParameter(key));
        }

        public void Add(string key, object value)
        {
            Add(new DBParameter(key, value));
        }

        /// <summary>
        /// A string argument binds here rather than to the object overload, so blank strings become
        /// defaultValue or DBNull.Value; e.g. Add("name", "") stores DBNull.Value, not an empty
        /// string.
        /// </summary>
        public void Add(string key, string value, string defaultValue = null, bool isFunction = false)
        {
            Add(new DBParameter(key, value, defaultValue, isFunction));
        }
    }

    /// <summary>
    /// Named value for a query; the keyed constructors never leave Value as C# null, substituting
    /// DBNull.Value instead.
    /// </summary>
    public class DBParameter
    {
        object _value = null;

        public DBParameter()
        { }

        public DBParameter(string key)
        {
            Key = key;
            Value = DBNull.Value;
        }

        public DBParameter(string key, object value)
        {
            Key = key;
            Value = value ?? DBNull.Value;
        }

        public DBParameter(string key, string value, string defaultValue = null, bool isFunction = false)
        {
            Key = key;
            // Whitespace-only counts as blank: Value becomes defaultValue when one is given, else
            // DBNull.Value; e.g. ("name", "  ", "none") stores "none". A non-blank value is stored
            // as given, untrimmed.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (defaultValue == null)
                    Value = DBNull.Value;
                else
                    Value = defaultValue;
            }
            else
                Value = value;

            IsFunction = isFunction;
        }

        /// <summary>
        /// Set only through the string constructor; the other constructors leave it false.
        /// </summary>
        public bool IsFunction { get; private set; }
        public string Key { get; set; }

        public object Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
            }
        }
    }

    /// <summary>
    /// One named connection: AddDBFactory matches Key and the Keys aliases, ProviderName is passed
    /// to DBService, and the two strings let reads and writes use separate connection strings.
    /// </summary>
    public class DBSettings
    {
        public string Key { get; set; }

        public List<string> Keys { get; set; }

        public string ReadConnectionString { get; set; }

        public string WriteConnectionString { get; set; }

        public string ProviderName { get; set; }
    }

    /// <summary>
    /// Extension methods
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// The reader must be a DbDataReader; otherwise the as-cast yields null and the call throws
        /// NullReferenceException. The other async extensions below rely on the same cast.
        /// </summary>
        public static Task<bool> ReadAsync(this IDataReader reader)
        {
            return (reader as DbDataReader).ReadAsync();
        }

        /// <summary>
        /// Returns C# null, not DBNull.Value, for a database null; an unknown column name fails in
        /// GetOrdinal.
        /// </summary>
        public static object GetValue(this IDataReader reader, string columnName)
        {
            int index = reader.GetOrdinal(columnName);

            if (reader.IsDBNull(index))
                return null;

            return reader.GetValue(index);
        }

        public static T GetValue<T>(this IDataReader reader, string columnName, T defaultValue = default(T))
        {
            return GetValue<T>(reader, reader.GetOrdinal(columnName), defaultValue);
        }

        /// <summary>
        /// Returns defaultValue for a database null. Nullable&lt;T&gt; is unwrapped first so the
        /// checks below see, e.g., int for int?.
        /// </summary>
        public static T GetValue<T>(this IDataReader reader, int columnIndex, T defaultValue = default(T))
        {
            T value = defaultValue;

            if (!reader.IsDBNull(columnIndex))
            {
                Type t = typeof(T);

                if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                {
                    NullableConverter nullableConverter = new NullableConverter(t);
                    t = nullableConverter.UnderlyingType;
                }

                object val = reader.GetValue(columnIndex);

                // Value types are unboxed directly, so the column's runtime type must match
                // exactly: a short column read with GetValue<int> throws InvalidCastException,
                // while ConvertTo<int> returns it. Other types go through Convert.ChangeType, so a
                // number read as string becomes its text, e.g. 5 gives "5".
                if (t.IsValueType)
                    value = (T)val;
                else
                    value = (T)Convert.ChangeType(val, t);
            }

            return value;
        }

        public static T ConvertTo<T>(this IDataReader reader, string columnName, T defaultValue = default(T))
        {
            return reader.ConvertTo<T>(reader.GetOrdinal(columnName), defaultValue);
        }
        

        /// <summary>
        /// Same as GetValue&lt;T&gt; by index, except every type goes through Convert.ChangeType,
        /// which converts between IConvertible types; e.g. a decimal read as int is rounded half to
        /// even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static T ConvertTo<T>(this IDataReader reader, int columnIndex, T defaultValue = default(T))
        {
            T value = defaultValue;

            if (!reader.IsDBNull(columnIndex))
            {
                Type t = typeof(T);

                if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                {
                    NullableConverter nullableConverter = new NullableConverter(t);
                    t = nullableConverter.UnderlyingType;
                }

                object val = reader.GetValue(columnIndex);

                // For a Nullable T, ChangeType yields the underlying type and the boxed result
                // unboxes into T.
                value = (T)Convert.ChangeType(val, t);
            }

            return value;
        }

        /// <summary>
        /// Async counterpart of GetValue(columnName): both the null check and the read are awaited,
        /// and a database null gives C# null.
        /// </summary>
        public static async Task<object> GetValueAsync(this IDataReader reader, string columnName)
        {
            var rdr = reader as DbDataReader;

            var index = reader.GetOrdinal(columnName);
            if (await rdr.IsDBNullAsync(index))
                return null;

            return await rdr.GetFieldValueAsync<object>(index);
        }

        public static async Task<T> GetValueAsync<T>(this IDataReader reader, string columnName, T defaultValue = default(T))
        {
            return await reader.GetValueAsync<T>(reader.GetOrdinal(columnName), defaultValue);
        }

        /// <summary>
        /// Only the null check is awaited; the value itself is read synchronously with GetValue,
        /// then unboxed or converted as in the synchronous GetValue&lt;T&gt;.
        /// </summary>
        public static async Task<T> GetValueAsync<T>(this IDataReader reader, int columnIndex, T defaultValue = default(T))
        {
            T value = defaultValue;

            var rdr = reader as DbDataReader;
            if (!(await rdr.IsDBNullAsync(columnIndex)))
            {
                Type type = typeof(T);

                if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                {
                    NullableConverter nullableConverter = new NullableConverter(type);
                    type = nullableConverter.UnderlyingType;
                }

                object val = rdr.GetValue(columnIndex);

                if (type.IsValueType)
                    value = (T)val;
                else
                    value = (T)Convert.ChangeType(val, type);
            }

            return value;
        }

        /// <summary>
        /// Async counterpart of ConvertTo&lt;T&gt; by index; no column-name overload exists for it.
        /// </summary>
        public static async Task<T> ConvertToAsync<T>(this IDataReader reader, int columnIndex, T defaultValue = default(T))
        {
            T value = defaultValue;

            var rdr = reader as DbDataReader;
            if (!(await rdr.IsDBNullAsync(columnIndex)))
            {
                Type type = typeof(T);

                if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                {
                    NullableConverter nullableConverter = new NullableConverter(type);
                    type = nullableConverter.UnderlyingType;
                }

                object val = rdr.GetValue(columnIndex);

                value = (T)Convert.ChangeType(val, type);
            }

            return value;
        }

        /// <summary>
        /// Reads the column as text with GetString, so the column must hold a string, and hands it
        /// to the string extension ConvertToList with splitValue as separator. A database null or a
        /// blank string gives an empty list.
        /// </summary>
        public static List<T> ConvertValueToList<T>(this IDataReader reader, int columnIndex, string splitValue = ",")
        {
            List<T> list = new List<T>();

            if (!reader.IsDBNull(columnIndex))
            {
                var val = reader.GetString(columnIndex);

                if (!string.IsNullOrWhiteSpace(val))
                    list = val.ConvertToList<T>(splitValue);
            }

            return list;
        }

        /// <summary>
        /// Unlike the index overload, splitValue has no default here and must be passed.
        /// </summary>
        public static List<T> ConvertValueToList<T>(this IDataReader reader, string columnName, string splitValue)
        {
            return reader.ConvertValueToList<T>(reader.GetOrdinal(columnName), splitValue);
        }
    }

    /// <summary>
    /// Extension methods
    /// </summary>
    public static class DataRowExtensions
    {
        /// <summary>
        /// A column missing from the row's table, or a null in it, gives defaultValue rather than
        /// an error. Value types are unboxed directly as in the reader GetValue&lt;T&gt;, so the
        /// stored type must match; other types go through Convert.ChangeType.
        /// </summary>
        public static T GetValue<T>(this DataRow row, string columnName, T defaultValue = default(T))
        {
            T value = defaultValue;

            Type t = typeof(T);

            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                NullableConverter nullableConverter = new NullableConverter(t);
                t = nullableConverter.UnderlyingType;
            }

            if (row.Table.Columns.Contains(columnName))
            {
                if (!row.IsNull(columnName))
                {
                    if (t.IsValueType)
                        value = (T)row[columnName];
                    else
                        value = (T)Convert.ChangeType(row[columnName], t);
                }
            }

            return value;
        }

        /// <summary>
        /// Every type goes through Convert.ChangeType, so, e.g., a long column can be read as int
        /// when the value fits; an out-of-range value throws OverflowException.
        /// </summary>
        public static T ConvertTo<T>(this DataRow row, string columnName, T defaultValue = default(T))
        {
            T value = defaultValue;

            Type t = typeof(T);

            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                NullableConverter nullableConverter = new NullableConverter(t);
                t = nullableConverter.UnderlyingType;
            }

            if (row.Table.Columns.Contains(columnName))
            {
                if (!row.IsNull(columnName))
                    value = (T)Convert.ChangeType(row[columnName], t);
            }

            return value;
        }

        /// <summary>
        /// Passes the column's ToString text to ConvertToList; unlike the reader version, a
        /// whitespace-only value is not filtered out before that call. A missing column or a null
        /// gives an empty list.
        /// </summary>
        public static List<T> ConvertValueToList<T>(this DataRow row, string columnName, string splitValue = ",")
        {
            List<T> list = new List<T>();

            if (row.Table.Columns.Contains(columnName))
            {
                if (!row.IsNull(columnName))
                {
                    var val = row[columnName].ToString();

                    if (val != null)
                        list = val.ConvertToList<T>(splitValue);
                }
            }

            return list;
        }
    }
}
