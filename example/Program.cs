// The calling program's part: register the provider, configure the library, and use a DBService.
using System.Data.Common;
using ALVOVIA.Data;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

// The name registered here must match ProviderName in the settings below, since the entry names
// its provider only by that string.
DbProviderFactories.RegisterFactory("MySqlConnector", MySqlConnectorFactory.Instance);

// The ALVOVIA_DB environment variable wins; otherwise a local server with a fixed database and
// user is used.
var connectionString = Environment.GetEnvironmentVariable("ALVOVIA_DB")
    ?? "Server=localhost;Database=alvovia;User ID=alvovia;Password=alvovia";
var services = new ServiceCollection();
services.AddDBFactory(new List<DBSettings>
{
    new DBSettings { Key = "main", WriteConnectionString = connectionString, ProviderName = "MySqlConnector" }
});

using var provider = services.BuildServiceProvider();
// The service is disposed at the end, before the provider that built it.
using var db = provider.GetRequiredService<IDBFactory>().GetDbContext("main");

db.ExecuteSqlCommand("CREATE TABLE IF NOT EXISTS example_names (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100) NOT NULL)");
// Each command-line argument becomes one row and is bound to @p0, not pasted into the SQL.
foreach (var name in args)
    db.ExecuteSqlCommand("INSERT INTO example_names (Name) VALUES (@p0)", name);

foreach (var row in db.GetEntityDataList<NameRow>("SELECT Id, Name FROM example_names ORDER BY Id"))
    Console.WriteLine($"{row.Id}\t{row.Name}");

class NameRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
