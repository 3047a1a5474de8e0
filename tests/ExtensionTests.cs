/*
 * Checks the reader and DataRow helpers on one row holding 42, a NULL, 'abc' and the text '1,
 * 2,,3'. GetValue is expected to cast the stored value and ConvertTo to convert it to another
 * type. Both return a supplied default for NULL, and ConvertValueToList splits text into typed
 * items.
 */
using ALVOVIA.Data;

namespace ALVOVIA.Data.Tests;

public class ExtensionTests
{
    const string Query = "SELECT i, n, s, list FROM helpers";

    static IDBService WithHelpers() => Db.Open(
        "CREATE TEMPORARY TABLE helpers (i INT, n INT NULL, s VARCHAR(20), list VARCHAR(20))",
        "INSERT INTO helpers VALUES (42, NULL, 'abc', '1, 2,,3')");

    [Fact]
    public async Task ReaderHelpersReadConvertAndSplit()
    {
        using var db = WithHelpers();

        Assert.True(db.GetEntityData(Query, null, r =>
        {
            Assert.Equal(42, r.GetValue<int>("i"));
            Assert.Equal(42, r.GetValue<int?>("i"));
            Assert.Null(r.GetValue<int?>("n"));
            Assert.Equal(7, r.GetValue("n", 7));
            Assert.Null(r.GetValue("n"));
            Assert.Equal("abc", r.GetValue<string>("s"));
            // GetValue does not widen INT to long and throws InvalidCastException, while ConvertTo
            // converts.
            Assert.Throws<InvalidCastException>(() => r.GetValue<long>("i"));
            Assert.Equal(42L, r.ConvertTo<long>("i"));
            Assert.Equal(42m, r.ConvertTo<decimal?>("i"));
            Assert.Equal(-1, r.ConvertTo("n", -1));
            // '1, 2,,3' gives 1, 2 and 3: spaces around items are ignored and the empty piece
            // between the commas is dropped.
            Assert.Equal(new[] { 1, 2, 3 }, r.ConvertValueToList<int>("list", ","));
            Assert.Empty(r.ConvertValueToList<int>(1));
            return true;
        }));

        Assert.True(await db.GetEntityDataAsync(Query, null, async r =>
        {
            Assert.Equal(42, await r.GetValueAsync<int>("i"));
            Assert.Null(await r.GetValueAsync<int?>("n"));
            Assert.Null(await r.GetValueAsync("n"));
            Assert.Equal("abc", await r.GetValueAsync("s"));
            Assert.Equal(42L, await r.ConvertToAsync<long>(0));
            Assert.Equal(5L, await r.ConvertToAsync(1, 5L));
            return true;
        }));
    }

    [Fact]
    public void RowHelpersReadConvertAndSplit()
    {
        using var db = WithHelpers();
        var row = db.GetDataTable(Query, null).Rows[0];

        Assert.Equal(42, row.GetValue<int>("i"));
        Assert.Null(row.GetValue<int?>("n"));
        // A column that is absent from the row yields the supplied default, 5.
        Assert.Equal(5, row.GetValue("missing", 5));
        Assert.Equal("abc", row.GetValue<string>("s"));
        Assert.Equal(42L, row.ConvertTo<long>("i"));
        Assert.Equal(9m, row.ConvertTo("n", 9m));
        // Without a separator the text still splits on commas; a single number gives a one-item
        // list and NULL gives an empty one.
        Assert.Equal(new[] { 1, 2, 3 }, row.ConvertValueToList<int>("list"));
        Assert.Equal(new[] { 42 }, row.ConvertValueToList<int>("i"));
        Assert.Empty(row.ConvertValueToList<int>("n"));
    }
}
