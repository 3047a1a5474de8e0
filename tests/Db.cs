using System.Data.Common;
using ALVOVIA.Data;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace ALVOVIA.Data.Tests;

/// <summary>
/// Joins the library as a calling program does: the provider registered under the settings' name,
/// then AddDBFactory or AddDBContext on a ServiceCollection.
/// </summary>
static class Db
{
    public const string Provider = "MySqlConnector";

    public static readonly string Write = Environment.GetEnvironmentVariable("ALVOVIA_DB")
        ?? "Server=localhost;Database=alvovia;User ID=alvovia;Password=alvovia";

    // Same server and user, another default database, so DATABASE() tells which string was taken.
    public static readonly string Read = new MySqlConnectionStringBuilder(Write) { Database = "information_schema" }.ConnectionString;

    static Db() => DbProviderFactories.RegisterFactory(Provider, MySqlConnectorFactory.Instance);

    public static IDBFactory Factory(params DBSettings[] settings)
    {
        var services = new ServiceCollection();
        services.AddDBFactory(settings.ToList());
        return services.BuildServiceProvider().GetRequiredService<IDBFactory>();
    }

    /// <summary>A DBService on the first entry, after running each setup command on it.</summary>
    public static IDBService Open(params string[] setup)
    {
        var db = Factory(new DBSettings { Key = "main", WriteConnectionString = Write, ProviderName = Provider }).GetDbContext("");
        foreach (var command in setup)
            db.ExecuteSqlCommand(command);
        return db;
    }

    public static string Database(IDBService db) =>
        db.GetEntityData("SELECT DATABASE()", null, r => r.GetValue<string>(0));
}
