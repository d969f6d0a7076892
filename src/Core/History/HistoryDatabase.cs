/*
 * Owns one open SQLite connection to the history file and gives the other history classes two
 * helpers: Execute and Query build a command with positional $0, $1 parameters, and Query reads
 * every row into a list before the reader is closed. Open creates the folder and the tables on
 * first use; the statements use IF NOT EXISTS, so reopening an existing file keeps its data.
 */
using Microsoft.Data.Sqlite;

namespace TestBench.Core.History;

/// <summary>The SQLite file that holds every recorded run, its results and the source it ran against.</summary>
public sealed class HistoryDatabase : IDisposable
{
    /// <summary>
    /// Blobs are keyed by content hash so equal files share one row, a manifest is unique per root
    /// and tree hash, and manifest_files holds one row per path within a manifest.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS blobs(hash TEXT PRIMARY KEY, content BLOB);
        CREATE TABLE IF NOT EXISTS manifests(id INTEGER PRIMARY KEY, root TEXT, hash TEXT, UNIQUE(root, hash));
        CREATE TABLE IF NOT EXISTS manifest_files(manifest_id INTEGER, path TEXT, hash TEXT,
            PRIMARY KEY(manifest_id, path));
        CREATE TABLE IF NOT EXISTS runs(id INTEGER PRIMARY KEY, project TEXT, started_ticks INTEGER,
            finished_ticks INTEGER, passed INTEGER, failed INTEGER, skipped INTEGER,
            did_build INTEGER, runner_failure INTEGER, manifest_id INTEGER, agent TEXT, note TEXT);
        CREATE TABLE IF NOT EXISTS results(run_id INTEGER, name TEXT, fqn TEXT, status TEXT,
            duration_ms REAL, error_message TEXT, stack_trace TEXT, output TEXT);
        CREATE INDEX IF NOT EXISTS results_by_run ON results(run_id);
        CREATE TABLE IF NOT EXISTS baselines(name TEXT PRIMARY KEY, run_id INTEGER, created_ticks INTEGER, note TEXT);
        """;

    private HistoryDatabase(string path, SqliteConnection connection)
    {
        DatabasePath = path;
        Connection = connection;
    }

    public string DatabasePath { get; }

    public SqliteConnection Connection { get; }

    public static HistoryDatabase Open(string? path)
    {
        // With no path the file lives in testbench/history.db under the user's local application
        // data folder.
        path = Path.GetFullPath(path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "testbench", "history.db"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        connection.Open();
        var database = new HistoryDatabase(path, connection);
        database.Execute(Schema);
        return database;
    }

    /// <summary>
    /// COALESCE turns the NULL sum of an empty table into 0.
    /// </summary>
    public long TotalBlobBytes() => Query("SELECT COALESCE(SUM(LENGTH(content)), 0) FROM blobs", r => r.GetInt64(0))[0];

    public void Dispose() => Connection.Dispose();

    // Values bind to $0, $1, … in order.
    internal int Execute(string sql, params object?[] values) => Command(sql, values).ExecuteNonQuery();

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] values)
    {
        using var reader = Command(sql, values).ExecuteReader();
        List<T> rows = [];
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    private SqliteCommand Command(string sql, object?[] values)
    {
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        // Null values bind as DBNull, so a comparison such as manifest_id = $0 with a null value
        // matches no row.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
        return command;
    }
}
