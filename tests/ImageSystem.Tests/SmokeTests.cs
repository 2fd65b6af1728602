using Microsoft.Data.Sqlite;
public class SmokeTests
{
    [Fact]
    public void SqliteOpens()
    {
        using var c = new SqliteConnection("Data Source=:memory:");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "select sqlite_version()";
        Assert.NotNull(cmd.ExecuteScalar());
    }
}
