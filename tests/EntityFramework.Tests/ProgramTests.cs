/*
 * Runs the program as its own process against a new SQLite file in a temporary directory, then
 * checks its output and that the database file remains after it stops.
 */
namespace EntityFramework.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Program_CreatesItsDatabase_SavesAndReadsANote_AndItsReadCacheLoadsIt()
    {
        var data = Directory.CreateTempSubdirectory("backend-data").FullName;
        using (var program = RunningProgram.Start("--Database:ConnectionString", $"Data Source={Path.Combine(data, "backend.db")}"))
        {
            await program.WaitForAsync("Note cache loaded: 1 notes");
            Assert.Contains("Database ready: 1 notes", program.Output);
        }
        Assert.True(File.Exists(Path.Combine(data, "backend.db")));
        Directory.Delete(data, true);
    }
}
