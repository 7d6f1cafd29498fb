using CynoVo.Data;
using Microsoft.Data.Sqlite;

namespace CynoVo.Tests;

/// <summary>A real Db on a new temporary file, initialised the way the program opens it.</summary>
public sealed class TempDb : IDisposable
{
    public string File { get; } = Path.Combine(Path.GetTempPath(), $"cynovo-test-{Guid.NewGuid():N}.db");
    public Db Db { get; }

    public TempDb()
    {
        Db = new Db(File);
        Db.Init();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { File, File + "-wal", File + "-shm" })
            if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
    }
}
