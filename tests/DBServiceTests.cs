/*
 * Runs DBService against a live MySQL server through Db.Open, covering commands, DataSet and
 * DataTable reads, selectors, property mapping, multiple result sets, stored procedures,
 * transactions and command creation. MySQL keeps a temporary table only in the session that
 * created it, so tests using one rely on the service sending later queries over that session. Sync
 * and async variants run on the same data and must agree.
 */
using System.Data;
using ALVOVIA.Data;
using MySqlConnector;

namespace ALVOVIA.Data.Tests;

public class DBServiceTests
{
    /// <summary>
    /// Nick's "unset" default shows whether a NULL column was skipped, and Computed has no setter,
    /// so it must stay "fixed" even though the table has a computed column.
    /// </summary>
    public class Person
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Nick { get; set; } = "unset";
        public string Computed => "fixed";
    }

    /// <summary>
    /// The column names ID and USERNAME differ in case from the properties, so mapping must ignore
    /// case; ada and alan have a NULL nick.
    /// </summary>
    static IDBService WithPeople() => Db.Open(
        "CREATE TEMPORARY TABLE people (ID INT, USERNAME VARCHAR(20), nick VARCHAR(20) NULL, computed VARCHAR(20))",
        "INSERT INTO people VALUES (1, 'ada', NULL, 'x'), (2, 'grace', 'g', 'y'), (3, 'alan', NULL, 'z')");

    [Fact]
    public async Task ExecuteSqlCommandBindsPositionalAndNamedParameters()
    {
        using var db = Db.Open("CREATE TEMPORARY TABLE exec_rows (id INT, name VARCHAR(20) NULL, code VARCHAR(5) NULL)");

        Assert.Equal(1, db.ExecuteSqlCommand("INSERT INTO exec_rows VALUES (@p0, @p1, @p2)", 1, "a", "x"));
        // @p1 appears twice but is bound once, giving the rows (2, b) and (3, b), so two rows are
        // affected.
        Assert.Equal(2, await db.ExecuteSqlCommandAsync("INSERT INTO exec_rows VALUES (@p0, @p1, NULL), (@p2, @p1, NULL)", 2, "b", 3));
        // The expected row "4:NULL:N" means the whitespace-only name is stored as NULL and the
        // third item "N" replaces the empty code.
        Assert.Equal(1, db.ExecuteSqlCommand("INSERT INTO exec_rows VALUES (@id, @name, @code)",
            new DBParameters { { "@id", 4 }, { "@name", "  " }, { "@code", "", "N" } }));
        // Only rows 2 and 3 still have a NULL code, because row 1 has x and row 4 has N, so the
        // count is 2.
        Assert.Equal(2, await db.ExecuteSqlCommandAsync("UPDATE exec_rows SET code = @code WHERE code IS NULL",
            new DBParameters { { "@code", "z" } }));

        var rows = db.GetEntityDataList("SELECT id, name, code FROM exec_rows ORDER BY id", null,
            r => $"{r.GetValue<int>(0)}:{r.GetValue<string>(1) ?? "NULL"}:{r.GetValue<string>(2)}");
        Assert.Equal(new[] { "1:a:x", "2:b:z", "3:b:z", "4:NULL:N" }, rows);
    }

    [Fact]
    public async Task DataSetAndDataTableHoldEachResultSetAndSwallowErrors()
    {
        using var db = Db.Open();
        const string two = "SELECT 1 AS a; SELECT 'b' AS b UNION SELECT 'c'";
        var named = new DBParameters { { "@v", "q" } };

        // The script yields two result sets, and the second holds the two UNION rows, b and c.
        foreach (var ds in new[] { db.GetDataSet(two, null), await db.GetDataSetAsync(two, null) })
        {
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(2, ds.Tables[1].Rows.Count);
        }
        foreach (var dt in new[] { db.GetDataTable("SELECT @v AS v", named), await db.GetDataTableAsync("SELECT @v AS v", named) })
            Assert.Equal("q", dt.Rows[0]["v"]);

        // A failing query is expected to give an empty DataSet or DataTable rather than throw.
        Assert.Empty(db.GetDataSet("SELECT * FROM no_such_table", null).Tables);
        Assert.Empty(db.GetDataTable("SELECT * FROM no_such_table", null).Rows);
        Assert.Empty((await db.GetDataTableAsync("SELECT * FROM no_such_table", null)).Columns);
    }

    [Fact]
    public async Task SelectorsDropNullsAndAnEmptyResultGivesDefault()
    {
        using var db = WithPeople();
        const string all = "SELECT id, username, nick FROM people ORDER BY id";
        const string none = "SELECT username FROM people WHERE id > @id";
        var noRow = new DBParameters { { "@id", 9 } };

        // A selector that returns null drops that row, and only grace has a non-NULL nick.
        Assert.Equal(new[] { "grace" }, db.GetEntityDataList(all, null, r => r.IsDBNull(2) ? null : r.GetString(1)));
        Assert.Equal(new[] { "grace" }, await db.GetEntityDataListAsync(all, null, r => r.IsDBNull(2) ? null : r.GetString(1)));
        Assert.Equal(new[] { "grace" }, await db.GetEntityDataListAsync(all, null,
            async r => await r.GetValueAsync<string>("nick") == null ? null : r.GetString(1)));

        // Only the first row is used, giving ada; when nothing matches id > 9, the result is the
        // default, null.
        Assert.Equal("ada", db.GetEntityData(all, null, r => r.GetString(1)));
        Assert.Equal("ada", await db.GetEntityDataAsync(all, null, r => r.GetString(1)));
        Assert.Equal("ada", await db.GetEntityDataAsync(all, null, r => Task.FromResult(r.GetString(1))));
        Assert.Null(db.GetEntityData(none, noRow, r => r.GetString(0)));
        Assert.Null(await db.GetEntityDataAsync(none, noRow, r => r.GetString(0)));
        Assert.Null(await db.GetEntityDataAsync(none, noRow, r => Task.FromResult(r.GetString(0))));
    }

    [Fact]
    public async Task MappingMatchesColumnsByNameAndSkipsNullsAndReadOnlyProperties()
    {
        using var db = WithPeople();
        const string query = "SELECT * FROM people ORDER BY id";

        foreach (var people in new[] { db.GetEntityDataList<Person>(query), await db.GetEntityDataListAsync<Person>(query) })
        {
            Assert.Equal(new[] { 1, 2, 3 }, people.Select(p => p.Id));
            Assert.Equal(new[] { "ada", "grace", "alan" }, people.Select(p => p.UserName));
            Assert.Equal(new[] { "unset", "g", "unset" }, people.Select(p => p.Nick));
            Assert.All(people, p => Assert.Equal("fixed", p.Computed));
        }
        foreach (var person in new[] { db.GetEntityData<Person>(query), await db.GetEntityDataAsync<Person>(query) })
            Assert.Equal((1, "ada", "unset"), (person.Id, person.UserName, person.Nick));
        Assert.Null(db.GetEntityData<Person>("SELECT * FROM people WHERE id = 0"));
    }

    [Fact]
    public async Task MultipleDataListWalksEveryResultSet()
    {
        using var db = WithPeople();
        const string query = "SELECT username FROM people ORDER BY id; SELECT COUNT(*) FROM people";
        var seen = new List<string>();
        // The callback gets the reader before its first row and must move to the second set
        // itself; COUNT(*) is read through ConvertTo.
        void Walk(IDataReader r)
        {
            while (r.Read()) seen.Add(r.GetString(0));
            Assert.True(r.NextResult());
            while (r.Read()) seen.Add(r.ConvertTo<int>(0).ToString());
        }

        db.GetMultipleDataList(query, null, Walk);
        await db.GetMultipleDataListAsync(query, null, Walk);
        // The sync and async calls each add four items to the shared list, giving eight.
        Assert.Equal(new[] { "ada", "grace", "alan", "3", "ada", "grace", "alan", "3" }, seen);
    }

    [Fact]
    public void OneWordQueryRunsAsStoredProcedure()
    {
        using var db = Db.Open("DROP PROCEDURE IF EXISTS test_add",
            "CREATE PROCEDURE test_add(IN a INT, IN b INT) SELECT a + b AS total");

        // The name is trimmed, and a single word runs as a stored procedure with @a and @b bound
        // by name: 2 + 3 gives 5.
        Assert.Equal(5, db.GetEntityData("  test_add ", new DBParameters { { "@a", 2 }, { "@b", 3 } }, r => r.ConvertTo<int>("total")));
    }

    [Fact]
    public async Task CommandsJoinTheTransactionAndTheServiceWorksAfterItEnds()
    {
        // tx_rows is a real InnoDB table, so a rollback undoes inserts and the second connection
        // sees only committed rows.
        using var db = Db.Open("DROP TABLE IF EXISTS tx_rows", "CREATE TABLE tx_rows (id INT) ENGINE=InnoDB");
        using var other = Db.Open();
        int Count(IDBService s) => s.GetEntityData("SELECT COUNT(*) FROM tx_rows", null, r => r.ConvertTo<int>(0));

        var tx = db.BeginTransaction();
        Assert.Same(tx, db.CurrentTransaction);
        await db.ExecuteSqlCommandAsync("INSERT INTO tx_rows VALUES (@p0)", 1);
        // A command from CreateCommand made while the transaction is open joins it, so there are
        // two rows that other cannot yet see.
        using (var command = ((DbContext)db).CreateCommand("INSERT INTO tx_rows VALUES (3)"))
            command.ExecuteNonQuery();
        Assert.Equal(2, Count(db));
        Assert.Equal(0, Count(other));
        // Rollback clears CurrentTransaction and removes both rows, and a new transaction can then
        // begin on the same service.
        tx.Rollback();
        Assert.Null(db.CurrentTransaction);
        Assert.Equal(0, Count(db));

        tx = db.BeginTransaction();
        db.ExecuteSqlCommand("INSERT INTO tx_rows VALUES (@p0)", 2);
        tx.Commit();
        Assert.Equal(1, Count(db));
        Assert.Equal(1, Count(other));
    }

    [Fact]
    public void CreateCommandAndAdapterFollowTheProvider()
    {
        using var db = Db.Open();
        var context = (DbContext)db;

        var text = context.CreateCommand(" SELECT 1 ");
        Assert.Equal((CommandType.Text, "SELECT 1"), (text.CommandType, text.CommandText));
        var procedure = context.CreateCommand(" GetOrders ");
        Assert.Equal((CommandType.StoredProcedure, "GetOrders"), (procedure.CommandType, procedure.CommandText));
        // The adapter comes from the registered MySqlConnector factory.
        Assert.IsType<MySqlDataAdapter>(context.GetDbAdapter);
    }
}
