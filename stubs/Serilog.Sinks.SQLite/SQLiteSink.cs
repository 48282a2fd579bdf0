// Part of the small working replacement of the SQLite sink (see SQLiteLoggerConfigurationExtensions.cs).
using System.Globalization;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.SQLite;

/// <summary>
/// Writes each batch in one transaction. Size handling is plain: after a batch, a file larger than the limit
/// is renamed to "name-yyyyMMddHHmmss.db" beside it (rollOver) so the next batch starts a new file, or else
/// the sink stops writing. Retention is checked at most once an hour, by the row's own Timestamp text.
/// </summary>
internal sealed class SQLiteSink : IBatchedLogEventSink
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly string _path;
    private readonly string _table;
    private readonly bool _utc;
    private readonly TimeSpan? _retention;
    private readonly long _maxBytes;
    private readonly bool _rollOver;
    private readonly string _connectionString;
    private DateTime _nextRetentionCheck = DateTime.MinValue;
    private bool _full;

    public SQLiteSink(string path, string table, bool utc, TimeSpan? retention, long maxBytes, bool rollOver)
    {
        _path = path;
        _table = "\"" + table.Replace("\"", "\"\"") + "\"";
        _utc = utc;
        _retention = retention;
        _maxBytes = maxBytes;
        _rollOver = rollOver;
        // No pooling, so no handle keeps the file open when it is moved aside.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
    }

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        if (_full) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

        await using (var connection = new SqliteConnection(_connectionString))
        {
            await connection.OpenAsync();
            await Execute(connection, $"CREATE TABLE IF NOT EXISTS {_table} (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                "Timestamp TEXT NOT NULL, Level TEXT NOT NULL, Exception TEXT, RenderedMessage TEXT, Properties TEXT)");

            await using (var tx = connection.BeginTransaction())
            {
                using var insert = connection.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = $"INSERT INTO {_table} (Timestamp, Level, Exception, RenderedMessage, Properties) " +
                                     "VALUES ($t, $l, $e, $m, $p)";
                foreach (var e in batch)
                {
                    insert.Parameters.Clear();
                    insert.Parameters.AddWithValue("$t", Stamp(e.Timestamp));
                    insert.Parameters.AddWithValue("$l", e.Level.ToString());
                    insert.Parameters.AddWithValue("$e", (object?)e.Exception?.ToString() ?? DBNull.Value);
                    insert.Parameters.AddWithValue("$m", e.RenderMessage(CultureInfo.InvariantCulture));
                    insert.Parameters.AddWithValue("$p", PropertiesJson(e));
                    await insert.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }

            if (_retention is { } retention && DateTime.UtcNow >= _nextRetentionCheck)
            {
                _nextRetentionCheck = DateTime.UtcNow.AddHours(1);
                using var delete = connection.CreateCommand();
                delete.CommandText = $"DELETE FROM {_table} WHERE Timestamp < $cutoff";
                delete.Parameters.AddWithValue("$cutoff", Stamp(DateTimeOffset.Now - retention));
                await delete.ExecuteNonQueryAsync();
            }
        }

        if (new FileInfo(_path).Length <= _maxBytes) return;
        if (!_rollOver)
        {
            _full = true;
            return;
        }
        var dir = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        File.Move(_path, Path.Combine(dir,
            $"{Path.GetFileNameWithoutExtension(_path)}-{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(_path)}"));
    }

    private string Stamp(DateTimeOffset time) =>
        (_utc ? time.UtcDateTime : time.LocalDateTime).ToString(TimeFormat, CultureInfo.InvariantCulture);

    private static string PropertiesJson(LogEvent e)
    {
        var w = new StringWriter();
        var formatter = new JsonValueFormatter(typeTagName: null);
        w.Write('{');
        var first = true;
        foreach (var (name, value) in e.Properties)
        {
            if (!first) w.Write(',');
            first = false;
            JsonValueFormatter.WriteQuotedJsonString(name, w);
            w.Write(':');
            formatter.Format(value, w);
        }
        w.Write('}');
        return w.ToString();
    }

    private static async Task Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }
}
