// Small working replacement of WriteTo.SQLite(...) (Serilog.Sinks.SQLite), which the package
// registry does not serve: it writes each log event as a row of a SQLite table through
// Microsoft.Data.Sqlite. Only the parameters App.xaml.cs passes are taken.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SQLite;

namespace Serilog;

public static class SQLiteLoggerConfigurationExtensions
{
    /// <summary>
    /// Writes events into <paramref name="tableName"/> of the SQLite file at <paramref name="databasePath"/>,
    /// creating the table if missing, in batches of up to <paramref name="batchSize"/>. Rows older than
    /// <paramref name="retentionPeriod"/> are deleted. Past <paramref name="maxDatabaseSize"/> MB the file is
    /// moved aside and a new one begun when <paramref name="rollOver"/> is set; otherwise new events are dropped.
    /// </summary>
    public static LoggerConfiguration SQLite(
        this LoggerSinkConfiguration sinkConfiguration,
        string databasePath,
        string tableName = "Logs",
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
        bool storeTimestampInUtc = false,
        TimeSpan? retentionPeriod = null,
        int batchSize = 100,
        int maxDatabaseSize = 10,
        bool rollOver = true)
    {
        var sink = new SQLiteSink(databasePath, tableName, storeTimestampInUtc, retentionPeriod,
            maxDatabaseSize * 1024L * 1024L, rollOver);
        return sinkConfiguration.Sink(sink, new BatchingOptions { BatchSizeLimit = batchSize }, restrictedToMinimumLevel);
    }
}
