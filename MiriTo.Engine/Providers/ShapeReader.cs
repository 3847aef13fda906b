/*
 * Takes a per-database snapshot of table names and row counts for SQL Server, MySQL and
 * PostgreSQL-family engines. ReadAsync picks one private reader by engine. Each reader opens its
 * own connection, going through an SSH tunnel when one is configured for MySQL and PostgreSQL. It
 * then runs one catalog query and wraps the rows in a DatabaseShape stamped with the UTC read
 * time. Any failure other than caller cancellation becomes a null result.
 */
using MiriTo.Contracts;
using MiriTo.Core.Analytics;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Cheap shape snapshot — one round-trip per engine, read-only. Never throws; returns null when a database cannot be
/// inspected.
/// </summary>
public static class ShapeReader
{
    /// <summary>
    /// Engines not listed in the switch return null without connecting. A cancellation is rethrown
    /// only while the caller's token is cancelled. An OperationCanceledException raised while ct is
    /// not cancelled falls to the general catch and yields null, like any other exception.
    /// </summary>
    public static async Task<DatabaseShape?> ReadAsync(
        ConnectionDto connection, string password, string database, CancellationToken ct)
    {
        try
        {
            return connection.Engine switch
            {
                DbEngine.SqlServer or DbEngine.AzureSql => await SqlServerAsync(
                    connection, password, database, ct).ConfigureAwait(false),
                DbEngine.MySql => await MySqlAsync(connection, password, database, ct).ConfigureAwait(false),
                DbEngine.PostgreSql or DbEngine.AmazonRds => await PostgreSqlAsync(connection, password, database, ct).ConfigureAwait(false),
                _ => null
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<DatabaseShape?> SqlServerAsync(
        ConnectionDto connection, string password, string database, CancellationToken ct)
    {
        var cs = SqlServerProvider.BuildConnectionString(connection, password, database);
        await using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Filtering to index_id 0 or 1 counts each table once, from its heap or clustered index,
        // rather than once per nonclustered index. The is_ms_shipped = 0 test drops tables that
        // ship with SQL Server. Names come back as schema.table.
        const string sql =
            @"SELECT s.name + '.' + t.name AS table_name,
       SUM(p.row_count) AS rows
  FROM sys.dm_db_partition_stats p
  JOIN sys.tables t ON t.object_id = p.object_id
  JOIN sys.schemas s ON s.schema_id = t.schema_id
 WHERE p.index_id IN (0, 1) AND t.is_ms_shipped = 0
 GROUP BY s.name, t.name
 ORDER BY s.name, t.name";

        var tables = new List<TableShape>();
        // A sixty-second command timeout, the same as the other two readers use.
        await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // SQL Server row counts are exact, unlike the estimates InnoDB reports.
            tables.Add(new TableShape(reader.GetString(0), reader.GetInt64(1), Approximate: false));
        }

        return new DatabaseShape(database, DateTime.UtcNow, 0, 0, tables);
    }

    private static async Task<DatabaseShape?> MySqlAsync(
        ConnectionDto connection, string password, string database, CancellationToken ct)
    {
        // The connection closes before the tunnel, which is disposed last.
        using var tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, (_, _) => { });
        var cs = MySqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database);
        await using var conn = new MySqlConnector.MySqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Restricted to the requested schema and to base tables, so views are excluded. A null
        // table_rows becomes 0 rather than failing GetInt64.
        const string sql =
            @"SELECT table_name, COALESCE(table_rows, 0), engine
  FROM information_schema.tables
 WHERE table_schema = @db AND table_type = 'BASE TABLE'
 ORDER BY table_name";

        var tables = new List<TableShape>();
        await using var cmd = new MySqlConnector.MySqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@db", database);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            var rows = reader.GetInt64(1);
            var engine = reader.IsDBNull(2) ? "" : reader.GetString(2);
            // Only MyISAM counts as exact. Every other engine, including a null engine read as an
            // empty string, is flagged approximate. For example, InnoDB gives true and MyISAM
            // gives false.
            var innoDb = !engine.Equals("MyISAM", StringComparison.OrdinalIgnoreCase);
            tables.Add(new TableShape(name, rows, innoDb));
        }

        return new DatabaseShape(database, DateTime.UtcNow, 0, 0, tables);
    }

    private static async Task<DatabaseShape?> PostgreSqlAsync(
        ConnectionDto connection, string password, string database, CancellationToken ct)
    {
        // Declared before the connection, so the tunnel is disposed after the connection and
        // command close, as in the MySQL reader.
        using var tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, (_, _) => { });
        var cs = PostgreSqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database);
        await using var conn = new Npgsql.NpgsqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // The statistics' live-row estimate: one cheap read, no table scans.
        const string sql =
            @"SELECT schemaname || '.' || relname, COALESCE(n_live_tup, 0)
  FROM pg_stat_user_tables
 ORDER BY schemaname, relname";

        var tables = new List<TableShape>();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            tables.Add(new TableShape(reader.GetString(0), reader.GetInt64(1), Approximate: true));

        return new DatabaseShape(database, DateTime.UtcNow, 0, 0, tables);
    }
}
