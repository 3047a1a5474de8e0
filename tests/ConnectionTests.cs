/*
 * Checks how the factory picks a settings entry and a connection string, and how a single
 * registered context picks its string. Each case asks the server for DATABASE() and compares it
 * with the database in Db.Write or Db.Read, so the answer shows which string was used.
 */
using ALVOVIA.Data;
using Microsoft.Extensions.DependencyInjection;

namespace ALVOVIA.Data.Tests;

public class ConnectionTests
{
    [Fact]
    public void AddDBFactoryPicksTheEntryAndItsReadOrWriteString()
    {
        var factory = Db.Factory(
            new DBSettings { Key = "main", Keys = new List<string> { "primary" }, WriteConnectionString = Db.Write, ReadConnectionString = Db.Read, ProviderName = Db.Provider },
            new DBSettings { Key = "reports", ReadConnectionString = Db.Read, ProviderName = Db.Provider });

        string Database(string key, bool? isReadOnly = null)
        {
            using var db = factory.GetDbContext(key, isReadOnly);
            return Db.Database(db);
        }

        // "MAIN" and "Primary" match the key "main" and its alias "primary" regardless of case,
        // and a blank key falls back to the first entry.
        Assert.Equal("alvovia", Database("MAIN"));
        Assert.Equal("alvovia", Database("Primary"));
        Assert.Equal("alvovia", Database(" "));
        // True selects the read string, and false keeps the write string; "reports" has only a
        // read string, so with no flag it uses that.
        Assert.Equal("information_schema", Database("main", true));
        Assert.Equal("alvovia", Database("main", false));
        Assert.Equal("information_schema", Database("reports"));

        // Asking to write where no write string exists fails like an unknown key, and a factory
        // built from no settings fails the same way.
        var missingWrite = Assert.Throws<Exception>(() => factory.GetDbContext("reports", false));
        Assert.Equal("DB Conecctions not configured!", missingWrite.Message);
        var unknown = Assert.Throws<Exception>(() => factory.GetDbContext("archive"));
        Assert.Equal("DB Conecctions not configured!", unknown.Message);
        var empty = Assert.Throws<Exception>(() => Db.Factory());
        Assert.Equal("DB Conecctions not configured!", empty.Message);
    }

    [Fact]
    public void AddDBContextRunsOnTheWriteStringElseTheReadString()
    {
        string Database(string write)
        {
            var services = new ServiceCollection();
            services.AddDBContext(new DBSettings { WriteConnectionString = write, ReadConnectionString = Db.Read, ProviderName = Db.Provider });
            using var db = services.BuildServiceProvider().GetRequiredService<IDBService>();
            return Db.Database(db);
        }

        Assert.Equal("alvovia", Database(Db.Write));
        // An empty write string makes the context fall back to the read string.
        Assert.Equal("information_schema", Database(""));
    }
}
